// Stand-in for an Xtream Codes panel, the provider's server that SyriMex.Core's XtreamClient and
// DownloadManager talk to. It answers the player API (login, categories, streams, series and film
// details, EPG) and serves media files from the data it ships in panel.json. Not the panel software.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SyriMex.Stubs;

public sealed class XtreamPanel : IAsyncDisposable
{
    static readonly string[] Sections = ["live", "movies", "series"];
    readonly WebApplication app;
    readonly JsonObject data;

    /// <summary>The base address, ending in '/', that a client normalises a login to.</summary>
    public Uri Address => new(app.Urls.First().TrimEnd('/') + "/");

    /// <summary>The Range header of every media request ("" when it had none), in arrival order.</summary>
    public ConcurrentQueue<string> Ranges { get; } = new();

    public static async Task Main(string[] args)
    {
        var port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).FirstOrDefault();
        await using var panel = await Start(port);
        Console.WriteLine($"Xtream panel stand-in on {panel.Address} (users in panel.json)");
        await panel.app.WaitForShutdownAsync();
    }

    /// <summary>Starts on 127.0.0.1; port 0 takes a free one.</summary>
    public static async Task<XtreamPanel> Start(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var panel = new XtreamPanel(builder.Build());
        await panel.app.StartAsync();
        return panel;
    }

    XtreamPanel(WebApplication app)
    {
        this.app = app;
        using var stream = typeof(XtreamPanel).Assembly.GetManifestResourceStream("panel.json")!;
        data = JsonNode.Parse(stream)!.AsObject();
        app.MapGet("/player_api.php", Api);
        app.MapGet("/live/{user}/{pass}/{file}", (HttpContext c, string user, string pass, string file) =>
            Live(c, user, pass, file));
        app.MapGet("/movie/{user}/{pass}/{file}", (HttpContext c, string user, string pass, string file) =>
            Media(c, user, pass, (long?)Items("movies").FirstOrDefault(i => Id(i) == Stem(file))?["size"]));
        app.MapGet("/series/{user}/{pass}/{file}", (HttpContext c, string user, string pass, string file) =>
            Media(c, user, pass, (long?)Episodes().FirstOrDefault(e => Id(e) == Stem(file))?["size"]));
        // Catch-up is answered with generated bytes sized from the minutes alone, so 30 minutes
        // gives 300,000 bytes. The start and file segments are never read, whereas a real panel
        // serves the recording from that start.
        app.MapGet("/timeshift/{user}/{pass}/{minutes:int}/{start}/{file}", (HttpContext c, string user, string pass, int minutes) =>
            Media(c, user, pass, minutes * 10_000));
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();

    IEnumerable<JsonObject> Items(string section) => data[section]!["items"]!.AsArray().OfType<JsonObject>();

    IEnumerable<JsonObject> Episodes() => Items("series")
        .SelectMany(s => s["seasons"]!.AsObject().SelectMany(season => season.Value!.AsArray().OfType<JsonObject>()));

    static string Id(JsonNode n) => n["id"]!.ToString();
    static string Stem(string file) => file.Split('.')[0];
    string Image(JsonObject item) => $"{Address}images/{Id(item)}.jpg";

    bool LoggedIn(string? user, string? pass) => data["users"]!.AsArray()
        .Any(u => (string?)u!["username"] == user && (string?)u["password"] == pass);

    static IResult JsonText(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

    IResult Api(HttpRequest request)
    {
        string? Q(string key) => request.Query[key].FirstOrDefault();
        var user = Q("username");
        if (!LoggedIn(user, Q("password"))) return JsonText(new JsonObject { ["user_info"] = new JsonObject { ["auth"] = 0 } });
        var section = Q("action") switch
        {
            "get_live_categories" or "get_live_streams" => "live",
            "get_vod_categories" or "get_vod_streams" => "movies",
            "get_series_categories" or "get_series" => "series",
            _ => null,
        };
        return Q("action") switch
        {
            null or "" => JsonText(UserInfo(user!)),
            var a when a.EndsWith("_categories") && section is not null => JsonText(new JsonArray(data[section]!["categories"]!.AsArray()
                .Select(c => (JsonNode)new JsonObject { ["category_id"] = Id(c!), ["category_name"] = c!["name"]!.DeepClone(), ["parent_id"] = 0 }).ToArray())),
            _ when section is not null => JsonText(new JsonArray(Items(section).Select((item, n) => (JsonNode)Row(section, item, n)).ToArray())),
            "get_series_info" => JsonText(SeriesInfo(Q("series_id"))),
            "get_vod_info" => JsonText(VodInfo(Q("vod_id"))),
            "get_simple_data_table" => JsonText(Listings(Q("stream_id"))),
            _ => JsonText(new JsonArray()),
        };
    }

    JsonObject UserInfo(string user)
    {
        var expires = (long)data["users"]!.AsArray().First(u => (string?)u!["username"] == user)!["expires"]!;
        return new JsonObject
        {
            ["user_info"] = new JsonObject
            {
                ["username"] = user, ["auth"] = 1, ["status"] = "Active",
                ["exp_date"] = expires > 0 ? expires.ToString(CultureInfo.InvariantCulture) : null,
            },
            ["server_info"] = new JsonObject { ["url"] = Address.Host, ["timestamp_now"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() },
        };
    }

    /// <summary>One list row, with ids and dates the mixed way panels send them.</summary>
    JsonObject Row(string section, JsonObject item, int n)
    {
        var categories = section == "live" ? [(string)item["category"]!] : item["categories"]!.AsArray().Select(c => (string)c!).ToList();
        var row = new JsonObject
        {
            ["num"] = n + 1, ["name"] = item["name"]!.DeepClone(),
            ["category_id"] = categories[0],
            ["category_ids"] = new JsonArray(categories.Select(c => (JsonNode)int.Parse(c)).ToArray()),
        };
        var added = item["added"]!.ToString();
        switch (section)
        {
            case "live":
                row["stream_type"] = "live"; row["stream_id"] = item["id"]!.DeepClone(); row["stream_icon"] = Image(item);
                row["added"] = added; row["tv_archive"] = (bool)item["archive"]! ? 1 : 0;
                row["tv_archive_duration"] = (bool)item["archive"]! ? "7" : "0";
                break;
            case "movies":
                row["stream_type"] = "movie"; row["stream_id"] = item["id"]!.DeepClone(); row["stream_icon"] = Image(item);
                row["added"] = added; row["rating"] = item["rating"]!.DeepClone(); row["year"] = item["year"]!.DeepClone();
                row["container_extension"] = item["ext"]!.DeepClone();
                break;
            default:
                row["series_id"] = item["id"]!.DeepClone(); row["cover"] = Image(item); row["last_modified"] = added;
                row["rating"] = item["rating"]!.DeepClone(); row["year"] = item["year"]!.DeepClone();
                row["plot"] = item["plot"]!.DeepClone(); row["genre"] = item["genre"]!.DeepClone();
                break;
        }
        return row;
    }

    static string Clock(int seconds) => TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);

    JsonObject SeriesInfo(string? id)
    {
        if (Items("series").FirstOrDefault(s => Id(s) == id) is not { } series)
            return new JsonObject { ["seasons"] = new JsonArray(), ["info"] = new JsonArray(), ["episodes"] = new JsonArray() };
        var episodes = new JsonObject();
        foreach (var (number, list) in series["seasons"]!.AsObject())
            episodes[number] = new JsonArray(list!.AsArray().OfType<JsonObject>().Select(e => (JsonNode)new JsonObject
            {
                ["id"] = Id(e), ["episode_num"] = e["number"]!.DeepClone(), ["title"] = e["title"]!.DeepClone(),
                ["container_extension"] = e["ext"]!.DeepClone(), ["season"] = int.Parse(number),
                ["info"] = new JsonObject
                {
                    ["duration_secs"] = e["duration"]!.DeepClone(), ["duration"] = Clock((int)e["duration"]!),
                    ["plot"] = e["plot"]!.DeepClone(),
                },
            }).ToArray());
        return new JsonObject
        {
            ["seasons"] = new JsonArray(episodes.Select(s => (JsonNode)new JsonObject { ["season_number"] = int.Parse(s.Key), ["name"] = $"Season {s.Key}" }).ToArray()),
            ["info"] = new JsonObject
            {
                ["name"] = series["name"]!.DeepClone(), ["cover"] = Image(series), ["plot"] = series["plot"]!.DeepClone(),
                ["genre"] = series["genre"]!.DeepClone(), ["rating"] = series["rating"]!.DeepClone(),
                ["releaseDate"] = $"{series["year"]}-01-01", ["backdrop_path"] = new JsonArray(Image(series)),
            },
            ["episodes"] = episodes,
        };
    }

    JsonObject VodInfo(string? id)
    {
        if (Items("movies").FirstOrDefault(m => Id(m) == id) is not { } movie)
            return new JsonObject { ["info"] = new JsonArray(), ["movie_data"] = new JsonArray() };
        return new JsonObject
        {
            ["info"] = new JsonObject
            {
                ["name"] = movie["name"]!.DeepClone(), ["plot"] = movie["plot"]!.DeepClone(), ["genre"] = movie["genre"]!.DeepClone(),
                ["duration_secs"] = movie["duration"]!.DeepClone(), ["duration"] = Clock((int)movie["duration"]!),
                ["releasedate"] = $"{movie["year"]}-01-01", ["backdrop_path"] = new JsonArray(Image(movie)),
                ["cover_big"] = Image(movie), ["cast"] = movie["cast"]!.DeepClone(), ["director"] = movie["director"]!.DeepClone(),
                ["rating"] = movie["rating"]!.DeepClone(),
            },
            ["movie_data"] = new JsonObject
            {
                ["stream_id"] = movie["id"]!.DeepClone(), ["name"] = movie["name"]!.DeepClone(), ["container_extension"] = movie["ext"]!.DeepClone(),
            },
        };
    }

    /// <summary>The channel's titles laid end to end in half-hour slots, the first two already past.</summary>
    JsonObject Listings(string? streamId)
    {
        var listings = new JsonArray();
        if (Items("live").FirstOrDefault(c => Id(c) == streamId) is { } channel)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var first = now - now % 1800 - 2 * 1800;
            var archive = (bool)channel["archive"]!;
            var titles = channel["programmes"]!.AsArray().Select(t => (string)t!).ToList();
            for (var n = 0; n < titles.Count; n++)
            {
                long start = first + n * 1800, stop = start + 1800;
                string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
                string Text(long t) => DateTimeOffset.FromUnixTimeSeconds(t).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                listings.Add(new JsonObject
                {
                    ["id"] = $"{streamId}{n}", ["epg_id"] = streamId, ["title"] = B64(titles[n]),
                    ["description"] = B64($"{titles[n]} on {channel["name"]}"),
                    ["start"] = Text(start), ["end"] = Text(stop),
                    ["start_timestamp"] = start.ToString(CultureInfo.InvariantCulture), ["stop_timestamp"] = stop.ToString(CultureInfo.InvariantCulture),
                    ["now_playing"] = start <= now && now < stop ? 1 : 0, ["has_archive"] = archive && start <= now ? 1 : 0,
                });
            }
        }
        return new JsonObject { ["epg_listings"] = listings };
    }

    Task Live(HttpContext c, string user, string pass, string file)
    {
        // A live file other than a playlist ends after 188 × 64 = 12,032 generated bytes, whereas
        // a real channel stream keeps running.
        if (!file.EndsWith(".m3u8")) return Media(c, user, pass, 188 * 64);
        if (!LoggedIn(user, pass)) { c.Response.StatusCode = 401; return Task.CompletedTask; }
        var sequence = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 6;
        var playlist = new StringBuilder("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:6\n")
            .Append($"#EXT-X-MEDIA-SEQUENCE:{sequence}\n");
        for (var n = 0; n < 3; n++) playlist.Append($"#EXTINF:6.0,\n{Stem(file)}_{sequence + n}.ts\n");
        c.Response.ContentType = "application/vnd.apple.mpegurl";
        return c.Response.WriteAsync(playlist.ToString());
    }

    /// <summary>A file of the given size in generated bytes, from the offset a "bytes=N-" range asks for
    ///  (206), sent in small timed chunks as a real line would.</summary>
    async Task Media(HttpContext c, string user, string pass, long? size)
    {
        var range = c.Request.Headers.Range.ToString();
        Ranges.Enqueue(range);
        if (!LoggedIn(user, pass)) { c.Response.StatusCode = 401; return; }
        if (size is null) { c.Response.StatusCode = 404; return; }
        long length = size.Value, from = 0;
        // Only the open-ended bytes=N- form is honoured. A closed or multi-part range falls
        // through to a 200 with the whole file, whereas a server that supports ranges answers with
        // just the requested span.
        if (Regex.Match(range, @"^bytes=(\d+)-$") is { Success: true } m)
        {
            from = long.Parse(m.Groups[1].Value);
            if (from >= length) { c.Response.StatusCode = 416; c.Response.Headers.ContentRange = $"bytes */{length}"; return; }
            c.Response.StatusCode = 206;
            c.Response.Headers.ContentRange = $"bytes {from}-{length - 1}/{length}";
        }
        c.Response.ContentType = "application/octet-stream";
        c.Response.ContentLength = length - from;
        var chunk = new byte[32 * 1024];
        for (var at = from; at < length; at += chunk.Length)
        {
            var n = (int)Math.Min(chunk.Length, length - at);
            for (var i = 0; i < n; i++) chunk[i] = (byte)((at + i) % 251);
            await c.Response.Body.WriteAsync(chunk.AsMemory(0, n), c.RequestAborted);
            await Task.Delay(5, c.RequestAborted);
        }
    }
}
