using System.Reflection;
using Xunit;

namespace SyriMex.Core.Tests;

public class LogTests
{
    [Fact]
    public void Log_scrubs_credentials_rotates_reports_crashes_and_clears()
    {
        using var dir = new TempDir();
        SyriMexLog.Init(dir.Path, "start");
        SyriMexLog.I("test", "GET http://panel.test/movie/alice/secret1/5.mkv?username=alice&password=secret1");
        SyriMexLog.W("test", "bare http://panel.test/alice/secret1/7.ts done");
        SyriMexLog.Flush();
        var text = File.ReadAllText(dir.File("syrimex.log"));
        Assert.Contains("[app] start", text);
        Assert.Contains("/movie/***/***/5.mkv?username=***&password=***", text);
        Assert.Contains("://panel.test/***/***/7.ts done", text);
        Assert.DoesNotContain("secret1", text);

        var filler = new string('x', 64 * 1024);
        for (var i = 0; i < 33; i++) SyriMexLog.D("fill", filler);
        SyriMexLog.I("test", "after");
        SyriMexLog.Flush();
        Assert.Single(Directory.GetFiles(dir.Path, "syrimex-*.log"));
        Assert.Contains("after", File.ReadAllText(dir.File("syrimex.log")));

        // What the unhandled-exception handler calls.
        typeof(SyriMexLog).GetMethod("Crash", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, ["worker", new InvalidOperationException("boom at http://h.test/live/alice/secret1/1.ts")]);
        var (bytes, crashes) = SyriMexLog.Summary();
        Assert.True(bytes > SyriMexLog.MaxFileBytes);
        var report = File.ReadAllText(Assert.Single(crashes).FullName);
        Assert.Contains("InvalidOperationException: boom at http://h.test/live/***/***/1.ts", report);

        SyriMexLog.Clear();
        Assert.Equal((0L, 0), SyriMexLog.Summary() is var (b, c) ? (b, c.Count) : default);
    }
}
