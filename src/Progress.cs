namespace SyriMex.Core;

// One partially-watched item.
public sealed record Progress(string Key, long PositionMs, long DurationMs, DateTimeOffset Updated);
/// <summary>
/// Details for starting playback; item, season, episode and TMDB id are optional.
/// </summary>
public sealed record PlayInfo(
    CatalogSection Section,
    string Title,
    CatalogItem? Item = null,
    int? Season = null,
    int? Episode = null,
    string? TmdbId = null);

// One watched title or episode.
public sealed record Watched(
    string Key, bool IsEpisode, long ParentId,
    int Season, int Episode, string? Title, string? TmdbId, DateTimeOffset WatchedAt);

// One Continue watching row, flat so the UI binds straight to it. Season and
// episode stay null when unknown, so the subtitle is then null too.
public sealed record ContinueItem(
    string Key, PlayTarget Target, PlayInfo Info, string? Image,
    long PositionMs, long DurationMs, DateTimeOffset Updated)
{
    /// <summary>
    /// Share of the item watched, clamped to 0 to 1. For example 30000 of 120000 ms gives 0.25, and
    /// a zero or negative duration gives 0.
    /// </summary>
    public double Fraction =>
        DurationMs > 0 ? Math.Clamp((double)PositionMs / DurationMs, 0d, 1d) : 0d;

    /// <summary>
    /// Needs both season and episode, so season 2 episode 5 gives "S2 E5".
    /// </summary>
    public string? Subtitle =>
        Info.Season is int season && Info.Episode is int episode
            ? $"S{season} E{episode}"
            : null;
}
