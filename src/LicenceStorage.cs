/*
 * Stores licence state as plain JSON and licence secrets as protector-wrapped JSON in one
 * directory, and defines the exception that carries a non-success HTTP status with its decoded
 * body. Loading falls back to a fresh empty object when a file is missing or cannot be parsed, or,
 * for secrets, cannot be unprotected, so callers never receive null. Saving writes a temporary
 * file and then moves it over the target.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using SyriMex.Core;

namespace SyriMex.Core;

/// <summary>HTTP failure with the decoded response body.</summary>
public sealed class LicenceHttpException : Exception
{
    /// <summary>
    /// The HTTP status code. LicenceClient.Post passes an empty object as Body when the response is
    /// not a JSON object.
    /// </summary>
    public int Code { get; }
    public JsonObject? Body { get; }

    public LicenceHttpException(int code, JsonObject? body) : base($"HTTP {code}")
    {
        Code = code;
        Body = body;
    }
}

/// <summary>Atomically stored, non-secret licence state.</summary>
public sealed class LicenceState
{
    public string? Mac { get; set; }
    public string? ManageUrl { get; set; }
    public DateTimeOffset? LastCheck { get; set; }
    /// <summary>
    /// Holds remote playlist ids still to be deleted on the server, and starts out empty.
    /// </summary>
    public List<string> PendingDeletes { get; set; } = new();
    public string? Refusal { get; set; }
    public string? Token { get; set; }
    /// <summary>
    /// Stays null until a playlist sync stores the server's revision.
    /// </summary>
    public int? PlaylistsRev { get; set; }
}

/// <summary>Secrets file through the secret protector: small enough for atomic rewrites.</summary>
public sealed class LicenceSecrets
{
    public string? DeviceSecret { get; set; }
    public string? DeviceKey { get; set; }
    public string? InstallId { get; set; }
    /// <summary>
    /// The latest time seen so far, which LicenceClient uses as its clock-rollback watermark.
    /// </summary>
    public DateTimeOffset? LatestSeen { get; set; }
}

/// <summary>Atomic + protected licence files.</summary>
public sealed class LicenceStorage
{
    private readonly ISecretProtector protector;
    private readonly string dir;

    public LicenceStorage(ISecretProtector protector, string dir)
    {
        this.protector = protector;
        this.dir = dir;
    }

    public static LicenceStorage Default() => new(SecretProtector.Create(AppPaths.Root), AppPaths.Root);

    private string StatePath => Path.Combine(dir, "licence.json");

    private string SecretsPath => Path.Combine(dir, "licence.bin");

    public LicenceState LoadState()
    {
        try
        {
            if (!File.Exists(StatePath)) return new LicenceState();
            // Only JSON errors are caught; other I/O failures propagate to the caller.
            return JsonSerializer.Deserialize<LicenceState>(File.ReadAllText(StatePath)) ??
                   new LicenceState();
        }
        catch (JsonException)
        {
            return new LicenceState();
        }
    }

    public void SaveState(LicenceState s) => Write(StatePath, JsonSerializer.SerializeToUtf8Bytes(s));

    public LicenceSecrets LoadSecrets()
    {
        try
        {
            if (!File.Exists(SecretsPath)) return new LicenceSecrets();
            // A file that cannot be unprotected resets the secrets to empty instead of throwing.
            return JsonSerializer.Deserialize<LicenceSecrets>(
                       protector.Unprotect(File.ReadAllBytes(SecretsPath))) ?? new LicenceSecrets();
        }
        catch (Exception ex) when (ex is JsonException or System.Security.Cryptography.CryptographicException)
        {
            return new LicenceSecrets();
        }
    }

    public void SaveSecrets(LicenceSecrets s) =>
        Write(SecretsPath, protector.Protect(JsonSerializer.SerializeToUtf8Bytes(s)));

    /// <summary>
    /// Writing to a .tmp file first means the target is replaced by one move rather than rewritten
    /// in place. A leftover .tmp file is overwritten by the next save.
    /// </summary>
    private static void Write(string path, byte[] bytes)
    {
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
    }
}
