namespace SyriMex.Core;

/// <summary>
/// В чём воспроизводить — единая цель для плеера/истории/закладок/продолжения.
/// ResumeKey живёт здесь, а не в каждом экране.
/// </summary>
public abstract record PlayTarget
{
    /// <summary>
    /// Only movies, episodes and non-live playlist entries resume; live channels, live playlist
    /// entries and catch-up archives get null, so no position is stored for them.
    /// </summary>
    public string? ResumeKey => this switch
    {
        Movie m => $"movie/{m.StreamId}",
        EpisodeTarget e => $"episode/{e.EpisodeId}",
        Playlist { IsLiveEntry: false } p => $"playlist/{p.Key}",
        _ => null,
    };

    /// <summary>
    /// Catch-up is not live: it plays recorded archive even though it comes from a live channel.
    /// </summary>
    public bool IsLive => this is Live or Playlist { IsLiveEntry: true };

    public sealed record Live(long StreamId) : PlayTarget;

    public sealed record Movie(long StreamId, string Ext) : PlayTarget;

    public sealed record EpisodeTarget(string EpisodeId, string Ext) : PlayTarget;

    public sealed record Playlist(long Key, bool IsLiveEntry) : PlayTarget;

    /// <summary>Архив последних N минут эфира; ServerStart — момент старта с сервера.</summary>
    public sealed record Catchup(long StreamId, int Minutes, string ServerStart) : PlayTarget;
}
