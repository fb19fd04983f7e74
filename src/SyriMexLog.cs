/*
 * Writes a scrubbed diagnostic log for the app to a folder chosen by Init. Callers on any thread
 * format and scrub a line, then queue a write job. One background thread runs the jobs in queue
 * order, appending to syrimex.log and rotating it into time-stamped archives. Crash reports bypass
 * the queue and write straight to disk, and Flush, Summary and Clear let the app wait for pending
 * lines, measure the folder or empty it. Nothing is logged until Init has set the folder.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriMex.Core;

/// <summary>File diagnostics. Writes are queued to one background thread so the UI never waits on
/// disk, ordered at enqueue time, and flushed synchronously on crash. Bounded by size × count.</summary>
public static class SyriMexLog
{
    /// <summary>
    /// Rotation happens only before a write and only once the file is over this size, so the live
    /// file can pass 2 MiB by one line.
    /// </summary>
    public const long MaxFileBytes = 2L * 1024 * 1024;
    public const int MaxFiles = 6;
    private const string StampFormat = "yyyyMMdd-HHmmss";
    public const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

    private static readonly Regex PathCreds = new(@"/(live|movie|series|timeshift)/[^/\s]+/[^/\s]+/",
                                                  RegexOptions.Compiled);
    /// <summary>`/userinfo/password/streamId.ext` has no content-type segment to anchor on.</summary>
    private static readonly Regex BarePathCreds = new(@"(://[^/\s]+)/[^/\s]+/[^/\s]+/(\d+(\.\w+)?)(?=[\s?#""']|$)",
                                                      RegexOptions.Compiled);
    /// <summary>
    /// Masks only the value and keeps the key, so "user=a&amp;pass=b" becomes
    /// "user=***&amp;pass=***".
    /// </summary>
    private static readonly Regex QueryCreds = new(@"(?i)\b(username|password|user|pass|token|auth|key|apikey|api_key)=[^&\s""]*",
                                                   RegexOptions.Compiled);

    public static string Scrub(string text) =>
        QueryCreds.Replace(BarePathCreds.Replace(PathCreds.Replace(text, "/$1/***/***/"), "$1/***/***/$2"), "$1=***");

    private static readonly BlockingCollection<Action> queue = new();
    private static readonly object fileGate = new();
    /// <summary>
    /// Stays null until Init; Log, Crash, Flush and Summary all treat null as "logging off" and
    /// return early.
    /// </summary>
    private static volatile string? dir;
    private static Thread? writerThread;
    public static string? Directory => dir;

    public static void Init(string folder, string startLine)
    {
        System.IO.Directory.CreateDirectory(folder);
        dir = folder;
        // Repeat Init calls only switch the folder and log the start line again, without starting
        // a second writer or adding the handlers twice.
        if (writerThread is null)
        {
            // Each job's exception is swallowed so that one failed disk write cannot end the loop
            // and stop all later logging.
            writerThread = new Thread(() => { foreach (var job in queue.GetConsumingEnumerable()) { try { job(); } catch (Exception) { } } })
            { IsBackground = true, Name = "syrimex-log" };
            writerThread.Start();
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                Crash(Thread.CurrentThread.Name ?? "?", e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, e) =>
                W("task", "unobserved task exception", e.Exception);
        }
        I("app", startLine);
    }

    public static void D(string area, string message) => Log('D', area, message);
    public static void I(string area, string message) => Log('I', area, message);
    public static void W(string area, string message, Exception? error = null) => Log('W', area, message, error);
    public static void E(string area, string message, Exception? error = null) => Log('E', area, message, error);

    /// <summary>Culture-invariant with milliseconds: the regional 12-hour clock (with its AM/PM) is
    /// unreadable for triaging overnight incidents and useless for timing.</summary>
    private static string Now() => DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture);

    private static void Log(char level, string area, string message, Exception? error = null)
    {
        // The folder is read once into a local so the queued write still targets it if Init
        // changes it later.
        var target = dir;
        if (target is null) return;
        var m = Scrub(message);
        string? e = error is null ? null : Scrub(error.ToString());
        string thread = Thread.CurrentThread.Name
                        ?? (Thread.CurrentThread.ManagedThreadId == 1 ? "main" : $"t{Thread.CurrentThread.ManagedThreadId}");
        // The timestamp and thread name are taken here on the calling thread, so lines show when
        // and where they were logged, not when they were written.
        string line = $"{Now()} {level} [{thread}] [{area}] {m}\n" + (e == null ? "" : e + "\n");
        if (!queue.IsAddingCompleted) queue.Add(() => Append(target, line));
    }

    private static void Append(string target, string line)
    {
        // Writer-thread appends, crash appends and Clear share this lock, so a file is never
        // rotated or deleted mid-append.
        lock (fileGate)
        {
            string current = Path.Combine(target, "syrimex.log");
            if (File.Exists(current) && new FileInfo(current).Length > MaxFileBytes) Rotate(target, current);
            File.AppendAllText(current, line, Encoding.UTF8);
        }
    }

    private static void Rotate(string target, string current)
    {
        string archive = Path.Combine(target, "syrimex-" + DateTime.Now.ToString(StampFormat, CultureInfo.InvariantCulture) + ".log");
        // Archive names are only precise to the second, so a second rotation within the same
        // second gets an extra millisecond-tick suffix.
        if (File.Exists(archive)) archive = archive[..^4] + $"-{Environment.TickCount64 % 1000}.log";
        File.Move(current, archive);
        // The stamp format sorts by name in time order; skipping MaxFiles - 1 keeps five archives,
        // which with the live file makes six.
        var all = new DirectoryInfo(target).GetFiles("syrimex-*.log").OrderByDescending(f => f.Name);   // newest first
        foreach (var stale in all.Skip(MaxFiles - 1)) stale.Delete();
    }

    private static void Crash(string thread, Exception? error)
    {
        var target = dir;
        if (target is null) return;
        try
        {
            string report = $"SyriMex {AppConfig.Version} (Windows) crashed at {Now()} on thread '{thread}'\n" +
                            $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription}\n\n" +
                            Scrub(error?.ToString() ?? "unknown error");
            // The process may be ending, so the report is written synchronously here rather than
            // queued; any failure is swallowed.
            File.WriteAllText(Path.Combine(target, "crash-" + DateTime.Now.ToString(StampFormat, CultureInfo.InvariantCulture) + ".txt"), report);
            Append(target, $"{Now()} E [{thread}] [crash] {Scrub(error?.GetType().FullName + ": " + error?.Message)}\n");
        }
        catch (Exception) { }
    }

    public static void Flush()
    {
        if (dir is null || writerThread is null) return;
        // The signal is queued behind every pending line, so it fires only after they are written;
        // the wait gives up after one second.
        using var done = new ManualResetEventSlim();
        queue.Add(done.Set);
        done.Wait(TimeSpan.FromSeconds(1));
    }

    /// <summary>(total bytes on disk, crash files newest-first).</summary>
    public static (long Bytes, List<FileInfo> Crashes) Summary()
    {
        var target = dir;
        if (target is null || !System.IO.Directory.Exists(target)) return (0, new List<FileInfo>());
        var files = new DirectoryInfo(target).GetFiles();
        // Crash file names carry the same stamp, so sorting names in descending order lists the
        // newest crash first.
        return (files.Sum(f => f.Length),
                files.Where(f => f.Name.StartsWith("crash-")).OrderByDescending(f => f.Name).ToList());
    }

    public static void Clear()
    {
        // Pending lines are written first so they land before the delete instead of recreating the
        // log afterwards; a file that cannot be deleted is skipped.
        Flush();
        var target = dir;
        if (target is null) return;
        lock (fileGate)
        {
            foreach (var file in new DirectoryInfo(target).GetFiles())
            {
                try { file.Delete(); } catch (IOException) { }
            }
        }
    }
}
