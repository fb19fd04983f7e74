/*
 * Converts between local rows and the JSON the sync server uses: section codes, "section/id"
 * favourite keys, outbox changes, favourites, playback progress and watched marks. The builders
 * create new JSON objects, and the parsers read server objects through LicenceClient's tolerant
 * readers. Parsers substitute defaults for missing fields and drop image URLs that are not http or
 * https. ProgressMeta builds the descriptive meta for a title once, and Progress clones it on each
 * tick and adds the position and duration.
 */
using System;
using System.Text.Json.Nodes;

namespace SyriMex.Core;

/// <summary>
/// Translation between local rows and the keys/shapes the server expects.
/// </summary>
public static class LibraryWire
{
    /// <summary>
    /// Every section other than Movies and Live maps to "series".
    /// </summary>
    public static string Section(CatalogSection s) => s == CatalogSection.Movies ? "vod" : s == CatalogSection.Live ? "live" : "series";
    /// <summary>
    /// An unknown code gives null, so callers must handle unrecognised sections.
    /// </summary>
    public static CatalogSection? Section(string s) => s switch
    {
        "vod" => CatalogSection.Movies,
        "live" => CatalogSection.Live,
        "series" => CatalogSection.Series,
        _ => null,
    };

    /// <summary>
    /// For example, Movies with id 42 gives "vod/42".
    /// </summary>
    public static string FavouriteKey(CatalogSection s, long id) => $"{Section(s)}/{id}";

    public static (CatalogSection Section, long Id)? ParseFavouriteKey(string key)
    {
        // The key is split at the first slash. "vod/42" gives i = 3, so "vod" becomes Movies and
        // "42" becomes 42. "tv/1", "vod/x" or a key without a slash give null.
        var i = key.IndexOf('/');
        if (i < 0) return null;
        var s = Section(key[..i]);
        return s is not null && long.TryParse(key[(i + 1)..], out var id) ? (s.Value, id) : null;
    }

    /// <summary>Resume keys for movies and series episodes sync; live TV does not.</summary>
    public static bool Syncs(string resumeKey) => resumeKey.StartsWith("movie/") || resumeKey.StartsWith("episode/");

    public static JsonObject Change(OutboxChange c)
    {
        var o = new JsonObject
        {
            ["kind"] = c.Kind,
            ["itemKey"] = c.ItemKey,
            ["updatedAt"] = c.UpdatedAt,
            ["deleted"] = c.Deleted,
        };
        // Data is deep-cloned because a JsonNode can have only one parent, and attaching the same
        // node here would throw if it already belongs to another object.
        if (c.Data is not null) o["data"] = c.Data.DeepClone();
        return o;
    }

    /// <summary>
    /// Image and ext are written only when they are not null, so the server sees the keys as
    /// absent.
    /// </summary>
    public static JsonObject Favourite(Favourite f)
    {
        var o = new JsonObject
        {
            ["section"] = Section(f.Section),
            ["id"] = f.Id,
            ["name"] = f.Name,
            ["hasArchive"] = f.HasArchive,
            ["archiveDays"] = f.ArchiveDays,
        };
        if (f.Image is not null) o["image"] = f.Image;
        if (f.Ext is not null) o["ext"] = f.Ext;
        return o;
    }

    /// <summary>
    /// The name defaults to "#id", the image is kept only if it is an http or https URL, an empty
    /// ext becomes null, and a missing archiveDays becomes 0.
    /// </summary>
    public static Favourite ParseFavourite(Guid library, CatalogSection section, long id, JsonObject o)
        => new Favourite(library, section, id,
            LicenceClient.Str(o, "name") ?? $"#{id}", WebUrl(LicenceClient.Str(o, "image")),
            NonEmpty(LicenceClient.Str(o, "ext")),
            LicenceClient.Bool(o, "hasArchive"), LicenceClient.Int(o, "archiveDays") ?? 0);

    /// <summary>
    /// Only movie and episode targets produce meta; every other target returns null.
    /// </summary>
    public static JsonObject? ProgressMeta(PlayTarget target, PlayInfo info)
    {
        JsonObject t;
        switch (target)
        {
            case PlayTarget.Movie m:
                // The id is written as a string. ParseProgress reads it back as a string and
                // rejects a movie id that does not parse as a long.
                t = new JsonObject { ["kind"] = "movie", ["id"] = m.StreamId.ToString() };
                if (m.Ext is not null) t["ext"] = m.Ext;
                break;
            case PlayTarget.EpisodeTarget e:
                t = new JsonObject { ["kind"] = "episode", ["id"] = e.EpisodeId };
                if (e.Ext is not null) t["ext"] = e.Ext;
                break;
            default:
                return null;
        }

        var meta = new JsonObject
        {
            ["section"] = info.Section == CatalogSection.Series ? "series" : "vod",
            ["target"] = t,
            ["title"] = info.Title,
        };
        if (info.Item is { } item)
        {
            var i = new JsonObject { ["id"] = item.Id, ["name"] = item.Name };
            if (item.Image is not null) i["image"] = item.Image;
            if (item.Ext is not null) i["ext"] = item.Ext;
            meta["item"] = i;
        }
        if (info.Season is { } season) meta["season"] = season;
        if (info.Episode is { } ep) meta["episode"] = ep;
        if (info.TmdbId is not null) meta["tmdbId"] = info.TmdbId;
        return meta;
    }

    /// <summary>One position tick → a change payload (meta clone, see <see cref="Change"/>).</summary>
    public static JsonObject Progress(JsonObject meta, long positionMs, long durationMs)
    {
        // The clone keeps each tick's position from being written into the shared meta object.
        var o = (JsonObject)meta.DeepClone();
        o["positionMs"] = positionMs;
        o["durationMs"] = durationMs;
        return o;
    }

    public sealed record ParsedProgress(JsonObject Meta, long PositionMs, long DurationMs);

    /// <summary>
    /// Returns null when the target is missing, its id is empty or not a string, its kind is not
    /// movie or episode, or a movie id is not numeric.
    /// </summary>
    public static ParsedProgress? ParseProgress(JsonObject o)
    {
        // A missing or non-numeric position or duration reads as 0.
        static long Ms(JsonObject o, string k) => LicenceClient.Num(o[k]) ?? 0;
        if (o["target"] is not JsonObject t ||
            LicenceClient.Str(t, "id") is not { Length: > 0 } id) return null;
        var kind = LicenceClient.Str(t, "kind");
        if (kind == "movie" && !long.TryParse(id, out _)) return null;
        if (kind is not ("movie" or "episode")) return null;

        var meta = new JsonObject
        {
            ["section"] = LicenceClient.Str(o, "section") == "series" ? "series" : "vod",
            ["target"] = t.DeepClone(),
            ["title"] = LicenceClient.Str(o, "title") ?? "",
        };
        // The item is kept only when its id is a scalar, and its image is removed unless it is an
        // http or https URL.
        if (o["item"] is JsonObject item && item["id"] is JsonValue)
        {
            var i = (JsonObject)item.DeepClone();
            if (WebUrl(LicenceClient.Str(item, "image")) is null) i.Remove("image");
            meta["item"] = i;
        }
        // Only these four keys are copied, and only when they are scalar values; any other field
        // in the input is dropped.
        foreach (var k in new[] { "subtitle", "season", "episode", "tmdbId" })
            if (o[k] is JsonValue v) meta[k] = v.DeepClone();
        return new ParsedProgress(meta, Ms(o, "positionMs"), Ms(o, "durationMs"));
    }

    /// <summary>A watched mark — only for a movie or a series episode, so live TV has none.</summary>
    public static JsonObject? Watched(PlayTarget target, PlayInfo info)
    {
        bool isEpisode; long parentId;
        switch (target)
        {
            // A movie's parent is its item id, falling back to the stream id. An episode's parent
            // is its item id, falling back to 0.
            case PlayTarget.Movie m: isEpisode = false; parentId = info.Item?.Id ?? m.StreamId; break;
            case PlayTarget.EpisodeTarget: isEpisode = true; parentId = info.Item?.Id ?? 0; break;
            default: return null;
        }
        // A negative parent id produces no mark.
        if (parentId < 0) return null;
        var o = new JsonObject
        {
            ["kind"] = isEpisode ? "episode" : "movie",
            ["parentId"] = parentId,
            ["season"] = info.Season ?? 0,
            ["episode"] = info.Episode ?? 0,
            ["title"] = info.Title,
        };
        // Omit tmdbId when absent.
        if (info.TmdbId is not null) o["tmdbId"] = info.TmdbId;
        return o;
    }

    /// <summary>Normalises a watched entry: unknown kinds become movies, missing numbers 0,
    /// a missing title empty; tmdbId is kept only when non-empty.</summary>
    public static JsonObject? CleanWatched(JsonObject o)
    {
        var kind = LicenceClient.Str(o, "kind") == "episode" ? "episode" : "movie";
        var clean = new JsonObject
        {
            ["kind"] = kind,
            ["parentId"] = LicenceClient.Int(o, "parentId") ?? 0,
            ["season"] = LicenceClient.Int(o, "season") ?? 0,
            ["episode"] = LicenceClient.Int(o, "episode") ?? 0,
            ["title"] = LicenceClient.Str(o, "title") ?? "",
        };
        // Str reads only string values, so a numeric tmdbId is dropped here.
        if (LicenceClient.Str(o, "tmdbId") is { Length: > 0 } tmdb) clean["tmdbId"] = tmdb;
        return clean;
    }

    private static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
    private static string? WebUrl(string? url)
        => url is not null && (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                               || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            ? url : null;
}
