using System.Text;

namespace SyriMex.Core;

/// <summary>
/// Taste model behind the "Recommended" row and the varied Home lanes: a profile built from
/// what you open (caller-decayed seeds), then candidates ranked by how well their categories
/// and year match it - categories dominate, year is a softer similarity. The Featured lane
/// has its own, simpler rule: a daily-rotating random pool drawn from the newest titles
/// with an image, so it is not personalised but still stops being a frozen list.
///
/// All db-free: callers gather the raw ingredients and the ranking itself is here so the
/// whole taste model can be unit tested without a database.
/// </summary>
public static class HomeRanking
{
    public sealed record Seed(IReadOnlyList<string> CategoryIds, int? Year, double Weight, long AgeMs = 0);

    public sealed record Candidate(long Id, IReadOnlyList<string> CategoryIds, int? Year, long Added,
        bool HasImage, string Title = "", int LangRank = 0);
        // LangRank: see LangRank(); the default 0 ranks as the preferred language.

    public sealed record Profile(IReadOnlyDictionary<string, double> Categories, double? Year)
    {
        public bool IsEmpty => Categories.Count == 0;
    }

    /// <summary>
    /// Strength of each kind of engagement, and the decay for old ones: a signal 60 days
    /// old counts half as much as a fresh one, so the row drifts with the user rather than
    /// freezing on whatever they happened to open first.
    /// </summary>
    public const double Favourite = 3.0;
    public const double Watched = 2.0;
    public const double InProgress = 1.5;
    /// <summary>
    /// The 60L forces long arithmetic, because 60 days is 5,184,000,000 ms and does not fit in an
    /// int. A Watched seed (2.0) that is 120 days old counts 2.0 × 0.25 = 0.5.
    /// </summary>
    private const double HalfLifeMs = 60L * 24 * 3600 * 1000;

    // Year similarity's reach: a film 15+ years from the taste's centre contributes
    // nothing, and one from the same year contributes the whole half-point.
    private const double YearSpan = 15.0;

    /// <summary>Lane language rank of a release in another language: 0 = preferred,
    /// 1 = Multi, 2 = English, 3 = unlabelled, 4 = other language.</summary>
    public const int OtherLanguage = 4;

    public static Profile MakeProfile(IEnumerable<Seed> seeds)
    {
        var categories = new Dictionary<string, double>();
        double yearSum = 0, yearWeight = 0;
        foreach (var s in seeds)
        {
            // Un-decayable seeds (favourites, in-progress) pass AgeMs = 0 and stand
            // at their weight for ever.
            var w = s.Weight * Math.Pow(0.5, Math.Max(0, s.AgeMs) / HalfLifeMs);
            // Distinct stops a category listed twice in one seed from counting twice.
            foreach (var c in s.CategoryIds.Distinct())
                categories[c] = categories.GetValueOrDefault(c) + w;
            if (s.Year is { } year)
            {
                yearSum += year * w;
                yearWeight += w;
            }
        }
        // Year stays null when no seed carries a year, and Score then skips the year term.
        return new Profile(categories, yearWeight > 0 ? yearSum / yearWeight : null);
    }

    public static List<string> TopCategories(Profile profile, int n)
        => profile.Categories.OrderByDescending(kv => kv.Value).Take(n).Select(kv => kv.Key).ToList();

    /// <summary>
    /// The same film under its 2-3 language uploads is one point of taste, not evidence
    /// ×3: keyed by normalised title plus year, a swarm's name noise ("//Part 2") washes
    /// out as punctuation. Empty when the title has no letters or digits left at all,
    /// which callers treat as uncollapsible.
    /// </summary>
    public static string TitleKey(string cleanTitle, int? year)
    {
        var sb = new StringBuilder();
        // FormD splits diacritics into combining marks (é becomes e + U+0301), which the
        // filter below drops, so accented and plain spellings share a key.
        foreach (var ch in cleanTitle.Normalize(NormalizationForm.FormD).ToLowerInvariant())
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        // Example: "Amélie" from 2001 becomes "amelie|2001", and with no year it becomes
        // "amelie|".
        return sb.Length == 0 ? "" : $"{sb}|{year?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? ""}";
    }

    /// <summary>The lane's language order, from the profile home language:
    /// preferred → MULTI → EN → untagged → anything else.</summary>
    public static int LangRank(string lang, string preferred)
        => lang == preferred ? 0 :
           lang == "MULTI" ? 1 :
           lang == "EN" ? 2 :
           lang == "" ? 3 : OtherLanguage;

    /// <summary>
    /// Languages a lane ranks for and collects: the profile language, MULTI and EN - in that
    /// order, without duplicates.
    /// </summary>
    public static List<string> HomeLanguages(string preferred) => [..new[] { preferred, "MULTI", "EN" }.Distinct()];

    /// <summary>
    /// Keeps one candidate per title key: the version with the lowest LangRank wins and
    /// takes the place where the title first appears in the list. A title already in
    /// <paramref name="taken"/> is dropped; every kept title is added to it. Candidates
    /// with an empty title pass through untouched.
    /// </summary>
    static List<T> OneVersion<T>(IReadOnlyList<T> list, HashSet<string> taken, Func<T, Candidate> c)
    {
        var best = new Dictionary<string, T>();
        foreach (var item in list)
        {
            var key = c(item).Title;
            // Strict < means that on a LangRank tie the earlier item in the list is kept.
            if (key.Length > 0 && (!best.TryGetValue(key, out var cur) || c(item).LangRank < c(cur).LangRank))
                best[key] = item;
        }
        var kept = new List<T>();
        foreach (var item in list)
        {
            var key = c(item).Title;
            // Empty keys never collapse and are never added to taken, so every one of them is
            // kept.
            if (key.Length == 0)
                kept.Add(item);
            else if (taken.Add(key))
                kept.Add(best[key]);
        }
        return kept;
    }

    /// <summary>Category fit: the summed profile weight of the candidate's categories,
    /// relative to the profile's top category; year similarity adds up to half a point.
    /// A missing image halves the score, and a release in another language halves it
    /// again. Neither flips a negative score.</summary>
    public static double Score(Candidate c, Profile profile)
    {
        if (profile.Categories.Count == 0)
            return 0;
        var top = profile.Categories.Values.Max();
        // Example: profile {Drama 6, Crime 3} with year 2010, and a Drama+Crime film from 2016.
        // The categories give (6+3)/6 = 1.5. The year gives 0.5 × (1 − 6/15) = 0.3, so the score
        // is 1.8. With no image it drops to 0.9.
        var score = c.CategoryIds.Distinct().Sum(id => profile.Categories.GetValueOrDefault(id)) / top;
        if (profile.Year is { } py && c.Year is { } cy)
            score += 0.5 * Math.Max(0, 1 - Math.Abs(cy - py) / YearSpan);
        if (!c.HasImage)
            score *= 0.5;
        if (c.LangRank >= OtherLanguage)
            score *= 0.5;
        return score;
    }

    /// <summary>
    /// Up to <paramref name="limit"/> candidate ids, best matches first. Matches are
    /// taken in score order with a per-primary-category quota (so one genre cannot
    /// fill the row); whatever the quotas leave over tops up the row by score.
    /// Excluded ids and titles are dropped, and only one version per title is kept.
    /// </summary>
    public static List<long> Recommend(IEnumerable<Candidate> candidates, Profile profile,
        ISet<long> exclude, int limit, int perCategory = 5, ISet<string>? excludeTitles = null)
    {
        var seen = new HashSet<long>();
        var pool = candidates.Where(c => !exclude.Contains(c.Id)
            && excludeTitles?.Contains(c.Title) != true && seen.Add(c.Id)).ToList();
        var taken = new HashSet<string>();

        // Cold profile: nothing to rank by, so titles with an image come first, then
        // known languages, then the newest.
        if (profile.IsEmpty)
            return OneVersion(pool.OrderByDescending(c => c.HasImage).ThenBy(c => c.LangRank >= OtherLanguage)
                .ThenByDescending(c => c.Added).ToList(),
                taken, c => c).Take(limit).Select(c => c.Id).ToList();

        // Zero-score candidates are dropped. The rest are ordered by score, then newest first.
        // De-duplication runs after this ordering, so each title keeps the slot of its
        // best-scoring version, even when a lower-scoring version in a better language replaces it
        // there.
        var scored = OneVersion(pool.Select(c => (c, s: Score(c, profile))).Where(p => p.s > 0)
            .OrderByDescending(p => p.s).ThenByDescending(p => p.c.Added).ToList(), taken, p => p.c);

        // Each title counts against the quota of its best-matching category.
        var count = new Dictionary<string, int>();
        var ids = new List<long>(limit);
        var overflow = new List<long>();
        foreach (var (c, _) in scored)
        {
            if (ids.Count >= limit) break;
            // On a weight tie, MaxBy picks the first listed category. Candidates with no
            // categories share the "" bucket and its quota.
            var primary = c.CategoryIds.Count == 0 ? ""
                : c.CategoryIds.MaxBy(id => profile.Categories.GetValueOrDefault(id))!;
            // The count rises even when the quota is already spent. Overflow therefore stays in
            // score order and fills the leftover places after every in-quota pick.
            if ((count[primary] = count.GetValueOrDefault(primary) + 1) <= perCategory)
                ids.Add(c.Id);
            else
                overflow.Add(c.Id);
        }
        foreach (var id in overflow)
        {
            if (ids.Count >= limit) break;
            ids.Add(id);
        }
        return ids;
    }

    public static List<long> Featured(IEnumerable<Candidate> candidates, long day, int limit, int poolSize = 30)
    {
        // A pool larger than the limit gives the daily shuffle room, so neighbouring
        // days barely repeat.
        var seen = new HashSet<long>();
        // One version per title, like every other lane.
        var distinct = OneVersion(candidates.Where(c => c.HasImage && seen.Add(c.Id))
            .OrderBy(c => c.LangRank >= OtherLanguage).ThenByDescending(c => c.Added).ToList(), [], c => c);
        // Before the shuffle, the pool holds titles with an image, known languages ahead of
        // others, newest first.
        var pool = distinct.Take(poolSize).ToList();
        // Seeding with the day number gives the same order for the whole day from the same pool. A
        // new day brings a new order.
        var rng = new Random((int)day);
        for (var i = pool.Count - 1; i > 0; i--)
        {
            // Fisher-Yates: j is drawn from 0..i, so every ordering of the pool is equally likely.
            var j = rng.Next(i + 1);
            (pool[i], pool[j]) = (pool[j], pool[i]);
        }
        return pool.Take(limit).Select(c => c.Id).ToList();
    }

    /// <summary>The day number the daily rotation turns on: UTC days since the epoch,
    /// so every device rotates together.</summary>
    public static long Today(DateTimeOffset? now = null)
        => (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds() / 86_400_000;

    /// <summary>Splits a stored category list (comma- or pipe-separated) into its
    /// trimmed, non-empty entries - the form every ranking helper takes.</summary>
    public static List<string> SplitCategories(string raw)
        => raw.Split([',', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
