using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyriMex.Core;

/// <summary>
/// A verified licence token and what it entitles the device to.
/// </summary>
public sealed record LicenceToken(
    string DeviceId,
    string Plan,
    DateTimeOffset? EntitledUntil,
    DateTimeOffset ExpiresAt,
    string? LicenceId,
    string Raw)
{
    /// <summary>
    /// The audience every SyriMex token carries. A token without it is refused,
    /// however valid its signature is.
    /// </summary>
    public const string Audience = "syrimex";

    /// <summary>
    /// The public half of the key the tokens are signed with.
    /// </summary>
    public const string PublicKeyK1 =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFm32d9hSzlv98kmncVZXv2bN5A3V\r\n" +
        "AG1PvEQTYk70sxgxozn2ZuquXjMcKFARhMAPO3hqowtpydoUITsYOTlU6A==\r\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>When the token was issued, if it says so.</summary>
    public DateTimeOffset? IssuedAt { get; init; }

    /// <summary>A token with no plan, or one that has lapsed, grants nothing.</summary>
    public bool IsUsable(DateTimeOffset now) =>
        Plan != "none" && now < ExpiresAt &&
        (EntitledUntil is not { } until || now < until);

    /// <summary>
    /// The verification keys, one per published KeyId.
    ///
    /// Settable so that a test can swap in a key it generated itself, instead of
    /// carrying a private key in the source.
    /// </summary>
    internal static Dictionary<string, ECDsa> Keys { get; set; } = BuiltInKeys();

    private static Dictionary<string, ECDsa> BuiltInKeys()
    {
        var k1 = ECDsa.Create();
        k1.ImportFromPem(PublicKeyK1);
        return new Dictionary<string, ECDsa> { ["k1"] = k1 };
    }

    /// <summary>
    /// Verifies an ES256 token and returns what it entitles, or null.
    ///
    /// Signature, issuer, audience and subject are all checked here rather than by a
    /// library.
    /// </summary>
    public static LicenceToken? Verify(string jwt, string deviceId, string issuer)
    {
        using var doc = SignedClaims(jwt);
        if (doc is null) return null;

        var root = doc.RootElement;

        // aud arrives as a string in today's tokens and may arrive as an array.
        var aud = Json.Prop(root, "aud");
        var audOk = aud is { ValueKind: JsonValueKind.String } s
            ? s.GetString() == Audience
            : aud is { ValueKind: JsonValueKind.Array } arr &&
              arr.EnumerateArray().Any(a => a.ValueKind == JsonValueKind.String && a.GetString() == Audience);

        // sub may carry the raw id or its hashed form.
        var sub = Str(root, "sub");
        // If the issuer, the audience or the subject fails, the token is refused as a whole.
        if (Str(root, "iss") != issuer || !audOk ||
            (sub != deviceId && sub != Subject(deviceId)))
            return null;

        // A token with no numeric exp is refused, because ExpiresAt cannot be left unset.
        if (Json.Prop(root, "exp") is not { ValueKind: JsonValueKind.Number } exp)
            return null;
        var ent = Json.Prop(root, "ent") is { ValueKind: JsonValueKind.Number } e
            ? FromSeconds(e.GetDouble())
            : (DateTimeOffset?)null;
        var lic = Str(root, "lic");

        // A missing plan becomes "none", which IsUsable treats as granting nothing. An empty lic
        // is stored as null.
        var token = new LicenceToken(deviceId, Str(root, "plan") ?? "none", ent,
                                     FromSeconds(exp.GetDouble()),
                                     string.IsNullOrEmpty(lic) ? null : lic, jwt);
        return Json.Prop(root, "iat") is { ValueKind: JsonValueKind.Number } iat
            ? token with { IssuedAt = FromSeconds(iat.GetDouble()) }
            : token;
    }

    /// <summary>
    /// Claims may hold fractional seconds. For example, 1.5 becomes 1500 ms, and anything below a
    /// millisecond is truncated.
    /// </summary>
    private static DateTimeOffset FromSeconds(double s) =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)(s * 1000));

    /// <summary>
    /// Parses the claims of a token whose signature checks out, or returns null.
    /// The caller must dispose the returned document.
    /// </summary>
    public static JsonDocument? SignedClaims(string jwt)
    {
        // The token must have exactly three parts: header, payload and signature.
        var parts = jwt.Split('.');
        if (parts.Length != 3) return null;

        try
        {
            // Only the payload document outlives this method, so the header is disposed here.
            using var header = JsonDocument.Parse(Base64Url(parts[0]));
            if (Str(header.RootElement, "alg") != "ES256")
                return null;

            // A token without a kid resolves against the built-in key, so it is not
            // refused for lacking one.
            var keyId = Str(header.RootElement, "kid") ?? "k1";
            if (!Keys.TryGetValue(keyId, out var key)) return null;

            var signature = Base64Url(parts[2]);
            // ES256 signatures are the raw 32-byte r and 32-byte s joined together, 64 bytes in
            // all, which is the default format ECDsa.VerifyData expects.
            if (signature.Length != 64) return null;

            // The signature covers the header and payload text exactly as received, so they are
            // verified before being decoded or parsed.
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!key.VerifyData(signed, signature, HashAlgorithmName.SHA256))
                return null;

            var doc = JsonDocument.Parse(Base64Url(parts[1]));
            // Here the payload must be an object for Json.Prop lookups. Otherwise the document is
            // disposed here, because the caller never receives it.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                doc.Dispose();
                return null;
            }
            return doc;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            // Malformed base64, bad JSON or an unusable key ends as null rather than an exception.
            return null;
        }
    }

    /// <summary>
    /// The "h:" + sha256("syrimex-sub|" + deviceId) form of the subject.
    /// </summary>
    public static string Subject(string deviceId) => "h:" + Hex.Sha256("syrimex-sub|" + deviceId);

    private static string? Str(JsonElement o, string name) =>
        Json.Prop(o, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    /// <summary>
    /// Replaces "-" and "_" and restores padding before decoding.
    /// </summary>
    internal static byte[] Base64Url(string s)
    {
        // For example, a 6-character segment gets two "=" to reach 8, and a length that is already
        // a multiple of 4 gets none.
        var t = s.Replace('-', '+').Replace('_', '/');
        while (t.Length % 4 != 0) t += '=';
        return Convert.FromBase64String(t);
    }
}

/// <summary>
/// Detects a machine clock that has been set back against the latest time seen.
/// </summary>
public static class ClockGuard
{
    /// <summary>
    /// Slack allowed between the machine clock and the latest known time.
    /// </summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromHours(24);

    public static DateTimeOffset Latest(
        DateTimeOffset? stored, DateTimeOffset now, DateTimeOffset? server)
    {
        // Starting from now means the result is never earlier than the machine clock.
        var latest = now;
        if (stored is { } s && s > latest) latest = s;
        if (server is { } d && d > latest) latest = d;
        return latest;
    }

    /// <summary>
    /// With the 24-hour tolerance, a latest time 30 hours ahead counts as rolled back, while
    /// exactly 24 hours does not.
    /// </summary>
    public static bool RolledBack(DateTimeOffset now, DateTimeOffset latest) =>
        latest - now > Tolerance;
}
