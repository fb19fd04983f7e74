/*
 * Keeps the app settings in one indented JSON file and hands out copies of them. Reading falls
 * back to defaults when the file is missing or unreadable. Every change goes through Update, which
 * edits a copy under a lock, writes it to disk, swaps it in, and then raises Changed outside the
 * lock. The PIN and hidden-category helpers use that same path.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SyriMex.Core;

/// <summary>One JSON document: settings and parental choices.</summary>
public sealed class SettingsStore
{
    public SettingsStore(string path) { this.path = path; current = Read(path); }
    public static SettingsStore Default() => new(AppPaths.File("settings.json"));

    private readonly string path;
    private AppSettings current;
    private readonly object gate = new();
    private int pinFailures;

    public event Action? Changed;

    /// <summary>
    /// Each read returns a fresh copy, so editing it changes nothing that is stored; changes must
    /// go through Update.
    /// </summary>
    public AppSettings Current { get { lock (gate) return current.Copy(); } }

    private static AppSettings Read(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        { /* keep the defaults; don't refuse to start over a settings file */ }
        return new();
    }

    public void Update(Action<AppSettings> change)
    {
        lock (gate)
        {
            // The change runs on a copy, so if it or the file write throws, current stays as it
            // was.
            var next = current.Copy();
            change(next);
            // Bounds the timeout whatever the change set: 200 becomes 120 and 0 becomes 5.
            next.ConnectTimeoutSec = Math.Clamp(next.ConnectTimeoutSec, 5, 120);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(next, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, overwrite: true);
            current = next;
        }
        Changed?.Invoke();
    }

    // -------- PIN ----------

    public static string HashPin(string pin)
        => System.Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("syrimex-pin:" + pin))).ToLowerInvariant();

    public static bool IsValidPin(string pin) => pin is not null && pin.Length == 4 && pin.All(char.IsAsciiDigit);

    public void SetPin(string? pin)
    {
        if (pin is not null && !IsValidPin(pin)) throw new ArgumentException("PIN must be 4 digits");
        Update(s => s.PinHash = pin is null ? null : HashPin(pin));
    }

    /// <summary>Constant-time; after 3 wrong tries in a run, a doubling backoff (2→30 s).</summary>
    public async Task<bool> CheckPin(string pin)
    {
        // From the third failure on, the wait is 2 to the power of (failures minus 2) seconds,
        // capped at 30: 3 failures wait 2 s, 4 wait 4 s, 6 wait 16 s, and 7 or more wait 30 s.
        if (pinFailures >= 3)
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(5, pinFailures - 2))));
        var h = Current.PinHash;
        var ok = h is not null && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(HashPin(pin)), System.Text.Encoding.ASCII.GetBytes(h));
        // A success resets the count. The count lives only in this instance, so a new store starts
        // at zero.
        pinFailures = ok ? 0 : pinFailures + 1;
        return ok;
    }

    // -------- Hidden categories (keyed on server ids, not names) --------

    public static string CategoryKey(Guid account, CatalogSection section, string categoryId)
        => $"{account}|{section.Key()}|{categoryId}";

    public void SetCategoryHidden(string key, bool hidden) => Update(s =>
    {
        if (hidden) s.HiddenCategories.Add(key); else s.HiddenCategories.Remove(key);
    });

    // -------- adult detection (English terms only) --------

    private static readonly Regex Adult = new(
        @"(?i)(^|[^a-z0-9])(adult|adults|xxx|18\+|\+18|porn|erotic)([^a-z0-9]|$)", RegexOptions.Compiled);

    /// <summary>
    /// Matches the listed terms only as whole tokens, ignoring case: "XXX Movies" and "18+" match,
    /// but "Adultswim" does not.
    /// </summary>
    public static bool IsAdult(string categoryName) => Adult.IsMatch(categoryName);
}
