// Stand-in for the maker's licence and cloud site that SyriMex.Core's LicenceClient, LibrarySync and
// DiagUploader talk to. It registers devices and always refuses the licence (it never grants a plan
// and makes no token); the cloud work (playlists, library sync, diagnostics) it does for real, in
// memory, for one household that every device shares. Not the site's software.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SyriMex.Stubs;

public sealed class Site : IAsyncDisposable
{
    readonly WebApplication app;
    readonly object gate = new();
    readonly Dictionary<string, (string Secret, string Key)> devices = [];
    readonly List<JsonObject> playlists = [];
    readonly Dictionary<string, Dictionary<string, JsonObject>> libraries = [];
    int rev;
    long seq;

    public Uri Address => new(app.Urls.First().TrimEnd('/') + "/");

    /// <summary>Every diagnostics upload received: device, log characters, crash reports.</summary>
    public List<(string Device, int Chars, int Crashes)> Uploads { get; } = [];

    public static async Task Main(string[] args)
    {
        var port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).FirstOrDefault();
        await using var site = await Start(port);
        Console.WriteLine($"Site stand-in on {site.Address} (licences are always refused)");
        await site.app.WaitForShutdownAsync();
    }

    /// <summary>Starts on 127.0.0.1; port 0 takes a free one.</summary>
    public static async Task<Site> Start(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var site = new Site(builder.Build());
        await site.app.StartAsync();
        return site;
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();

    static string? Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    static long Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<long>(out var l) ? l : 0;
    static IResult Reply(JsonObject body, int status = 200) => Results.Text(body.ToJsonString(), "application/json", statusCode: status);

    Site(WebApplication app)
    {
        this.app = app;
        app.MapPost("/api/v1/validate", async (HttpRequest request) =>
        {
            if (await JsonNode.ParseAsync(request.Body) is not JsonObject body || Str(body, "deviceId") is not { } id)
                return Results.BadRequest();
            lock (gate)
            {
                if (!devices.TryGetValue(id, out var device))
                    devices[id] = device = (Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                        "SMX-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)));
                else if (Str(body, "deviceSecret") is { } secret && secret != device.Secret)
                    return Reply(new JsonObject { ["status"] = "device_refused" }, 401);
                return Reply(new JsonObject
                {
                    ["status"] = "not_licensed", ["deviceSecret"] = device.Secret, ["deviceKey"] = device.Key,
                    ["manageUrl"] = $"{Address}account", ["playlistsRev"] = rev, ["restorePending"] = false,
                });
            }
        });
        Map("/api/v1/device-key/reset", (_, _) => Reply(new JsonObject { ["status"] = "not_entitled" }, 403));
        Map("/api/v1/ping", (_, _) => Reply(new JsonObject { ["playlistsRev"] = rev, ["restorePending"] = false }));
        Map("/api/v1/playlists", (_, _) => Reply(new JsonObject
        {
            ["playlists"] = new JsonArray(playlists.Select(p => p.DeepClone()).ToArray()), ["rev"] = rev,
        }));
        Map("/api/v1/playlists/save", (body, _) =>
        {
            if (body["playlist"] is not JsonObject playlist) return Results.BadRequest();
            var saved = (JsonObject)playlist.DeepClone();
            saved["id"] = Guid.NewGuid().ToString();
            playlists.Add(saved);
            rev++;
            return Reply(new JsonObject { ["id"] = saved["id"]!.DeepClone() });
        });
        Map("/api/v1/playlists/delete", (body, _) =>
        {
            if (playlists.RemoveAll(p => Str(p, "id") == Str(body, "id")) > 0) rev++;
            return Reply([]);
        });
        // Playlists are held only when a device key is reset, which never happens here.
        Map("/api/v1/playlists/restore", (_, _) => Reply(new JsonObject { ["status"] = "wrong_key" }, 401));
        Map("/api/v1/playlists/discard", (_, _) => Reply([]));
        Map("/api/v1/library/sync", (body, _) => Reply(Sync(body)));
        Map("/api/v1/diag/upload", (body, device) =>
        {
            var (chars, crashes) = (Str(body, "log")?.Length ?? 0, (body["crashes"] as JsonArray)?.Count ?? 0);
            Uploads.Add((device, chars, crashes));
            Console.WriteLine($"diag upload from {device}: {chars} characters, {crashes} crash report(s)");
            return Reply([]);
        });
    }

    /// <summary>A POST for a registered device: its deviceId and deviceSecret must match, or 401.</summary>
    void Map(string path, Func<JsonObject, string, IResult> handle) => app.MapPost(path, async (HttpRequest request) =>
    {
        if (await JsonNode.ParseAsync(request.Body) is not JsonObject body) return Results.BadRequest();
        lock (gate)
        {
            return Str(body, "deviceId") is { } id && devices.TryGetValue(id, out var device) && Str(body, "deviceSecret") == device.Secret
                ? handle(body, id)
                : Reply(new JsonObject { ["status"] = "unauthorized" }, 401);
        }
    });

    /// <summary>Keeps the newest change per (kind, itemKey), each stored one taking the next sequence
    ///  number, and answers the stored changes past <c>since</c>, oldest first, 500 at a time.</summary>
    JsonObject Sync(JsonObject body)
    {
        var key = Str(body, "libraryKey") ?? "";
        if (!libraries.TryGetValue(key, out var library)) libraries[key] = library = [];
        foreach (var change in (body["changes"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var id = $"{Str(change, "kind")}\n{Str(change, "itemKey")}";
            if (library.TryGetValue(id, out var stored) && Num(stored["updatedAt"]) >= Num(change["updatedAt"])) continue;
            var copy = (JsonObject)change.DeepClone();
            copy["seq"] = ++seq;
            library[id] = copy;
        }
        var since = Num(body["since"]);
        var newer = library.Values.Where(c => Num(c["seq"]) > since).OrderBy(c => Num(c["seq"])).ToList();
        var page = newer.Take(500).ToList();
        return new JsonObject
        {
            ["changes"] = new JsonArray(page.Select(c => c.DeepClone()).ToArray()),
            ["seq"] = page.Count > 0 ? Num(page[^1]["seq"]) : since,
            ["more"] = newer.Count > page.Count,
        };
    }
}
