using SyriMex.Stubs;
using Xunit;

namespace SyriMex.Core.Tests;

/// <summary>XtreamClient and DownloadManager against the panel stand-in.</summary>
public class PanelTests
{
    static Account Login(XtreamPanel panel, string password = "demo-pass") =>
        new() { Name = "Demo", Server = XtreamClient.Normalize(panel.Address.ToString()), Username = "demo", Password = password };

    [Fact]
    public async Task Login_gives_the_expiry_and_failures_carry_their_codes()
    {
        await using var panel = await XtreamPanel.Start();
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_893_456_000), await new XtreamClient(Login(panel)).Authenticate());

        var refused = await Assert.ThrowsAsync<XtreamException>(() => new XtreamClient(Login(panel, "wrong")).Authenticate());
        Assert.Equal("invalid_credentials", refused.Code);
        var missing = await Assert.ThrowsAsync<XtreamException>(() =>
            new XtreamClient(Login(panel) with { Server = panel.Address + "nothing/" }).Authenticate());
        Assert.Equal(("http", 404), (missing.Code, missing.Status));
        // A stream's address given as the server answers bytes, not JSON.
        var stream = await Assert.ThrowsAsync<XtreamException>(() =>
            new XtreamClient(Login(panel) with { Server = panel.Address + "live/demo/demo-pass/" }).Authenticate());
        Assert.Equal("not_xtream", stream.Code);
    }

    [Fact]
    public async Task Every_section_loads_into_the_catalogue_and_details_follow()
    {
        await using var panel = await XtreamPanel.Start();
        using var dir = new TempDir();
        using var db = new CatalogDb(dir.File("catalog.db"));
        var account = Login(panel);
        var client = new XtreamClient(account);
        foreach (var section in Enum.GetValues<CatalogSection>())
        {
            var categories = await client.Categories(section);
            string? Url(CatalogItem i) => section switch
            {
                CatalogSection.Live => client.LiveUrl(i.Id),
                CatalogSection.Movies => client.MovieUrl(i.Id, i.Ext ?? ""),
                _ => null,
            };
            var loaded = await db.Replace(account.Id, section, categories, client.Items(section).Select(i => (i, Url(i)!)));
            Assert.Equal(section == CatalogSection.Movies ? 4 : 3, loaded);
            var blocked = ContentFilter.Blocked(new AppSettings { HideAdult = true }, account.Id, section, categories, false);
            Assert.Equal(section == CatalogSection.Movies ? 3 : 2, db.Count(account.Id, section, null!, blocked));
        }
        Assert.Equal(client.MovieUrl(201, "mkv"), db.StoredUrl(account.Id, CatalogSection.Movies, 201));
        Assert.Equal(["FR", "EN"], db.Page(account.Id, CatalogSection.Movies, "11", 0, 5).Select(i => i.Lang));
        Assert.Equal(301, Assert.Single(db.Search(account.Id, CatalogSection.Series, "harbour")).Id);

        var (plot, seasons) = await client.Series(301);
        Assert.Equal("A lighthouse town keeps its secrets.", plot);
        Assert.Equal(["Arrival", "Fog"], seasons[0].Episodes.Select(e => e.Title));
        var (info, episodes) = await client.SeriesDetails(301);
        Assert.Equal(("Drama", "8.1", 3), (info!.Genre, info.Rating, episodes.Sum(s => s.Episodes.Count)));
        var movie = await client.Movie(201);
        Assert.Equal((6300, "7.8", "Lee Park"), (movie!.DurationSec, movie.Rating, movie.Director));
        Assert.Null(await client.Movie(999));
    }

    [Fact]
    public async Task Epg_is_cached_gives_now_and_next_and_past_programmes_replay()
    {
        await using var panel = await XtreamPanel.Start();
        var client = new XtreamClient(Login(panel));
        var fetches = 0;
        var cache = new EpgCache((id, ct) => { fetches++; return client.Epg(id, ct); });

        var list = await cache.Get(101);
        Assert.Same(list, await cache.Get(101));
        Assert.Equal(1, fetches);
        Assert.Equal("World Today on | EN | World News HD", list[1].Description);
        var now = DateTimeOffset.UtcNow;
        var guide = NowNext.Of(list, now);
        Assert.Equal(list.IndexOf(guide.Now!) + 1, list.IndexOf(guide.Next!));
        Assert.True(list[0].CanCatchup(channelHasArchive: true, now));
        Assert.False(list[^1].CanCatchup(channelHasArchive: true, now));

        var replay = client.Url(new PlayTarget.Catchup(101, list[0].DurationMinutes, list[0].ServerStart))!;
        Assert.Equal(30 * 10_000, (await XtreamClient.Http.GetByteArrayAsync(replay)).Length);
        Assert.StartsWith("#EXTM3U", await XtreamClient.Http.GetStringAsync(client.Url(new PlayTarget.Live(101))));

        // A failed fetch is an empty guide, and is not kept.
        var down = new EpgCache(new XtreamClient(Login(panel) with { Server = panel.Address + "nothing/" }).Epg);
        Assert.Empty(await down.Get(101));
        Assert.Equal(0, down.Count);
    }

    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }

    [Fact]
    public async Task Downloads_land_pause_resume_fail_retry_and_go()
    {
        await using var panel = await XtreamPanel.Start();
        using var dir = new TempDir();
        var account = Login(panel);
        var password = account.Password;
        string? Resolve(DownloadRecord r) => r.Target is { } t ? new XtreamClient(account with { Password = password }).Url(t) : null;
        var folder = dir.File("downloads");
        var downloads = new DownloadManager(XtreamClient.Http, folder, dir.File("downloads.json"), Resolve);
        var film = new PlayTarget.Movie(201, "mkv");

        var hold = downloads.Hold();
        downloads.Start(account.Id, CatalogSection.Movies, film, "The Long Road", null);
        await Task.Delay(100);
        Assert.True(downloads.Paused);
        Assert.Equal((DownloadState.Queued, 0L), downloads.All[0] is var q ? (q.State, q.Bytes) : default);

        hold.Dispose();
        await Until(() => downloads.All[0].Bytes > 0);
        hold = downloads.Hold();
        await downloads.Idle();
        var paused = downloads.All[0];
        Assert.Equal(DownloadState.Queued, paused.State);
        Assert.InRange(new FileInfo(downloads.PathOf(paused) + ".part").Length, 1, 2_000_000 - 1);

        hold.Dispose();
        await downloads.Idle();
        var done = downloads.Find(account.Id, film)!;
        Assert.Equal((DownloadState.Done, 2_000_000L, 100, "The Long Road.mkv"), (done.State, done.Bytes, done.Percent, done.FileName));
        Assert.Contains(panel.Ranges, r => r.StartsWith("bytes=") && r != "bytes=0-");
        var file = downloads.LocalFile(account.Id, film)!;
        Assert.Equal(await XtreamClient.Http.GetByteArrayAsync(Resolve(done)), await File.ReadAllBytesAsync(file));

        password = "wrong";
        var episode = new PlayTarget.EpisodeTarget("3011", "mp4");
        downloads.Start(account.Id, CatalogSection.Series, episode, "Arrival", "http://img.test/301.jpg", 301);
        await downloads.Idle();
        Assert.Equal(DownloadState.Failed, downloads.Find(account.Id, episode)!.State);
        password = account.Password;
        downloads.Retry(DownloadRecord.IdFor(account.Id, episode));
        await downloads.Idle();
        Assert.Equal(DownloadState.Done, downloads.Find(account.Id, episode)!.State);
        Assert.Equal(2_800_000, downloads.SizeBytes());
        Assert.Equal(2, new DownloadManager(XtreamClient.Http, folder, dir.File("downloads.json"), Resolve).All.Count);

        downloads.Remove(done.Id);
        Assert.False(File.Exists(file));
        Assert.Null(downloads.LocalFile(account.Id, film));
        downloads.RemoveAll(account.Id);
        Assert.Empty(downloads.All);
        Assert.Equal(0, downloads.SizeBytes());

        Assert.Null(DownloadManager.SafeImage("http://img.test/demo-pass.jpg", account));
        Assert.Null(DownloadManager.SafeImage("file:///etc/passwd", account));
        Assert.Equal("https://img.test/a.jpg", DownloadManager.SafeImage("https://img.test/a.jpg", account));
    }
}
