/*
 * Collects log lines written since a saved watermark and crash reports not yet sent, and posts
 * them with the body returned by auth. Upload returns null early when consent is off, auth gives
 * no body, the directory is missing or there is nothing to send. After a successful post it
 * rewrites the state file, and Upload returns the sent counts. A failure caught by the filter
 * returns null and leaves the state untouched, so the same window and crash files are tried again
 * on the next call.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace SyriMex.Core;
/// <summary>Gathers the SyriMex log lines written since the last upload (at most
/// one day back) plus crash reports not yet sent and POSTs them to the server
/// (consent-gated; network and server failures are logged and swallowed).</summary>
public sealed class DiagUploader
{
    public static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Used only when there is no readable state, so a first run reaches back 24 hours.
    /// </summary>
    const long DayMs = 86_400_000;
    public const int MaxLogChars = 256_000;
    public const int MaxCrashes = 5;
    public const int MaxCrashChars = 30 * 1024;

    Func<bool> enabled;
    Func<JsonObject?> auth;
    Func<string, JsonObject, CancellationToken, Task<JsonObject>> post;
    Func<string?> logDirectory;
    string statePath;
    Func<DateTimeOffset>? clock;

    public DiagUploader(Func<bool> enabled, Func<JsonObject?> auth,
        Func<string, JsonObject, CancellationToken, Task<JsonObject>> post,
        Func<string?> logDirectory, string statePath, Func<DateTimeOffset>? clock = null)
    { this.enabled = enabled; this.auth = auth; this.post = post; this.logDirectory = logDirectory; this.statePath = statePath; this.clock = clock; }

    /// <summary>Windows version string ("&lt;version&gt; (Windows)").</summary>
    public static string AppVersion => $"{AppConfig.Version} (Windows)";

    public sealed record Sent(int LogChars, int Crashes);

    public async Task<Sent?> Upload(CancellationToken ct = default)
    {
        if (!enabled()) return null;
        var body = auth();
        if (body is null) return null;
        var dir = logDirectory();
        if (dir is null || !Directory.Exists(dir)) return null;
        SyriMexLog.Flush(); // so the current window's lines are on disk
        long now = (clock ?? (() => DateTimeOffset.UtcNow))().ToUnixTimeMilliseconds();
        var st = ReadState();
        // A missing or corrupt state file makes ReadState return null, which is treated as a first
        // run.
        long since = st?.Since ?? now - DayMs;

        // A file last written at or before the watermark is skipped.
        var (log, maxSeen) = DiagLog.NewLines(
            new DirectoryInfo(dir).GetFiles("syrimex*.log")
                .Where(f => new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeMilliseconds() > since)
                .ToList()
                .Select(f => f.FullName),
            since, MaxLogChars);
        var sent = st is not null ? st.Crashes.ToHashSet() : new HashSet<string>();
        // Takes the first five files in descending ordinal name order. Files beyond that stay out
        // of the sent list, so a later upload can pick them up.
        var fresh = new DirectoryInfo(dir).GetFiles("crash-*.txt").Where(f => !sent.Contains(f.Name))
            .OrderByDescending(f => f.Name).Take(MaxCrashes).ToList();
        // Returns without touching state, so the watermark does not move when nothing is new.
        if (string.IsNullOrWhiteSpace(log) && fresh.Count == 0) return null;

        // The object returned by auth is filled in and posted as the request body.
        body["appVersion"] = AppVersion;
        body["log"] = log;
        body["crashes"] = new JsonArray(fresh.Select(f =>
        {
            var txt = File.ReadAllText(f.FullName);
            return new JsonObject
            {
                ["name"] = f.Name,
                ["text"] = SyriMexLog.Scrub(txt.Length > MaxCrashChars ? txt[..MaxCrashChars] : txt),
            };
        }).ToArray());

        // The response is ignored; reaching the next line means the post did not throw.
        try { await post("/api/v1/diag/upload", body, ct); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or LicenceHttpException or JsonException)
        { SyriMexLog.I("diag", $"upload failed: {e.GetType().Name}"); return null; }

        // Pruning to names still on disk keeps the sent list from growing as crash files are
        // deleted.
        var onDisk = Directory.GetFiles(dir).Select(Path.GetFileName).ToHashSet();
        WriteState(new State
        {
            Since = Math.Max(maxSeen, since),
            Crashes = sent.Concat(fresh.Select(c => c.Name)).Where(onDisk.Contains).Distinct().ToList(),
        });
        SyriMexLog.I("diag", $"uploaded {log.Length} chars, {fresh.Count} crash report(s)");
        return new Sent(log.Length, fresh.Count);
    }

    // -- on-disk state (log watermark, uploaded crash names) ----------

    public sealed class State
    {
        public long Since { get; set; }
        public List<string> Crashes { get; set; } = new();
    }

    State? ReadState()
    { try { return File.Exists(statePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(statePath)) : null; } catch (Exception e) when (e is JsonException or IOException) { return null; } }
    /// <summary>
    /// Writing to a temporary file and then moving it over the old one means a failed write leaves
    /// the previous state in place.
    /// </summary>
    void WriteState(State s)
    { var tmp = statePath + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(s)); File.Move(tmp, statePath, true); }
}

/// <summary>SyriMexLog line-window extraction.</summary>
public static class DiagLog
{
    static readonly System.Text.RegularExpressions.Regex Stamp = new(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}", System.Text.RegularExpressions.RegexOptions.Compiled);
    public static long ParseStamp(string s) => new DateTimeOffset(
        DateTime.ParseExact(s, SyriMexLog.TimeFormat, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal)).ToUnixTimeMilliseconds();

    /// <summary>Lines strictly newer than <paramref name="since"/>; rotated log
    /// files are read first in ordinal name order, syrimex.log last. Oldest lines
    /// truncated past <paramref name="maxChars"/>. Continuation lines follow
    /// their head's fate. maxSeen = newest stamp seen.</summary>
    public static (string Text, long MaxSeen) NewLines(IEnumerable<string> files, long since, int maxChars)
    {
        // False sorts before true, so rotated files come first and syrimex.log last, keeping lines
        // roughly chronological.
        var ordered = files.OrderBy(f => Path.GetFileName(f) == "syrimex.log").ThenBy(f => Path.GetFileName(f), StringComparer.Ordinal);
        var sb = new System.Text.StringBuilder();
        // Starting at since means the returned watermark can't be older than the input.
        long max = since;
        // The flag carries over from line to line and from file to file. An unstamped continuation
        // line follows its head's decision, and lines before the first stamp are dropped.
        bool include = false;
        foreach (var file in ordered)
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var sr = new StreamReader(fs);
            string? line;
            while ((line = sr.ReadLine()) is not null)
            {
                var m = Stamp.Match(line);
                if (m.Success)
                {
                    long? ts = null;
                    // An unparseable stamp leaves the previous decision unchanged.
                    try { ts = ParseStamp(m.Value); } catch (FormatException) { }
                    if (ts is long v) { include = v > since; if (include && v > max) max = v; }
                }
                if (include) sb.Append(line).Append('\n');
            }
        }
        if (sb.Length <= maxChars) return (sb.ToString(), max);
        var whole = sb.ToString();
        // Keeps the newest text. For example, 300,000 characters with a limit of 256,000 gives
        // start 44,000. The cut then moves past the next newline so the first line kept is whole,
        // and it falls back to a raw cut only when no newline follows.
        int start = whole.Length - maxChars;
        int nl = whole.IndexOf('\n', start);
        return (nl >= 0 ? whole[(nl + 1)..] : whole[start..], max);
    }
}
