/*
 * Tests SyriMex.Core's catalogue side against fixed panel answers. Movie rows go through
 * XtreamClient.ParseItem into CatalogDb.Replace, and are then browsed, counted, searched, ranked
 * and deleted per account. The other facts cover the parsers for series details, film details and
 * base64 EPG listings with NowNext, the normalising of panel addresses, M3U logins and expiry
 * dates, and the playable URLs built for each PlayTarget. The shared Panel account has a space in
 * its username and a slash in its password, so every built URL shows how credentials are escaped.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace SyriMex.Core.Tests;

public class CatalogTests
{
    static readonly Account Panel = new() { Server = "http://panel.test/sub/", Username = "a b", Password = "p/w" };

    const string MovieCategories = """
        [{"category_id":"1","category_name":"| EN | Action"},{"category_id":2,"category_name":"| FR | Drame"},
         {"category_id":"3","category_name":"Adults XXX"},{"category_name":"no id"}]
        """;

    const string Movies = """
        [{"stream_id":101,"name":"| EN | Heat (1995)","stream_icon":"http://img.test/heat.jpg","container_extension":"mkv","category_id":"1","rating":"8.3","added":"1700000300"},
         {"stream_id":"102","name":"| FR | Amélie (2001)","stream_icon":"http://img.test/amelie.jpg","container_extension":"mp4","category_ids":[2,1],"category_id":"2","year":"2001","added":"1700000200"},
         {"stream_id":103,"name":"Night 100%","category_id":"3","tv_archive":"1","added":1700000400},
         {"name":"no id"}]
        """;

    /// <summary>
    /// Keeps only the array elements that are objects, and drops every row the parser answers null
    /// for.
    /// </summary>
    static List<T> Parse<T>(string json, Func<JsonElement, T?> parse) where T : class =>
        [.. Json.Objects(JsonDocument.Parse(json).RootElement).Select(parse).OfType<T>()];

    /// <summary>A catalogue loaded the way the app loads one: panel rows parsed, then streamed into Replace.</summary>
    static async Task<int> Load(CatalogDb db, Guid account)
    {
        var panel = new XtreamClient(Panel);
        // A category without category_id is skipped, and one without a name is named after its id,
        // so three of the four rows are kept.
        var categories = Parse(MovieCategories, c => Json.Str(Json.Prop(c, "category_id")) is { } id
            ? new Category(id, Json.Str(Json.Prop(c, "category_name")) ?? id) : null);
        var items = Parse(Movies, o => XtreamClient.ParseItem(o, CatalogSection.Movies));
        return await db.Replace(account, CatalogSection.Movies, categories,
            items.Select(i => (i, panel.MovieUrl(i.Id, i.Ext ?? ""))).ToAsyncEnumerable());
    }

    [Fact]
    public async Task A_loaded_catalogue_is_browsed_counted_searched_and_removed()
    {
        using var dir = new TempDir();
        using var db = new CatalogDb(dir.File("catalog.db"));
        Guid account = Guid.NewGuid(), other = Guid.NewGuid();
        Assert.Null(db.LoadedAt(account, CatalogSection.Movies));
        // Three titles come from four rows, because the row without stream_id gives none. A second
        // account then loads the same rows so the deletes below can show that accounts are kept
        // apart.
        Assert.Equal(3, await Load(db, account));
        await Load(db, other);

        Assert.NotNull(db.LoadedAt(account, CatalogSection.Movies));
        Assert.Equal(["1", "2", "3"], db.Categories(account, CatalogSection.Movies).Select(c => c.Id));
        // Category 1 finds 101 by its category_id and 102 through category_ids [2,1], even though
        // 102's main category_id is 2.
        Assert.Equal([101L, 102], db.Page(account, CatalogSection.Movies, "1", 0, 10).Select(i => i.Id));
        Assert.Equal([101L, 102, 103], db.Page(account, CatalogSection.Movies, null!, 0, 10).Select(i => i.Id));

        Assert.Equal(3, db.Count(account, CatalogSection.Movies, null!));
        // Blocking category 3 hides only 103, so the count drops from 3 to 2.
        Assert.Equal(2, db.Count(account, CatalogSection.Movies, null!, ["3"]));
        // A title stays while any one of its folders is open.
        Assert.Equal([102L], db.Page(account, CatalogSection.Movies, null!, 0, 10, ["1", "3"]).Select(i => i.Id));
        // With 1 and 2 blocked, 101 and 102 have no open folder left, and only 103, in 3, remains.
        Assert.Equal([103L], db.Page(account, CatalogSection.Movies, null!, 0, 10, ["1", "2"]).Select(i => i.Id));

        // The query is trimmed and matched without regard to case or accents. DisplayName drops
        // the leading language tag, which is kept as Lang, and the bracketed year. CategoryIds
        // joins the ids with | in the row's order.
        var amelie = Assert.Single(db.Search(account, CatalogSection.Movies, " AMELIE "));
        Assert.Equal(("Amélie", "FR", "2|1", "2001"), (amelie.DisplayName, amelie.Lang, amelie.CategoryIds, amelie.Year));
        Assert.Equal([103L], db.Search(account, CatalogSection.Movies, "100%").Select(i => i.Id));
        // % is matched literally. As a wildcard, 0%0 would match the 100 in Night 100%, yet
        // nothing is found.
        Assert.Empty(db.Search(account, CatalogSection.Movies, "0%0"));
        // A blocked category hides a title from search as well as from browsing.
        Assert.Empty(db.Search(account, CatalogSection.Movies, "heat", blocked: ["1"]));

        // Titles are ordered by added time, which arrives as a string or, for 103, as a number.
        // That gives 103 and then 101; 102, the oldest, is cut by the limit of 2.
        Assert.Equal([103L, 101], db.Newest(account, CatalogSection.Movies, 2).Select(i => i.Id));
        Assert.Equal([101L], db.NewestInLanguages(account, CatalogSection.Movies, ["EN"], 10).Select(i => i.Id));
        Assert.Equal([101L, 102], db.NewestInCategory(account, CatalogSection.Movies, "1", 10).Select(i => i.Id));
        // An id with no title is dropped and a repeated id is answered once. 103's HasArchive
        // comes from its tv_archive string "1".
        var byIds = db.ByIds(account, CatalogSection.Movies, [103, 999, 103]);
        Assert.True(Assert.Single(byIds).HasArchive);
        // Replace kept the URL built in Load, with the panel's sub path, the space as %20 and the
        // slash as %2F.
        Assert.Equal("http://panel.test/sub/movie/a%20b/p%2Fw/101.mkv", db.StoredUrl(account, CatalogSection.Movies, 101));
        Assert.True(db.SizeBytes() > 0);

        // Deleting one account clears its rows and its load time but leaves the other account's
        // three titles. Clear then empties the whole database.
        db.DeleteAccount(account);
        Assert.Equal(0, db.Count(account, CatalogSection.Movies, null!));
        Assert.Null(db.LoadedAt(account, CatalogSection.Movies));
        Assert.Equal(3, db.Count(other, CatalogSection.Movies, null!));
        db.Clear();
        Assert.Empty(db.Categories(other, CatalogSection.Movies));
    }

    [Fact]
    public void Series_and_movie_details_are_read_from_panel_answers()
    {
        // Season keys arrive out of order and are sorted as numbers, so 10 comes after 2, not
        // between 1 and 2 as a text sort would put it.
        var (plot, seasons) = XtreamClient.ParseSeries(JsonDocument.Parse("""
            {"info":{"plot":"A plot"},"episodes":{
              "10":[{"id":"101","episode_num":1}],
              "2":[{"id":"21","episode_num":1,"title":"Two","container_extension":"mkv","info":{"duration_secs":1500,"plot":"P"}}],
              "1":[{"id":"12","episode_num":"2","title":"B"},{"id":"11","episode_num":1,"title":"A"},{"title":"no id"}]}}
            """).RootElement);
        Assert.Equal("A plot", plot);
        Assert.Equal([1, 2, 10], seasons.Select(s => s.Number));
        // Episodes are ordered by episode_num, whether it is given as a string or a number, and
        // the episode without an id is dropped.
        Assert.Equal(["A", "B"], seasons[0].Episodes.Select(e => e.Title));
        Assert.Equal(new Episode("21", 2, 1, "Two", "mkv", "P", 1500), seasons[1].Episodes[0]);
        // An episode with no title is named after its id with a leading #.
        Assert.Equal("#101", seasons[2].Episodes[0].Title);

        // In a flat episode array, each episode takes its season from the season field, and one
        // without that field lands in season 1.
        var (_, listed) = XtreamClient.ParseSeries(JsonDocument.Parse("""{"episodes":[{"id":"5","season":"3"},{"id":"6"}]}""").RootElement);
        Assert.Equal([1, 3], listed.Select(s => s.Number));

        var movie = XtreamClient.ParseMovieInfo(JsonDocument.Parse("""
            {"info":{"plot":" ","description":"Desc","duration":"01:30:00","backdrop_path":["","http://b.test/1.jpg"],
                     "movie_image":"http://p.test/1.jpg","actors":"X, Y","genre":"Crime","rating":"7.25"}}
            """).RootElement);
        // A blank plot gives way to description, the clock text 01:30:00 becomes 5400 seconds, the
        // empty first backdrop is skipped, and the rating 7.25 is shown to one decimal as 7.3.
        Assert.Equal(new MovieInfo("Desc", "Crime", 5400, null, "http://b.test/1.jpg", "http://p.test/1.jpg", "X, Y", null, "7.3"), movie);
        // An info given as an array, which is how the panel answers for an unknown film, yields no
        // details.
        Assert.Null(XtreamClient.ParseMovieInfo(JsonDocument.Parse("""{"info":[]}""").RootElement));
        Assert.Null(MovieInfo.FormatRating("0"));
        Assert.Null(MovieInfo.FormatRating("n/a"));
    }

    [Fact]
    public async Task Epg_listings_decode_sort_and_give_now_and_next()
    {
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        var now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
        // Titles are base64 while descriptions are plain text, and all times are offsets in
        // seconds from now.
        string Entry(string title, long from, long to) =>
            $$"""{"title":"{{B64(title)}}","description":"plain text","start":"2027-01-15 08:00:00","start_timestamp":"{{now.ToUnixTimeSeconds() + from}}","stop_timestamp":"{{now.ToUnixTimeSeconds() + to}}","has_archive":1}""";
        var json = $$"""{"epg_listings":[{{Entry("Later", 1800, 3600)}},{{Entry("News", -600, 1800)}},{"title":"x","start_timestamp":"1"},{{Entry("Before", -4000, -600)}}]}""";

        // The entry with only a title and a start time is left out. The rest come back ordered by
        // start, whatever order they arrived in.
        var list = await EpgParser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        Assert.Equal(["Before", "News", "Later"], list.Select(p => p.Title));
        // A description that is not base64 is kept as given, and ServerStart keeps the panel's
        // start text unchanged.
        Assert.Equal(("plain text", "2027-01-15 08:00:00"), (list[1].Description, list[1].ServerStart));

        var guide = NowNext.Of(list, now);
        // News runs from 600 seconds before now to 1800 after, so it is Now, and Later, which
        // starts at 1800, is Next.
        Assert.Equal(("News", "Later"), (guide.Now?.Title, guide.Next?.Title));
        Assert.True(guide.Now!.CanCatchup(channelHasArchive: true, now));
        Assert.False(guide.Next!.CanCatchup(channelHasArchive: true, now));
        // At 7200 seconds past now, Later has already ended at 3600, so nothing is playing.
        Assert.Null(NowNext.Of(list, now.AddHours(2)).Now);
    }

    [Fact]
    public void Panel_addresses_and_logins_are_normalised()
    {
        // Spaces are trimmed and http is added when no scheme is given. The port and sub path are
        // kept, while player_api.php and its query are dropped, leaving a base that ends in a
        // slash.
        Assert.Equal("http://panel.test:8080/sub/", XtreamClient.Normalize(" panel.test:8080/sub/player_api.php?username=x "));
        Assert.Equal("https://panel.test/", XtreamClient.Normalize("https://panel.test"));
        // An M3U link yields its base address plus the username and password from its query. A
        // link without a password gives null.
        Assert.Equal(("http://h.test:8080/", "u", "p"), XtreamClient.CredentialsFromM3U("http://h.test:8080/get.php?username=u&password=p&type=m3u"));
        Assert.Null(XtreamClient.CredentialsFromM3U("http://h.test/get.php?username=u"));

        var info = JsonDocument.Parse("""{"a":{"exp_date":"1700000000"},"b":{"exp_date":"0"},"c":{}}""").RootElement;
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1_700_000_000), XtreamClient.Expiry(Json.Prop(info, "a")));
        // An exp_date of 0, or no exp_date at all, means no expiry.
        Assert.Null(XtreamClient.Expiry(Json.Prop(info, "b")));
        Assert.Null(XtreamClient.Expiry(Json.Prop(info, "c")));
    }

    [Fact]
    public void Playable_addresses_carry_escaped_credentials()
    {
        var panel = new XtreamClient(Panel);
        const string Base = "http://panel.test/sub/";
        Assert.Equal(Base + "live/a%20b/p%2Fw/5." + XtreamClient.LiveExtension, panel.Url(new PlayTarget.Live(5)));
        // The extension loses characters that are not letters or digits, and keeps its case.
        Assert.Equal(Base + "movie/a%20b/p%2Fw/7.MKV", panel.Url(new PlayTarget.Movie(7, ".MKV!")));
        // The hyphen is removed from the episode id, and an empty extension falls back to mp4.
        Assert.Equal(Base + "series/a%20b/p%2Fw/12a.mp4", panel.Url(new PlayTarget.EpisodeTarget("12-a", "")));
        // The start is rewritten as date:HH-MM with the hour zero-padded, and follows the minutes
        // in the path.
        Assert.Equal(Base + "timeshift/a%20b/p%2Fw/30/2026-12-14:07-05/5.ts",
            panel.Url(new PlayTarget.Catchup(5, 30, "2026-12-14 7:05:00")));
        // An unreadable start, a zero duration or a playlist target gives no address.
        Assert.Null(panel.Url(new PlayTarget.Catchup(5, 30, "yesterday")));
        Assert.Null(panel.TimeshiftUrl(5, "2026-12-14 07:05", 0));
        Assert.Null(panel.Url(new PlayTarget.Playlist(1, false)));
    }
}
