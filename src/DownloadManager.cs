using System.Text.Json;

namespace SyriMex.Core;

/// <summary>One saved or queued film, episode or playlist. Records the file it lands in and how far
/// its bytes have got.</summary>
public sealed class DownloadRecord
{
    public string         Id        { get; set; } = "";
    public Guid           Account   { get; set; }
    public CatalogSection Section   { get; set; }
    public string         Kind      { get; set; } = "";    // "movie" | "episode" | "playlist"
    public string         TargetId  { get; set; } = "";    // StreamId | EpisodeId | playlist key as text
    public string         Ext       { get; set; } = "";
    public string         Title     { get; set; } = "";
    public string         FileName  { get; set; } = "";
    public string?        Image     { get; set; }
    public long?          SeriesId  { get; set; }
    public DownloadState  State     { get; set; }
    public long           Bytes     { get; set; }
    public long           Total     { get; set; }
    public DateTimeOffset Added     { get; set; }

    [System.Text.Json.Serialization.JsonIgnore] public bool   IsActive => State is DownloadState.Queued or DownloadState.Downloading;
    /// <summary>
    /// Zero when the size is unknown, and clamped because the bytes read can overrun a stated
    /// Total.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public double Fraction => Total <= 0 ? 0 : Math.Clamp((double)Bytes / Total, 0, 1);
    [System.Text.Json.Serialization.JsonIgnore] public int    Percent  => (int)(Fraction * 100);

    /// <summary>What the download plays as. One rule for every row that shows a download, instead of
    ///  each of them matching the kinds again.</summary>
    public PlayTarget? Target => Kind switch
    {
        "movie"    when long.TryParse(TargetId, out var movie)    => new PlayTarget.Movie(movie, Ext),
        "episode"                                                 => new PlayTarget.EpisodeTarget(TargetId, Ext),
        "playlist" when long.TryParse(TargetId, out var playlist) => new PlayTarget.Playlist(playlist, false),
        _                                                         => null,
    };

    /// <summary>
    /// The account is part of the id, so two accounts saving the same film keep separate records.
    /// </summary>
    public static string IdFor(Guid account, PlayTarget target) => $"{account}|{target.ResumeKey}";

    public DownloadRecord Clone() => (DownloadRecord)MemberwiseClone();
}

/// <summary>One background fetch at a time: a playlist of several gigabytes saturates nothing but
/// the user's line, and two of them racing each other is worse than either alone.
///
/// Every state this class hands out is a copy or a count — a reference to the live record would let
/// a UI thread read it while the worker is rewriting it, and the UI owns nothing it is given back.</summary>
public sealed partial class DownloadManager
{
    private readonly object gate = new();
    private readonly HttpClient http;
    private readonly string listFile;
    private readonly List<DownloadRecord> list;
    private readonly Func<DownloadRecord, string?> resolve;

    private CancellationTokenSource? running;
    private string? runningId;
    private Task? worker;
    private int holds;
    private long lastTick;

    public string Folder { get; }

    /// <summary>Fires once per observable change — progress ticks included.</summary>
    public event Action? Changed;

    public DownloadManager(HttpClient http, string folder, string listFile, Func<DownloadRecord, string?> resolve)
    {
        this.http = http;
        this.listFile = listFile;
        this.resolve = resolve;
        Folder = folder;
        list = Read(listFile);
    }

    /// <summary>Where files land until the household has chosen otherwise — the user's own Videos
    ///  folder. On platforms that do not have one, a folder beside the app is better than nothing.</summary>
    public static string DefaultFolder()
    {
        var videos = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) : "";
        // Any platform other than Windows uses the app's own downloads folder.
        return videos.Length > 0 ? Path.Combine(videos, "SyriMex") : AppPaths.File("downloads");
    }

    private static List<DownloadRecord> Read(string file)
    {
        try
        {
            return File.Exists(file)
                ? JsonSerializer.Deserialize<List<DownloadRecord>>(File.ReadAllText(file)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable or corrupt list starts empty; the next Save overwrites it.
            return new();
        }
    }

    public IReadOnlyList<DownloadRecord> All
    {
        // Copies are taken under the lock, so callers never hold a record the worker is changing.
        get { lock (gate) return list.Select(Copy).ToList(); }
    }

    private static DownloadRecord Copy(DownloadRecord r) => r.Clone();

    public DownloadRecord? Find(Guid account, PlayTarget target)
    {
        // A target with no resume key cannot form an id, so it never has a download.
        if (target.ResumeKey is null) return null;
        var id = DownloadRecord.IdFor(account, target);
        lock (gate) { var r = list.FirstOrDefault(r => r.Id == id); return r is null ? null : Copy(r); }
    }

    /// <summary>The file to play instead of streaming, or null when there is none — or none any more:
    ///  a file the household has deleted by hand must not shadow a feed that would have played.</summary>
    public string? LocalFile(Guid account, PlayTarget target)
    {
        var r = Find(account, target);
        string? file;
        // A record marked Done is still ignored if its file has gone from disk.
        return r is { State: DownloadState.Done, FileName.Length: > 0 } && File.Exists(file = PathOf(r))
            ? file : null;
    }

    public string PathOf(DownloadRecord r) => Path.Combine(Folder, r.FileName);

    /// <summary>Bytes on disk, ours or not: half a file is still a file, and a folder of those fills
    ///  a drive just as well as finished ones do.</summary>
    public long SizeBytes()
    {
        try
        {
            // Every file in the folder is counted, .part files and strangers included, but not
            // subfolders.
            return Directory.Exists(Folder)
                ? new DirectoryInfo(Folder).EnumerateFiles().Sum(f => f.Length) : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>Free space where the folder lives — so the settings screen can say what is about to run
    ///  out, instead of a playlist saying so in the middle of tonight's film.</summary>
    public long? FreeBytes()
    {
        try
        {
            // The folder is created first, so free space can be reported before anything has been
            // saved.
            Directory.CreateDirectory(Folder);
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Folder))!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Queue one piece of Library work. Returns once it is queued — the bytes follow on the
    ///  worker, and <see cref="Changed"/> carries how far they have got.</summary>
    public void Start(Guid account, CatalogSection section, PlayTarget target, string title, string? image, long? seriesId = null)
    {
        var (kind, targetId, ext) = target switch
        {
            PlayTarget.Movie m          => ("movie",   m.StreamId.ToString(), m.Ext),
            PlayTarget.EpisodeTarget e  => ("episode", e.EpisodeId,           e.Ext),
            PlayTarget.Playlist p when !p.IsLiveEntry => ("playlist", p.Key.ToString(), null),
            _ => throw new ArgumentException("Only films and episodes can be downloaded"),
        };
        var id = DownloadRecord.IdFor(account, target);

        lock (gate)
        {
            var existing = list.FirstOrDefault(r => r.Id == id);
            if (existing is not null)
            {
                // Only a failed item is revived; queued, running or finished ones are left alone,
                // so tapping Download twice adds nothing.
                if (existing.State != DownloadState.Failed) return;   // already queued, running or saved
                existing.State = DownloadState.Queued;                // a retry is the same item, not a second one
            }
            else list.Insert(0, new DownloadRecord
            {
                Id = id, Account = account, Section = section,
                Kind = kind, TargetId = targetId, Ext = ext, Title = title,
                Image = image, SeriesId = seriesId,
                State = DownloadState.Queued, Added = DateTimeOffset.UtcNow,
            });
        }

        SyriMexLog.I("download", $"queued {kind} {targetId}");
        // Saved before Pump, so a crash straight after still finds the item queued on the next
        // start.
        Save();
        Changed?.Invoke();
        Pump();
    }

    /// <summary>Put a failed item back in the queue and go again.</summary>
    public void Retry(string id)
    {
        lock (gate)
        {
            var r = list.FirstOrDefault(r => r.Id == id);
            if (r is not { State: DownloadState.Failed }) return;
            r.State = DownloadState.Queued;
        }
        Save();
        Changed?.Invoke();
        Pump();
    }

    /// <summary>Drop one item and its file — cancelling it first, so nothing rewrites the file just
    ///  after it has been deleted.</summary>
    public void Remove(string id)
    {
        DownloadRecord removed;
        lock (gate)
        {
            var r = list.FirstOrDefault(r => r.Id == id);
            if (r is null) return;
            list.Remove(r);
            // Cancelling under the same lock that removed the record means the worker cannot pick
            // it up again after this point.
            if (runningId == id) running?.Cancel();
            removed = r;
        }
        DeleteFiles(removed);
        SyriMexLog.I("download", $"removed {removed.Kind} {removed.TargetId}");
        Save();
        Changed?.Invoke();
    }

    public void RemoveAll(Guid? account = null)
    {
        foreach (var r in All.Where(r => account is not { } a || r.Account == a).ToList())
            Remove(r.Id);
    }

    private void DeleteFiles(DownloadRecord r)
    {
        if (r.FileName.Length == 0) return;
        // Both the finished file and the partial one go, because a removed item may have been
        // stopped in the middle of a fetch.
        foreach (var path in new[] { PathOf(r), PathOf(r) + ".part" })
        for (var tries = 0; tries < 20; tries++)
        {
            // A missing file counts as deleted and ends the retries; an IO error is tried again up
            // to 20 times, about one second in all.
            try { if (File.Exists(path)) File.Delete(path); break; }   // the worker may still own it for an instant
            catch (IOException) { Thread.Sleep(50); }
            catch (UnauthorizedAccessException) { break; }
        }
    }

    /// <summary>Step away from the network for playback's sake: the transfer stops where it is and
    ///  nothing new starts until the handle is disposed. Queued items are untouched — they resume on
    ///  their own, and progress already banked survives the cancellation.</summary>
    public IDisposable Hold()
    {
        // Counted rather than flagged, so overlapping holds from two players keep the worker off
        // until the last one is released.
        lock (gate) { holds++; running?.Cancel(); }
        return new Releaser(this);
    }

    /// <summary>True while a Hold() is keeping the worker off the line. Shown on the queue, so a
    ///  fetch that has stopped for no visible reason does not invite a user to retry or remove it.</summary>
    public bool Paused { get { lock (gate) return holds > 0; } }

    /// <summary>Called at startup and after sign-in: finishes anything a previous session left behind.</summary>
    public void ResumeUnfinished() => Pump();

    public Task Idle() { lock (gate) return worker ?? Task.CompletedTask; }

    private void Pump()
    {
        lock (gate)
        {
            // At most one worker at a time: a worker that has not completed already takes whatever
            // is queued next, so starting a second one would run two transfers at once.
            if (holds > 0 || worker is { IsCompleted: false }) return;
            // With nothing queued or downloading, no task is started, and Idle keeps returning the
            // completed task.
            if (!list.Any(r => r.IsActive)) return;
            worker = Task.Run(Work);
        }
    }

    private async Task Work()
    {
        while (true)
        {
            DownloadRecord r;
            CancellationTokenSource cts;
            lock (gate)
            {
                // A Hold taken while the previous item was running stops the loop here, and
                // clearing worker lets the Releaser's Pump start a fresh one.
                if (holds > 0) { worker = null; return; }
                // The list is kept newest first, so the last active record is the one queued
                // longest ago; a retried item keeps its old place rather than jumping the queue.
                var next = list.LastOrDefault(r => r.IsActive);   // oldest first: new items go in at the top
                if (next is null) { worker = null; return; }
                r = next;
                cts = running = new CancellationTokenSource();
                runningId = r.Id;
            }
            // Fetch ends in Finish, Fail or a cancellation; whichever it is, the running token and
            // id are cleared, so a later Remove or Hold cannot cancel a record that is no longer
            // on the wire.
            try { await Fetch(r, cts.Token); }
            finally { lock (gate) { running = null; runningId = null; } }
        }
    }

    private void Progress()
    {
        // Progress ticks are throttled to one Changed every 250 ms; a fetch reporting every few
        // kilobytes would otherwise flood the UI.
        var now = Environment.TickCount64;
        if (now - Interlocked.Read(ref lastTick) < 250) return;
        Interlocked.Exchange(ref lastTick, now);
        Changed?.Invoke();
    }

    private void Finish(DownloadRecord r, string part)
    {
        // Overwrite, because a file of the same name may be left over from an earlier attempt.
        File.Move(part, PathOf(r), overwrite: true);
        // Total is taken from the file as it landed, so a server that sent no length, or the wrong
        // one, still shows 100%.
        lock (gate) { r.State = DownloadState.Done; r.Total = r.Bytes = new FileInfo(PathOf(r)).Length; }
        // Divided by 2^20: 734003200 bytes logs as 700 MB.
        SyriMexLog.I("download", $"done {r.Kind} {r.TargetId} · {r.Bytes / (1 << 20)} MB");
        Save();
        Changed?.Invoke();
    }

    private void Fail(DownloadRecord r, string why)
    {
        lock (gate) r.State = DownloadState.Failed;
        SyriMexLog.W("download", $"failed {r.Kind} {r.TargetId}: {why}");
        Save();
        Changed?.Invoke();
    }

    /// <summary>The container the server handed out, from the address it gave back. Everything else in
    ///  it is an account's password sitting in a query string.</summary>
    private static string ExtOf(string url)
    {
        try { return Path.GetExtension(new Uri(url).AbsolutePath).TrimStart('.'); }
        catch (UriFormatException) { return ""; }
    }

    public static string SafeExt(string? ext)
    {
        var clean = new string((ext ?? "").Where(char.IsAsciiLetterOrDigit).ToArray()).ToLowerInvariant();
        // Anything that is empty or longer than five characters once cleaned falls back to mp4;
        // ".M4V?" becomes "m4v".
        return clean is { Length: > 0 and <= 5 } ? clean : "mp4";
    }

    private string UniqueFileName(string title, string ext)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        var stem = new string(title.Select(c => invalid.Contains(c) || char.IsControl(c) ? ' ' : c).ToArray()).Trim().TrimEnd('.');
        if (stem.Length > 80) stem = stem[..80].Trim();                    // titles run long in these catalogues
        if (stem.Length == 0) stem = "SyriMex";

        // Names are checked against the list as well as the disk, since a queued item may not have
        // created its file yet.
        var taken = list.Select(r => r.FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var name = stem + "." + ext;
        // "Title.mp4" taken leads to "Title (2).mp4", then "Title (3).mp4".
        for (var n = 2; taken.Contains(name) || File.Exists(Path.Combine(Folder, name)); n++)
            name = $"{stem} ({n}).{ext}";
        return name;
    }

    /// <summary>A poster is kept only if it is a web address and carries none of the account's own
    ///  credentials.</summary>
    public static string? SafeImage(string? image, Account account)
    {
        if (string.IsNullOrEmpty(image)) return null;
        if (!Uri.TryCreate(image, UriKind.Absolute, out var u) || u.Scheme is not ("https" or "http")) return null;
        foreach (var secret in new[] { account.Username, account.Password })
            if (secret.Length >= 3 && image.Contains(secret, StringComparison.OrdinalIgnoreCase)) return null;
        return image;
    }

    private sealed class Releaser(DownloadManager owner) : IDisposable
    {
        private int done;
        public void Dispose()
        {
            // Without this guard a second Dispose would push holds below what is really held and
            // let the worker run during playback.
            if (Interlocked.Exchange(ref done, 1) == 1) return;   // disposing twice releases once
            // The count drops under the gate so that Pump, run next, sees the new value.
            lock (owner.gate) owner.holds--;
            owner.Changed?.Invoke();
            owner.Pump();
        }
    }
}
