namespace SyriMex.Core;

/// <summary>One item of a channel's electronic programme guide, already decoded to local time.</summary>
/// <param name="Id">The provider's own id for the programme.</param>
/// <param name="ServerStart">The start as the server wrote it, kept apart from <c>Start</c>, which is
///  the same instant in this machine's own zone.</param>
public sealed record Programme(
    string Id, string Title, string Description,
    DateTimeOffset Start, DateTimeOffset End, string ServerStart,
    bool HasArchive)
{
    /// <summary>
    /// Start is inclusive and End exclusive, so at a boundary only the programme that is starting
    /// counts as live.
    /// </summary>
    public bool IsLive(DateTimeOffset now) => now >= Start && now < End;
    public bool IsPast(DateTimeOffset now) => End <= now;

    /// <summary>
    /// Never below one minute, so a zero-length or inverted entry still takes up a cell; 90 seconds
    /// gives 1.
    /// </summary>
    public int DurationMinutes => Math.Max(1, (int)(End - Start).TotalMinutes);

    /// <summary>0..1 elapsed — for the bar under a live row.</summary>
    public double Progress(DateTimeOffset now) =>
        End <= Start ? 0 : Math.Clamp((now - Start) / (End - Start), 0, 1);

    /// <summary>Catch-up is offered for programmes that have already run on a channel the provider marks
    ///  as replayable. No time window is applied: every provider carries a different one and most carry
    ///  none, so claiming 'rewind 7 days' would be a guess presented as a fact.</summary>
    public bool CanCatchup(bool channelHasArchive, DateTimeOffset now) =>
        channelHasArchive && HasArchive && Start <= now;

    /// <summary>Which day it belongs in, counting from today at zero, with both dates taken in the
    ///  given zone — what a grid row is for.</summary>
    public int DayOffset(DateTimeOffset now, TimeZoneInfo zone) =>
        (TimeZoneInfo.ConvertTime(Start, zone).Date
            - TimeZoneInfo.ConvertTime(now, zone).Date).Days;
}

/// <summary>The now/next pair a guide row shows.</summary>
public sealed record NowNext(Programme? Now, Programme? Next)
{
    public static NowNext Of(IReadOnlyList<Programme> list, DateTimeOffset now)
    {
        int at = -1;
        // Only the first live entry is used, even if the guide lists overlapping ones.
        for (int n = 0; n < list.Count; n++)
            if (list[n].IsLive(now)) { at = n; break; }
        return at < 0
            ? new NowNext(null, list.FirstOrDefault(p => p.Start > now))
            : new NowNext(list[at], at + 1 < list.Count ? list[at + 1] : null);
    }
}
