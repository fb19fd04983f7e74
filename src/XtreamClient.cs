using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace SyriMex.Core;

/// <summary>Client for an Xtream Codes panel's player API (GET requests, JSON answers), over one shared keep-alive HttpClient.</summary>
public sealed class XtreamClient
{
    /// <summary>Which live format is requested from the panel. Default m3u8: some panels serve the live channels ONLY this way —
    /// a .ts request gets a 404 straight away.</summary>
    public static string LiveExtension { get; set; } = "m3u8";

    /// <summary>How long the whole of an API call (through to the final reading of the answer) may take — not just the first byte.</summary>
    public static TimeSpan ApiTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Shared by every call; the cancellation token travels down to the connection.</summary>
    public static readonly HttpClient Http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        // Decompression is left to the handler, so the JSON readers always see plain bytes.
        var http = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All });
        // No client-wide timeout: each API call sets its own deadline, and a live stream must not be cut.
        http.Timeout = Timeout.InfiniteTimeSpan;
        // The default User-Agent values are cleared first, so only this one is sent.
        http.DefaultRequestHeaders.UserAgent.Clear();
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"SyriMex/{AppConfig.Version} (Windows)");
        return http;
    }

    public Account Account { get; }
    public XtreamClient(Account account) => Account = account;

    /// <summary>Accepts any user input: a bare host, an http(s) URL (of player_api.php / get.php), a playlist link — and gives the base address `scheme://host[:port][/subpath]/`.</summary>
    public static string Normalize(string input)
    {
        var text = input.Trim();
        if (!text.StartsWith("http://") && !text.StartsWith("https://")) text = "http://" + text;
        // Strip player_api.php / get.php off the address, keeping the subpath (e.g. /panel/player_api.php → /panel/).
        foreach (var marker in new[] { "/player_api.php", "/get.php" })
        {
            var i = text.IndexOf(marker, StringComparison.Ordinal);
            if (i >= 0) text = text[..i];
        }
        // The base always ends in '/', because the URL builders append paths like "live/"
        // directly.
        if (!text.EndsWith('/')) text += "/";
        return text;
    }

    /// <summary>When the user pasted a get.php (m3u) playlist link into the Xtream login: the server + the credentials,
    /// or null when any of them is missing.</summary>
    public static (string Server, string Username, string Password)? CredentialsFromM3U(string link)
    {
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var u) || !u.AbsolutePath.EndsWith("/get.php")) return null;
        var q = HttpUtility.ParseQueryString(u.Query);
        var username = q["username"];
        var password = q["password"];
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password)) return null;
        var port = u.IsDefaultPort ? "" : $":{u.Port}";
        return ($"{u.Scheme}://{u.Host}{port}{u.AbsolutePath[..^"get.php".Length]}", username, password);
    }

    /// <summary>player_api.php without an action — the authenticating call. user_info.auth == 1 is the valid account.</summary>
    public async Task<DateTimeOffset?> Authenticate(CancellationToken ct = default)
    {
        using var doc = await RequestDocument([], ct);
        var userInfo = Json.Prop(doc.RootElement, "user_info");
        // Anything other than auth equal to 1, including a missing user_info, is treated as
        // invalid credentials.
        if (Json.Long(userInfo is { } u ? Json.Prop(u, "auth") : null) != 1) throw new XtreamException("Invalid credentials", "invalid_credentials");
        return Expiry(userInfo);
    }

    /// <summary>The given user_info's exp_date — a missing (or zero) date is a lifetime account, then null.</summary>
    public static DateTimeOffset? Expiry(JsonElement? userInfo)
    {
        var unixExpiry = Json.Long(userInfo is { } u ? Json.Prop(u, "exp_date") : null);
        // A zero or negative exp_date counts as no expiry, the same as a missing one.
        return unixExpiry is > 0
            ? DateTimeOffset.FromUnixTimeSeconds(unixExpiry.Value)
            : null;
    }

    /// <summary>One section's categories; an entry without a category_id is skipped.</summary>
    public async Task<List<Category>> Categories(CatalogSection section, CancellationToken ct = default)
    {
        var list = new List<Category>();
        await foreach (var c in RequestStream(new Dictionary<string, string> { ["action"] = section.CategoriesAction() }, ct))
        {
            // A category without a name uses its id as its label.
            if (Json.Str(Json.Prop(c, "category_id")) is { } id)
                list.Add(new Category(id, Json.Str(Json.Prop(c, "category_name")) ?? id));
        }
        return list;
    }

    /// <summary>The result of `get_live_streams` / `get_vod_streams` / `get_series`.
    /// ASYNCHRONOUS and LAZY: the items come one at a time, and the caller may simply stop reading.</summary>
    public async IAsyncEnumerable<CatalogItem> Items(CatalogSection section, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await foreach (var o in RequestStream(new Dictionary<string, string> { ["action"] = section.StreamsAction() }, ct))
        {
            if (ParseItem(o, section) is { } item) yield return item;
        }
    }

    /// <summary>One list item; a missing or not-an-int id is the reason for dropping the item.</summary>
    public static CatalogItem? ParseItem(JsonElement o, CatalogSection section)
    {
        // Series rows are keyed by series_id, while live and movie rows use stream_id.
        var id = Json.Long(Json.Prop(o, section == CatalogSection.Series ? "series_id" : "stream_id"));
        if (id is null) return null;

        var image = section == CatalogSection.Series
            ? Json.Str(Json.Prop(o, "cover"))
            : Json.Str(Json.Prop(o, "stream_icon")) ?? Json.Str(Json.Prop(o, "cover"));

        var categories = new List<string>();
        if (Json.Prop(o, "category_ids") is { ValueKind: JsonValueKind.Array } ids)
            foreach (var c in ids.EnumerateArray())
                if (Json.Str(c) is { } cid) categories.Add(cid);
        // It also carries the singular field sometimes: it is added after them — maintaining uniqueness.
        if (Json.Str(Json.Prop(o, "category_id")) is { } one && !categories.Contains(one)) categories.Add(one);

        return new CatalogItem(
            Id: id.Value,
            Name: Json.Str(Json.Prop(o, "name")) ?? $"#{id}",
            Image: image,
            Ext: Json.Str(Json.Prop(o, "container_extension")),
            CategoryIds: string.Join('|', categories),
            HasArchive: Json.Flag(Json.Prop(o, "tv_archive")),
            // The list's "rating" is not always there — some panels only send rating_5based.
            Rating: Json.Str(Json.Prop(o, "rating")) ?? Json.Str(Json.Prop(o, "rating_5based")),
            Year: Json.Str(Json.Prop(o, "year")) ?? Json.Str(Json.Prop(o, "releaseDate")) ?? Json.Str(Json.Prop(o, "release_date")),
            Added: Json.Long(Json.Prop(o, "added")) ?? Json.Long(Json.Prop(o, "last_modified")) ?? 0);
    }

    /// <summary>get_series_info → the set's plot + its seasons, each with its episodes ordered by `episode_num`.</summary>
    public async Task<(string? Plot, List<Season> Seasons)> Series(long seriesId, CancellationToken ct = default)
    {
        using var doc = await RequestDocument(new() { ["action"] = "get_series_info", ["series_id"] = seriesId.ToString() }, ct);
        return ParseSeries(doc.RootElement);
    }

    /// <summary>get_series_info → the season list + the set's own plot.</summary>
    public static (string? Plot, List<Season> Seasons) ParseSeries(JsonElement root)
    {
        // The sorted map keeps seasons in ascending numeric order, so "10" comes after "2".
        var bySeason = new SortedDictionary<int, List<Episode>>();
        if (Json.Prop(root, "episodes") is { ValueKind: JsonValueKind.Object } map)
        {
            // "episodes": { season number → episode list }
            foreach (var kv in map.EnumerateObject())
                if (int.TryParse(kv.Name, out var season))
                    foreach (var e in Json.Objects(kv.Value))
                        AddEpisode(season, e, bySeason);
        }
        else if (Json.Prop(root, "episodes") is { ValueKind: JsonValueKind.Array } list)
        {
            foreach (var e in Json.Objects(list))
                AddEpisode(int.TryParse(Json.Str(Json.Prop(e, "season")), out var season) ? season : 1, e, bySeason);
        }

        // Episodes without an episode_num get 0 and sort first. OrderBy is stable, so ties keep
        // their answer order.
        var seasons = bySeason.Select(kv => new Season(kv.Key,
            [.. kv.Value.OrderBy(e => e.Number)])).ToList();

        return (Json.Str(Json.Prop(root, "info") is { } info ? Json.Prop(info, "plot") : null), seasons);
    }

    /// <summary>One episode out of an "episodes" item — the shared tail of the two shapes.</summary>
    private static void AddEpisode(int season, JsonElement e, SortedDictionary<int, List<Episode>> bySeason)
    {
        // Episodes are identified by id as text; one without an id is dropped.
        if (Json.Str(Json.Prop(e, "id")) is not { } eid) return;   // a thing without an id is not an episode
        var info = Json.Prop(e, "info");
        // A season's list is created on its first episode, so no empty seasons appear.
        if (!bySeason.TryGetValue(season, out var episodes)) bySeason[season] = episodes = [];
        episodes.Add(new Episode(
            Id: eid, Season: season, Number: (int)(Json.Long(Json.Prop(e, "episode_num")) ?? 0),
            Title: Json.Str(Json.Prop(e, "title")) ?? "#" + eid,
            Ext: Json.Str(Json.Prop(e, "container_extension")),
            Plot: Json.Str(info is { } plotInfo ? Json.Prop(plotInfo, "plot") : null),
            DurationSec: (int?)Json.Long(info is { } durationInfo ? Json.Prop(durationInfo, "duration_secs") : null)));
    }

    /// <summary>get_vod_info → the movie's details window.</summary>
    public async Task<MovieInfo?> Movie(long streamId, CancellationToken ct = default)
    {
        using var doc = await RequestDocument(new()
        {
            ["action"] = "get_vod_info",
            ["vod_id"] = streamId.ToString()
        }, ct);
        return ParseMovieInfo(doc.RootElement);
    }

    public static MovieInfo? ParseMovieInfo(JsonElement root)
    {
        // Without an "info" object there are no details, and the result is null rather than an
        // empty record.
        if (Json.Prop(root, "info") is not { ValueKind: JsonValueKind.Object } info) return null;

        // An array backdrop yields its first non-blank entry. A single value is used as it is.
        var image = Json.Prop(info, "backdrop_path") is { } bp
            ? bp.ValueKind == JsonValueKind.Array
                ? bp.EnumerateArray().Select(x => Json.Str(x)).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))
                : Json.Str(bp)
            : null;
        // duration_secs when positive, else the "duration" text (hh:mm:ss); without either the duration stays unknown.
        int? duration = Json.Long(Json.Prop(info, "duration_secs")) is long secs and > 0 ? (int)secs : null;
        // For example, the text "01:30:00" gives 5400 seconds. Zero or unparsable text leaves the
        // duration null.
        if (duration is null && Json.Str(Json.Prop(info, "duration")) is { } durationText
            && TimeSpan.TryParse(durationText, CultureInfo.InvariantCulture, out var ts) && ts.TotalSeconds > 0)
            duration = (int)ts.TotalSeconds;

        return new MovieInfo(
            Plot: Norm(Json.Str(Json.Prop(info, "plot"))) ?? Norm(Json.Str(Json.Prop(info, "description"))),
            Genre: Norm(Json.Str(Json.Prop(info, "genre"))),
            DurationSec: duration,
            ReleaseDate: Norm(Json.Str(Json.Prop(info, "releasedate"))) ?? Norm(Json.Str(Json.Prop(info, "releaseDate"))) ?? Norm(Json.Str(Json.Prop(info, "release_date"))),
            Backdrop: Norm(image),
            Poster: Norm(Json.Str(Json.Prop(info, "cover_big"))) ?? Norm(Json.Str(Json.Prop(info, "movie_image"))) ?? Norm(Json.Str(Json.Prop(info, "cover"))),
            // Some panels name the cast "actors".
            Cast: Norm(Json.Str(Json.Prop(info, "cast"))) ?? Norm(Json.Str(Json.Prop(info, "actors"))),
            Director: Norm(Json.Str(Json.Prop(info, "director"))),
            Rating: MovieInfo.FormatRating(Json.Str(Json.Prop(info, "rating"))));
    }

    /// <summary>A blank text is null, any other is trimmed.</summary>
    internal static string? Norm(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>get_series_info in one call: the plot + genre + year + cast (for the details window) AND the episode list (the playback set).</summary>
    public async Task<(MovieInfo? Info, List<Season> Seasons)> SeriesDetails(long seriesId, CancellationToken ct = default)
    {
        using var doc = await RequestDocument(new() { ["action"] = "get_series_info", ["series_id"] = seriesId.ToString() }, ct);
        // The same answer is read twice. The details come from "info", and only the seasons are
        // taken from ParseSeries.
        var info = ParseMovieInfo(doc.RootElement);
        var (_, seasons) = ParseSeries(doc.RootElement);
        return (info, seasons);
    }

    /// <summary>get_simple_data_table → the channel's programmes. The ApiTimeout covers the whole transaction, reading the answer included.</summary>
    public async Task<List<Programme>> Epg(long streamId, CancellationToken ct = default)
    {
        // This follows the same deadline pattern as RequestDocument. The EPG body is handed to
        // EpgParser as a stream instead of a JsonDocument.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ApiTimeout);
        try
        {
            using var response = await Send(new Dictionary<string, string> { ["action"] = "get_simple_data_table", ["stream_id"] = streamId.ToString() }, cts.Token);
            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
            return await EpgParser.Parse(stream, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new XtreamException("The server did not answer in time", "timeout");
        }
    }

    /// <summary>The catch-up address of a programme: its start (server time) and its length in minutes; null if either is unusable.</summary>
    public string? TimeshiftUrl(long streamId, string serverStart, int minutes)
    {
        var m = Regex.Match(serverStart.Trim(), @"^(\d{4}-\d{2}-\d{2})[ T](\d{1,2}):(\d{2})");
        // The start must begin with a date and an hour:minute; seconds and anything after are
        // ignored. The hour is padded to two digits and joined to the minutes with a dash, so a
        // start at "7:05" becomes the segment date:07-05. A non-positive length gives null rather
        // than an address.
        return !m.Success || minutes <= 0
            ? null
            : $"{Account.Server}timeshift/{Creds}/{minutes}/{m.Groups[1].Value}:{int.Parse(m.Groups[2].Value):00}-{m.Groups[3].Value}/{streamId}.ts";
    }

    // --- The playable Urls ---
    private string Creds => Uri.EscapeDataString(Account.Username) + "/" + Uri.EscapeDataString(Account.Password);

    public string LiveUrl(long id, string format = "m3u8") =>
        $"{Account.Server}live/{Creds}/{id}.{format}";

    public string MovieUrl(long id, string ext) =>
        $"{Account.Server}movie/{Creds}/{id}.{SafeExt(ext)}";

    public string EpisodeUrl(string id, string ext) =>
        $"{Account.Server}series/{Creds}/{new string(id.Where(char.IsAsciiLetterOrDigit).ToArray())}.{SafeExt(ext)}";

    public string? Url(PlayTarget target) => target switch
    {
        PlayTarget.Live l => LiveUrl(l.StreamId, LiveExtension),
        PlayTarget.Movie m => MovieUrl(m.StreamId, m.Ext),
        PlayTarget.EpisodeTarget e => EpisodeUrl(e.EpisodeId, e.Ext),
        PlayTarget.Catchup c => TimeshiftUrl(c.StreamId, c.ServerStart, c.Minutes),
        _ => null,
    };

    internal static string SafeExt(string? ext)
    {
        // At most five ASCII letters or digits are kept: ".mkv" gives "mkv", "m p4!" gives "mp4".
        // A null or fully filtered extension falls back to "mp4".
        var e = new string((ext ?? "").Where(char.IsAsciiLetterOrDigit).Take(5).ToArray());
        return e.Length == 0 ? "mp4" : e;
    }

    // player_api.php with the credentials first, then the parameters sorted by name.
    private Uri ApiUri(Dictionary<string, string> parameters)
    {
        var query = new List<string> { "username=" + Uri.EscapeDataString(Account.Username), "password=" + Uri.EscapeDataString(Account.Password) };
        // Parameters are sorted by name after the credentials, so the same call always yields the
        // same address. For example, action comes before series_id.
        query.AddRange(parameters.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
        // A server string that cannot form an absolute URI is reported as invalid_server instead
        // of letting a UriFormatException escape.
        return Uri.TryCreate(Account.Server + "player_api.php?" + string.Join('&', query), UriKind.Absolute, out var uri)
            ? uri
            : throw new XtreamException("Invalid server URL", "invalid_server");
    }

    /// <summary>Failing = an exception immediately; on success the body is still to be read — the caller disposes the response.</summary>
    private async Task<HttpResponseMessage> Send(Dictionary<string, string> parameters, CancellationToken ct)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is read later under the
        // same token. That is how ApiTimeout can cover the body as well.
        var response = await Http.GetAsync(ApiUri(parameters), HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            var code = (int)response.StatusCode;
            // The response is disposed here because the caller never receives it on this path.
            response.Dispose();
            // The status code is carried in the exception so callers can tell, for example, a 404
            // from a 401.
            throw new XtreamException($"Server answered HTTP {code}", "http", code);
        }
        return response;
    }

    /// <summary>A single JSON document: the whole transaction within ApiTimeout. The token given IN is the caller's own cancellation —
    /// in the catch a caller's cancel stays a cancel, a server that did not answer becomes a timeout.</summary>
    private async Task<JsonDocument> RequestDocument(Dictionary<string, string> parameters, CancellationToken outer)
    {
        // Linking keeps the caller's cancel working while adding the ApiTimeout deadline on top.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        cts.CancelAfter(ApiTimeout);
        try
        {
            return await ReadDocument(parameters, cts.Token);
        }
        catch (OperationCanceledException) when (!outer.IsCancellationRequested)
        {
            throw new XtreamException("The server did not answer in time", "timeout");
        }
    }

    private async Task<JsonDocument> ReadDocument(Dictionary<string, string> parameters, CancellationToken ct)
    {
        using var response = await Send(parameters, ct);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        try
        {
            // The document is fully parsed before the response and stream are disposed, so it
            // stays usable after this method returns. A body that is not JSON becomes
            // "not_xtream".
            return await JsonDocument.ParseAsync(stream, default, ct);
        }
        catch (JsonException)
        {
            throw new XtreamException("The server did not answer like an Xtream Codes panel", "not_xtream");
        }
    }

    /// <summary>A lazy reader of the objects in a list action's answer. The caller stops it by simply NOT reading further.</summary>
    private async IAsyncEnumerable<JsonElement> RequestStream(Dictionary<string, string> parameters,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Only the caller's token bounds this read; ApiTimeout is not applied, so a long listing
        // may take as long as the caller allows. Stopping enumeration disposes the stream and
        // response.
        using var response = await Send(parameters, ct);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        await foreach (var item in Json.StreamObjects(stream, ct))
            yield return item;
    }
}
