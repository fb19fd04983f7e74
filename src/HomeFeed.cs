namespace SyriMex.Core;

/// <summary>The Home screen's data: a rotating hero from the latest titles and a taste-scored
/// "Recommended" row. One class so both read one snapshot under one blocked-category rule.</summary>
public sealed class HomeFeed(CatalogDb catalog, LibraryStore library)
{
    public sealed record Context(Guid Account, Guid Library, ISet<string> Blocked, string? PreferredLang);

    /// <summary>Candidates for the hero: the newest titles in the viewer's own languages,
    /// followed by the plain newest, without duplicates.</summary>
    List<CatalogItem> Newest(Context c) =>
        [.. catalog.NewestInLanguages(c.Account, CatalogSection.Movies, HomeRanking.HomeLanguages(c.PreferredLang), 150)
            .Concat(catalog.Newest(c.Account, CatalogSection.Movies, 150))
            .DistinctBy(i => i.Id)];

    /// <summary>
    /// One blocked category excludes a title. A title with no categories is always allowed.
    /// </summary>
    static bool Allowed(CatalogItem i, ISet<string> blocked) =>
        !HomeRanking.SplitCategories(i.CategoryIds).Any(blocked.Contains);

    HomeRanking.Candidate Candidate(CatalogItem i, string? preferred) => new(
        i.Id, HomeRanking.SplitCategories(i.CategoryIds), Year(i), i.Added,
        !string.IsNullOrWhiteSpace(i.Image), TitleKey(i), HomeRanking.LangRank(i.Lang, preferred));
    /// <summary>
    /// The year comes from the name first, else from the first four characters of Year. If neither
    /// parses, it is null.
    /// </summary>
    static int? Year(CatalogItem i) =>
        int.TryParse((Names.Year(i.Name) ?? i.Year?[..Math.Min(4, i.Year?.Length ?? 0)]), out int y) ? y : null;
    static string TitleKey(CatalogItem i) => HomeRanking.TitleKey(Names.SearchKey(i.DisplayName), Year(i));

    /// <summary>The hero: today's slice of the newest titles. Falls back to the first folder when
    /// none of the newest titles is allowed.</summary>
    public List<CatalogItem> Featured(Context c, int limit = 8, long? day = null)
    {
        var pool = Newest(c).Where(i => Allowed(i, c.Blocked)).ToList();
        if (pool.Count == 0) return FirstFolder(c, limit);
        // Ids are unique here because Newest already removed duplicates.
        var byId = pool.ToDictionary(i => i.Id);
        var candidates = pool.Select(i => Candidate(i, c.PreferredLang));
        return HomeRanking.Featured(candidates, day ?? HomeRanking.Today(), limit, 30)
            .Select(id => byId[id]).ToList();
    }

    /// <summary>Last-resort rows while a catalog sync is still in flight.</summary>
    public List<CatalogItem> FirstFolder(Context c, int limit = 20)
    {
        // Takes the catalog's first unblocked category, or returns an empty list when every
        // category is blocked.
        var folder = catalog.Categories(c.Account, CatalogSection.Movies).FirstOrDefault(k => !c.Blocked.Contains(k.Id));
        return folder is null ? [] : catalog.Page(c.Account, CatalogSection.Movies, folder.Id, 0, limit);
    }

    /// <summary>Titles to recommend, most relevant first. The candidate pool is bounded: the top
    /// taste categories' newest titles, supplemented by the general newest so a cold start still
    /// fills the shelf.</summary>
    public List<CatalogItem> Recommended(Context c, ISet<long> alsoSkip, int limit = 15, DateTimeOffset? now = null)
    {
        // At most 150 distinct taste titles are looked up. Taste entries missing from the catalog
        // are left out of the profile.
        var (taste, seen) = library.FilmTaste(c.Library);
        var seedRows = taste.Count == 0 ? new Dictionary<long, CatalogItem>()
            : catalog.ByIds(c.Account, CatalogSection.Movies, taste.Select(t => t.Id).Distinct().Take(150))
                     .ToDictionary(i => i.Id);
        long nowMs = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
        // Blocked categories are stripped from seeds so they can't steer the profile. Seed age is
        // in milliseconds.
        var profile = HomeRanking.MakeProfile(taste.Where(t => seedRows.ContainsKey(t.Id)).Select(t => new HomeRanking.Seed(
            HomeRanking.SplitCategories(seedRows[t.Id].CategoryIds)
                .Where(k => !c.Blocked.Contains(k)).ToList(), Year(seedRows[t.Id]), t.Weight, nowMs - t.At)).ToList());

        var rows = new Dictionary<long, CatalogItem>();
        var order = new List<CatalogItem>();
        // The first occurrence wins, so category picks stay ahead of the general newest titles.
        void add(IEnumerable<CatalogItem> items) { foreach (var i in items) if (rows.TryAdd(i.Id, i)) order.Add(i); }
        // Up to four taste categories with 80 titles each, followed by the general newest.
        foreach (var cat in HomeRanking.TopCategories(profile, 4))
            add(catalog.NewestInCategory(c.Account, CatalogSection.Movies, cat, 80));
        add(Newest(c));

        var pool = order.Where(i => Allowed(i, c.Blocked)).ToList();
        // Titles the viewer has seen, the taste seeds themselves and the caller's exclusions are
        // never recommended.
        var skip = new HashSet<long>(alsoSkip.Concat(seen).Concat(taste.Select(t => t.Id)));
        // Other copies of a seed title, matched by title and year, are skipped too.
        var titleSkip = seedRows.Values.Select(TitleKey).Where(k => k.Length > 0).ToHashSet();
        var picked = HomeRanking.Recommend(pool.Select(i => Candidate(i, c.PreferredLang)),
                                           profile, skip, limit, 5, titleSkip)
            .Select(id => rows[id]).ToList();
        // The fallback drops only alsoSkip, not seen titles.
        return picked.Count > 0 ? picked
            : FirstFolder(c, 20).Where(i => !alsoSkip.Contains(i.Id)).ToList();
    }
}
