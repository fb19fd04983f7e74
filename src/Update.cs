/*
 * Checks for and fetches app updates. UpdateChecker.Check downloads a signed token,
 * UpdateManifest.Verify validates its claims and builds a manifest, and Check then compares the
 * manifest's codes with this build's code to pick a status. Download streams the installer that
 * the manifest names into a file, enforces the stated size and SHA-256, and deletes the file on
 * any failure. Verify returns null instead of throwing; Check turns fetch and rejection errors
 * into a logged null, while Download logs and rethrows.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyriMex.Core;

public sealed record UpdateManifest(
    string Latest, int LatestCode, string Minimum, int MinimumCode,
    Uri Url, string Sha256, long Size, IReadOnlyDictionary<string, string> Notes)
{
    public const string Audience = "syrimex-update";   // signed into every manifest
    public const string Platform = "windows";

    /// Verify and read. Null = rejected; the caller shows nothing, writes nothing.
    public static UpdateManifest? Verify(string jwt, string issuer, DateTimeOffset now)
    {
        // A null document from LicenceToken.SignedClaims rejects the manifest before any claim is
        // read.
        using var doc = LicenceToken.SignedClaims(jwt);
        if (doc is null) return null;
        var c = doc.RootElement;
        var aud = Json.Prop(c, "aud");
        // The aud claim may be a single string or an array; either passes if it holds Audience
        // exactly.
        var audOk = aud?.ValueKind == JsonValueKind.Array
            ? aud.Value.EnumerateArray().Any(a => a.ValueKind == JsonValueKind.String && a.GetString() == Audience)
            : aud?.ValueKind == JsonValueKind.String && aud.Value.GetString() == Audience;
        // The sub claim must equal "app:windows", but platform is optional: if it is absent the
        // check passes, and if present it must be "windows".
        if (!audOk || Str(c, "iss") != issuer || Str(c, "sub") != "app:windows"
            || Str(c, "platform") is { } p && p != Platform) return null;
        // The exp claim is required and is exclusive: with exp 1000, a now of 999 passes and a now
        // of 1000 is rejected.
        if (Num(c, "exp") is not { } exp || now.ToUnixTimeSeconds() >= exp) return null;
        // Every field here is required and must have the right JSON kind. The url must be absolute
        // https, sha256 must be exactly 64 hex characters, and size must be positive; any miss
        // falls through to the null below.
        if (Str(c, "latest") is { } latest && Num(c, "latestCode") is { } lc
            && Str(c, "minimum") is { } minimum && Num(c, "minimumCode") is { } mc
            && Str(c, "url") is { } u && Uri.TryCreate(u, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps
            && Str(c, "sha256") is { } sha && sha.Length == 64 && sha.All(Uri.IsHexDigit)
            && Num(c, "size") is { } size && size > 0)
        {
            // notes is an object of language → text; copy it all, callers pick
            var notes = new Dictionary<string, string>();
            if (Json.Prop(c, "notes") is { ValueKind: JsonValueKind.Object } n)
                foreach (var entry in n.EnumerateObject())
                    if (entry.Value.ValueKind == JsonValueKind.String) notes[entry.Name] = entry.Value.GetString()!;
            // The hash is lowercased so it compares equal to the lowercase hex that Download
            // computes.
            return new(latest, (int)lc, minimum, (int)mc, url, sha.ToLowerInvariant(), size, notes);
        }
        return null;
    }

    private static string? Str(JsonElement c, string k)
        => Json.Prop(c, k) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    private static long? Num(JsonElement c, string k)
        => Json.Prop(c, k) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var n) ? n : null;

    /// `notes[lang]` → English → empty.
    public string NotesIn(string lang) => Notes.TryGetValue(lang, out var s) ? s
        : Notes.TryGetValue("en", out var e) ? e : "";
}

public sealed class UpdateException(string message) : Exception(message);

/// <summary>Poll the signed manifest; on demand, download the one it names and check it.</summary>
public sealed class UpdateChecker(HttpClient http, int currentCode, string? issuer = null,
    Func<DateTimeOffset>? clock = null)
{
    /// <summary>
    /// Both defaults can be overridden, so tests can point at another issuer and a fixed clock.
    /// </summary>
    private readonly string issuer = issuer ?? "https://syrimex.example";
    private readonly Func<DateTimeOffset> clock = clock ?? (() => DateTimeOffset.UtcNow);
    public int CurrentCode => currentCode;

    /// <summary>Fetches the signed manifest and says where this build stands: Required below its
    /// minimum, Available below its latest, else UpToDate. Null when the fetch fails or the manifest
    /// is rejected.</summary>
    public async Task<(UpdateStatus Status, UpdateManifest Manifest)?> Check(Uri manifest, CancellationToken ct = default)
    {
        try
        {
            using var response = await http.GetAsync(manifest, ct);
            if (!response.IsSuccessStatusCode) throw new UpdateException($"HTTP {(int)response.StatusCode}");
            // Surrounding whitespace, such as a trailing newline in the response body, is trimmed
            // before the token is parsed.
            var m = UpdateManifest.Verify((await response.Content.ReadAsStringAsync(ct)).Trim(), issuer, clock())
                ?? throw new UpdateException("manifest rejected");
            // Minimum is tested first: with currentCode 5, MinimumCode 6 gives Required; with
            // MinimumCode 4 and LatestCode 7 it gives Available; with LatestCode 5 it gives
            // UpToDate.
            var status = currentCode < m.MinimumCode ? UpdateStatus.Required
                : currentCode < m.LatestCode ? UpdateStatus.Available : UpdateStatus.UpToDate;
            return (status, m);
        }
        catch (Exception e) when (e is UpdateException or HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException covers both timeouts and cancellation. Its own exceptions log
            // their message and others log only their type name, and each case gives the caller
            // the same null.
            SyriMexLog.W("update", "check failed: " + (e is UpdateException x ? x.Message : e.GetType().Name));
            return null;
        }
    }

    /// To <dir>/SyriMex-Setup-<latest>.exe. The caller launches it and exits; we don't.
    public async Task<string> Download(UpdateManifest m, string dir, IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(dir);
        // SafeVersion keeps only ASCII letters, digits and dots, up to 20 characters, so a Latest
        // of "1.2/../x" yields SyriMex-Setup-1.2..x.exe.
        var path = Path.Combine(dir, "SyriMex-Setup-" + SafeVersion(m.Latest) + ".exe");
        try
        {
            // Returning after the headers lets the body stream in 64 KiB chunks instead of being
            // buffered whole.
            using var response = await http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode) throw new UpdateException($"HTTP {(int)response.StatusCode}");
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long done = 0;
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);
            var buffer = new byte[65536];
            int n;
            while ((n = await input.ReadAsync(buffer, ct)) > 0)
            {
                done += n;
                // Checking the running total before writing stops an oversized body from going
                // past the declared size.
                if (done > m.Size) throw new UpdateException("larger than the manifest says");
                sha.AppendData(buffer, 0, n);
                await output.WriteAsync(buffer.AsMemory(0, n), ct);
                // Progress is a whole percentage of the declared size: 50 bytes done of 200
                // reports 25.
                progress?.Report((int)(done * 100 / m.Size));
            }
            // A short body is rejected too, so the size must match exactly, not merely stay under
            // the limit.
            if (done != m.Size) throw new UpdateException($"size {done} ≠ {m.Size}");
            var hex = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
            // The computed hash is compared with the manifest's in fixed time.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(hex), Encoding.ASCII.GetBytes(m.Sha256)))
                throw new UpdateException("SHA-256 doesn't match the manifest");
            SyriMexLog.I("update", $"installer {m.Latest} downloaded and verified");
            return path;
        }
        catch (Exception e)
        {
            // The partial or unverified installer is removed on any failure, including
            // cancellation, before the exception is rethrown to the caller.
            try { File.Delete(path); } catch (IOException) { }
            SyriMexLog.W("update", "download failed: " + (e is UpdateException x ? x.Message : e.GetType().Name));
            throw;
        }
    }

    // The tag is server-controlled, and it ends up in a file name.
    private static string SafeVersion(string v)
        => new(v.Where(ch => char.IsAsciiLetterOrDigit(ch) || ch == '.').Take(20).ToArray());
}
