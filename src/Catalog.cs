namespace SyriMex.Core;

public enum CatalogSection { Live = 0, Movies = 1, Series = 2 }

/// <summary>
/// Queued is zero, so a default DownloadState reads as Queued.
/// </summary>
public enum DownloadState { Queued = 0, Downloading = 1, Done = 2, Failed = 3 }

public static class CatalogSectionExtensions
{
    /// <summary>The section's stored key: live, movies or series.</summary>
    public static string Key(this CatalogSection s) => s switch
    {
        CatalogSection.Live => "live",
        CatalogSection.Movies => "movies",
        _ => "series",
    };

    public static string CategoriesAction(this CatalogSection s) => s switch
    {
        CatalogSection.Live => "get_live_categories",
        CatalogSection.Movies => "get_vod_categories",
        _ => "get_series_categories",
    };

    public static string StreamsAction(this CatalogSection s) => s switch
    {
        CatalogSection.Live => "get_live_streams",
        CatalogSection.Movies => "get_vod_streams",
        _ => "get_series",
    };
}

/// <summary>One folder of a section, keyed by the server's category id.</summary>
public sealed record Category(string Id, string Name);

/// <summary>One title of a section. CategoryIds is a '|' list of server category ids.</summary>
public sealed record CatalogItem(
    long Id, string Name, string? Image, string? Ext, string CategoryIds,
    bool HasArchive, string? Rating, string? Year, long Added)
{
    /// <summary>The name without its provider tag, year and quality labels.</summary>
    public string DisplayName => Names.Clean(Name);

    /// <summary>The name's provider tag upper-cased ("EN", "MULTI", …), or "" when untagged.</summary>
    public string Lang => Names.Tag(Name)?.ToUpperInvariant() ?? "";
}

public sealed record Episode(string Id, int Season, int Number, string Title, string? Ext, string? Plot, int? DurationSec);

public sealed record Season(int Number, IReadOnlyList<Episode> Episodes);

/// <summary>A film's (or a series') details window.</summary>
public sealed record MovieInfo(
    string? Plot, string? Genre, int? DurationSec, string? ReleaseDate, string? Backdrop,
    string? Poster, string? Cast, string? Director, string? Rating)
{
    /// <summary>An invariant number above 0 with one decimal ("7.25" gives "7.3"); anything else null.</summary>
    public static string? FormatRating(string? raw) =>
        double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r) && r > 0
            ? r.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            : null;
}
