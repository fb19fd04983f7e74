using System.Text;
using System.Text.Json;

namespace SyriMex.Core;

public static class EpgParser
{
    /// <summary>XMLTV-free parser for Xtream /player_api.php?action=get_short_epg — a JSON array of
    /// programmes under `epg_listings`, titles base64-encoded, times as Unix-second strings.</summary>
    public static async Task<List<Programme>> Parse(Stream stream, CancellationToken ct = default)
    {
        var list = new List<Programme>();
        await foreach (var o in Json.StreamArrayProperty(stream, "epg_listings", ct))
        {
            var p = ToProgramme(o);
            if (p is not null) list.Add(p);
        }
        // List.Sort is unstable, so programmes with equal start times keep no fixed relative
        // order.
        list.Sort((a, b) => a.Start.CompareTo(b.Start));
        return list;
    }

    public static Programme? ToProgramme(JsonElement o)
    {
        long? start = Json.Long(Json.Prop(o, "start_timestamp"));
        long? stop = Json.Long(Json.Prop(o, "stop_timestamp")) ?? Json.Long(Json.Prop(o, "end_timestamp"));
        string? startText = Json.Str(Json.Prop(o, "start"));
        // An entry also needs the textual `start`, not just the timestamps; stop falls back to
        // `end_timestamp`.
        if (start is null || stop is null || startText is null) return null;   // unparseable → skip
        // Without an id, the start seconds become the Id, so id-less programmes with the same
        // start share one. A missing title shows "—".
        return new Programme(
            Id: Json.Str(Json.Prop(o, "id")) ?? start.Value.ToString(),
            Title: Decode(Json.Str(Json.Prop(o, "title"))) ?? "—",
            Description: Decode(Json.Str(Json.Prop(o, "description"))),
            Start: DateTimeOffset.FromUnixTimeSeconds(start.Value),
            End: DateTimeOffset.FromUnixTimeSeconds(stop.Value),
            ServerStart: startText,
            HasArchive: Json.Flag(Json.Prop(o, "has_archive")));
    }

    /// <summary>Providers base64-encode programme text; if it isn't valid base64 of UTF-8 text,
    /// return it raw (it may simply not be encoded). Blank input or blank decoded text yields null.</summary>
    public static string? Decode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Base64 decodes to at most three bytes per four characters, so a buffer of value.Length
        // bytes always fits; up to 512 bytes it lives on the stack, longer input uses the heap.
        Span<byte> buf = value.Length <= 512 ? stackalloc byte[value.Length] : new byte[value.Length];
        // Only lengths divisible by four are tried as base64; any other length goes straight to
        // the raw, trimmed text.
        if (value.Length % 4 == 0 && Convert.TryFromBase64String(value, buf, out int n))
        {
            try
            {
                // The strict decoder throws on invalid UTF-8, so plain text that happens to parse
                // as base64 but yields non-text bytes falls back to the raw string.
                string decoded = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(buf[..n]).Trim();
                return decoded.Length > 0 ? decoded : null;
            }
            catch (DecoderFallbackException) { }
        }
        // Not blank here, because blank input already returned null.
        return value.Trim();
    }
}

/// <summary>Bounded per-stream EPG memory cache. Listings only become relevant for the focused
/// channel, so the cache is small and each entry expires on its own — no background refresh is
/// needed for correctness, only responsiveness back on a channel you just left.</summary>
public sealed class EpgCache(Func<long, CancellationToken, Task<List<Programme>>> fetch,
                             Func<DateTimeOffset>? clock = null)
{
    public const int Capacity = 60;
    /// <summary>A listing stops mattering once its programme ends, so 30 minutes is generous.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(30);

    private readonly Func<DateTimeOffset> now = clock ?? (() => DateTimeOffset.UtcNow);
    private readonly Dictionary<long, (DateTimeOffset At, List<Programme> Items)> cache = new();
    private readonly LinkedList<long> order = new();       // insertion order, oldest at the front
    public int Count { get { lock (cache) return cache.Count; } }

    /// <summary>The cached listing, or null when missing or stale. Synchronous — safe to call when
    /// focus is registered without an await.</summary>
    public List<Programme>? Cached(long streamId)
    {
        // A stale entry is not removed here; it stays until it is refetched or evicted.
        lock (cache)
            return cache.TryGetValue(streamId, out var e) && now() - e.At < MaxAge ? e.Items : null;
    }

    /// <summary>Cached if fresh, otherwise fetch, cache and return. A failed fetch yields a new
    /// empty list (EPG is decoration) and is not cached.</summary>
    public async Task<List<Programme>> Get(long streamId, CancellationToken ct = default)
    {
        // Two concurrent calls for the same uncached id each fetch, and the later store replaces
        // the earlier.
        if (Cached(streamId) is { } hit) return hit;
        List<Programme> items;
        // Cancellation of the caller's token propagates. Any other cancellation, such as an HTTP
        // timeout, counts as a failed fetch.
        try { items = await fetch(streamId, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is XtreamException or HttpRequestException
                                      or System.Text.Json.JsonException or IOException
                                      or OperationCanceledException)
        {
            SyriMexLog.W("epg", $"EPG for stream {streamId} failed: {ex.GetType().Name}");
            // Not cached, so the next Get retries the fetch. Each failure returns its own new
            // list.
            return new List<Programme>();
        }
        ct.ThrowIfCancellationRequested();         // teardown must not be cached as an empty listing
        lock (cache)
        {
            // A refetched id keeps its original queue position, so eviction is by first insertion,
            // not by recent use.
            if (!cache.ContainsKey(streamId)) order.AddLast(streamId);
            // Age is measured from when the fetch finished, not when it started.
            cache[streamId] = (now(), items);
            while (order.Count > Capacity)
            {
                cache.Remove(order.First!.Value);
                order.RemoveFirst();
            }
        }
        return items;
    }

    public void Clear() { lock (cache) { cache.Clear(); order.Clear(); } }
}
