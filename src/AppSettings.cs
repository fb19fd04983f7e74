using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriMex.Core;

public sealed class AppSettings
{
    public string UiLanguage { get; set; } = "";
    public string AudioLanguage { get; set; } = "";     // "" = track's default flag
    public string SubtitleLanguage { get; set; } = "off"; // off | '' (follow audio) | fr/en/…
    public SubtitleSize SubtitleSize { get; set; } = SubtitleSize.Medium;
    public string? PinHash { get; set; }
    public bool HideAdult { get; set; } = false;
    public LiveFormat LiveFormat { get; set; } = LiveFormat.Auto;
    public BufferMode BufferMode { get; set; } = BufferMode.Normal;
    public bool AutoResume { get; set; } = true;
    public bool AutoplayNext { get; set; } = true;
    public bool LivePreview { get; set; } = true;
    public bool LockAdult { get; set; } = true;
    public PosterSize PosterSize { get; set; } = PosterSize.Medium;
    public bool ShowClock { get; set; } = true;
    public bool ShowChannelNumbers { get; set; } = true;
    public int ConnectTimeoutSec { get; set; } = 20;
    public bool SearchIncludeHidden { get; set; } = false;
    public Guid? ActiveAccount { get; set; }             // remembered across launches
    /// <summary>
    /// Keys come from SettingsStore.CategoryKey: account guid, section key and server category id,
    /// joined by '|'.
    /// </summary>
    public HashSet<string> HiddenCategories { get; set; } = []; // "<acct>|<kind>|<id>"
    public HashSet<string> GroupPromptDone { get; set; } = [];   // "<acct>|<kind>" — asked once
    public int? UpdateSnoozeCode { get; set; }
    public DateTimeOffset? UpdateSnoozeUntil { get; set; }
    public bool SendDiagnostics { get; set; } = true;
    /// <summary>
    /// Not stored. It is derived from PinHash, so the two can't disagree.
    /// </summary>
    [JsonIgnore] public bool HasPin => PinHash is not null;

    /// <summary>
    /// Deep copy by a JSON round trip. HasPin is skipped and recomputed, and the hash sets are new
    /// instances, so edits to the copy never reach the original.
    /// </summary>
    public AppSettings Copy() => JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(this))!;
}

/// <summary>The per-user data folder, LocalApplicationData/SyriMex, created on first use.</summary>
public static class AppPaths
{
    public static string Root
    {
        get
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyriMex");
            Directory.CreateDirectory(root);
            return root;
        }
    }

    public static string File(string name) => Path.Combine(Root, name);
}

/// <summary>Build-wide settings: the version the app reports, the site it talks to, and whether the
/// licence is enforced (always).</summary>
public static class AppConfig
{
    public const string Version = "0.2";

    /// <summary>SYRIMEX_SITE when set, else the maker's site.</summary>
    public static Uri SiteUrl { get; } = new(Environment.GetEnvironmentVariable("SYRIMEX_SITE") is { Length: > 0 } site ? site : "https://syrimex.example/");

    public static bool LicenceEnforced => true;
}
