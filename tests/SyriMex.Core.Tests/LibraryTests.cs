using System.Text.Json.Nodes;
using Xunit;

namespace SyriMex.Core.Tests;

public class LibraryTests
{
    static readonly CatalogItem HeatItem = new(42, "| EN | Heat (1995)", "http://img.test/heat.jpg", "mkv", "1", false, null, null, 0);

    [Fact]
    public void Favourites_resume_points_and_watched_marks_are_kept_and_queued()
    {
        using var dir = new TempDir();
        var now = DateTimeOffset.FromUnixTimeMilliseconds(1_000_000);
        var store = new LibraryStore(dir.File("library.db"), () => now);
        var lib = Guid.NewGuid();

        store.SetFavourite(new Favourite(lib, CatalogSection.Movies, 42, "Heat", HeatItem.Image!, "mkv"), true);
        Assert.True(store.IsFavourite(lib, CatalogSection.Movies, 42));
        Assert.Equal("Heat", Assert.Single(store.Favourites(lib, CatalogSection.Movies)).Name);
        // A movie favourite is queued under the key "vod/42".
        Assert.Equal(("fav", "vod/42", false), Assert.Single(store.Outbox(lib)) is var c ? (c.Kind, c.ItemKey, c.Deleted) : default);

        var movie = new PlayTarget.Movie(42, "mkv");
        var info = new PlayInfo(CatalogSection.Movies, "Heat", HeatItem);
        now = now.AddSeconds(1);
        store.SaveProgress(lib, movie, 30_000, 120_000, info);
        store.SaveProgress(lib, new PlayTarget.Live(5), 1_000, 0);
        now = now.AddSeconds(1);
        store.SaveProgress(lib, new PlayTarget.EpisodeTarget("e7", "mp4"), 10_000, 100_000,
            new PlayInfo(CatalogSection.Series, "Pilot", Season: 2, Episode: 5));
        Assert.Equal(30_000, store.GetProgress(lib, "movie/42")!.PositionMs);
        var recent = store.Recent(lib);
        // Newest first: the episode was saved a second after the movie, and the live channel is
        // not listed.
        Assert.Equal(["episode/e7", "movie/42"], recent.Select(r => r.Key));
        // The fraction is 30 000 of 120 000, which is 0.25, and the subtitle is built from season
        // 2 and episode 5.
        Assert.Equal(("S2 E5", 0.25, movie, HeatItem.Image), (recent[0].Subtitle, recent[1].Fraction, recent[1].Target, recent[1].Image));

        // Past 95 % the resume point goes and the title counts as watched.
        now = now.AddSeconds(1);
        // 115 000 of 120 000 is about 95.8 %.
        store.SaveProgress(lib, movie, 115_000, 120_000, info);
        Assert.Null(store.GetProgress(lib, "movie/42"));
        Assert.True(store.IsWatched(lib, "movie/42"));
        Assert.Equal([42L], store.WatchedMovieIds(lib));
        var outbox = store.Outbox(lib);
        Assert.Contains(outbox, o => o is { Kind: "progress", ItemKey: "movie/42", Deleted: true });
        Assert.Contains(outbox, o => o is { Kind: "watched", ItemKey: "movie/42", Deleted: false });

        now = now.AddSeconds(1);
        store.SetWatched(lib, movie, info, false);
        Assert.False(store.IsWatched(lib, "movie/42"));
        // RemoveSent drops only the changes it is given.
        store.RemoveSent(lib, store.Outbox(lib));
        Assert.Empty(store.Outbox(lib));

        var other = Guid.NewGuid();
        // MoveLibrary carries favourites and recent titles over to the new library.
        store.MoveLibrary(lib, other);
        Assert.False(store.IsFavourite(lib, CatalogSection.Movies, 42));
        Assert.True(store.IsFavourite(other, CatalogSection.Movies, 42));
        Assert.Single(store.Recent(other));
    }

    [Fact]
    public void Remote_changes_apply_only_when_newer_than_local_ones()
    {
        using var dir = new TempDir();
        var now = DateTimeOffset.FromUnixTimeMilliseconds(5_000);
        var store = new LibraryStore(dir.File("library.db"), () => now);
        var lib = Guid.NewGuid();
        // The file: image and the empty extension are both stored as null, as checked below.
        var card = new JsonObject { ["name"] = "Seven", ["image"] = "file:///etc/passwd", ["ext"] = "" };

        Assert.True(store.ApplyRemote(lib, "fav", "vod/7", card, 6_000, false));
        var fav = Assert.Single(store.Favourites(lib, CatalogSection.Movies));
        Assert.Equal(("Seven", null, null), (fav.Name, fav.Image, fav.Ext));
        // A remote change at the same time as the stored one, 6 000, is not applied; only a
        // strictly newer one is.
        Assert.False(store.ApplyRemote(lib, "fav", "vod/7", null, 6_000, deleted: true));
        // An item key of an unknown kind is refused.
        Assert.False(store.ApplyRemote(lib, "fav", "bogus/7", card, 9_000, false));

        // A local change still waiting to be sent beats an older remote one.
        now = DateTimeOffset.FromUnixTimeMilliseconds(8_000);
        // The local removal at 8 000 beats the remote change at 7 000 but loses to the one at 9
        // 000.
        store.SetFavourite(new Favourite(lib, CatalogSection.Movies, 7, "Seven", null!, null!), false);
        Assert.False(store.ApplyRemote(lib, "fav", "vod/7", card, 7_000, false));
        Assert.False(store.IsFavourite(lib, CatalogSection.Movies, 7));
        Assert.True(store.ApplyRemote(lib, "fav", "vod/7", card, 9_000, false));

        var progress = LibraryWire.Progress(LibraryWire.ProgressMeta(new PlayTarget.Movie(9, "mp4"), new PlayInfo(CatalogSection.Movies, "Nine"))!, 4_000, 10_000);
        Assert.True(store.ApplyRemote(lib, "progress", "movie/9", progress, 6_000, false));
        Assert.Equal(4_000, store.GetProgress(lib, "movie/9")!.PositionMs);
        // A newer watched mark elsewhere supersedes the resume point here.
        Assert.True(store.ApplyRemote(lib, "watched", "movie/9", new JsonObject { ["kind"] = "movie", ["parentId"] = 9 }, 6_500, false));
        Assert.Null(store.GetProgress(lib, "movie/9"));
        Assert.True(store.IsWatched(lib, "movie/9"));
    }

    static CatalogItem Film(long id, string name, string cat, long added, bool image = true) =>
        new(id, name, image ? $"http://img.test/{id}.jpg" : null, "mp4", cat, false, null, null, added);

    [Fact]
    public async Task Home_feed_features_and_recommends_allowed_titles_only()
    {
        using var dir = new TempDir();
        using var catalog = new CatalogDb(dir.File("catalog.db"));
        var library = new LibraryStore(dir.File("library.db"));
        Guid account = Guid.NewGuid(), lib = Guid.NewGuid();
        CatalogItem[] films =
        [
            Film(1, "| EN | Alpha (2020)", "1", 10), Film(2, "| EN | Beta (2021)", "1", 20), Film(3, "| FR | Gamma (2019)", "2", 30),
            Film(4, "Adult (2022)", "3", 40), Film(5, "| EN | Delta (2018)", "2", 5, image: false), Film(6, "| FR | Alpha (2020)", "1", 15),
        ];
        await catalog.Replace(account, CatalogSection.Movies, [new("1", "Action"), new("2", "Drama"), new("3", "XXX")],
            films.Select(f => (f, "")).ToAsyncEnumerable());
        var feed = new HomeFeed(catalog, library);
        var context = new HomeFeed.Context(account, lib, new HashSet<string> { "3" }, "EN");

        // Imageless titles, blocked folders and the second language version stay off the hero.
        Assert.Equal([1L, 2, 3], feed.Featured(context, day: 20_000).Select(i => i.Id).Order());
        // With every folder blocked, there is nothing left to feature.
        Assert.Empty(feed.Featured(context with { Blocked = new HashSet<string> { "1", "2", "3" } }));

        library.SetFavourite(new Favourite(lib, CatalogSection.Movies, 2, "Beta", "", "mp4"), true);
        var recommended = feed.Recommended(context, new HashSet<long>()).Select(i => i.Id).ToList();
        // With Beta a favourite, Alpha comes first and Beta itself is left out; 4 is blocked, and
        // 6 is Alpha in another language.
        Assert.Equal(1, recommended[0]);
        Assert.DoesNotContain(2, recommended);
        Assert.DoesNotContain(4, recommended);
        Assert.DoesNotContain(6, recommended);
    }
}
