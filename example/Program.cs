// SyriMex.Core's one short example: the host's part, wiring the library's classes the way the
// desktop app does. Nothing past the licence check runs while the licence is refused.
// SYRIMEX_SITE=http://127.0.0.1:<site port>/ dotnet run --project example -- <panel address> <username> <password>
using SyriMex.Core;

// Exactly three arguments are needed. Any other count prints the usage and exits with 2, which
// keeps it apart from the 1 of a refused licence.
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <panel address> <username> <password>");
    return 2;
}

SyriMexLog.Init(AppPaths.File("logs"), $"example {AppConfig.Version}");
var settings = SettingsStore.Default();
var accounts = AccountStore.Default();
var login = new Account { Name = "Example", Server = XtreamClient.Normalize(args[0]), Username = args[1], Password = args[2] };
var stored = accounts.Load();
// The login is added only when no stored account already matches it, so running the example again
// reuses one account instead of adding copies.
if (!stored.Any(a => a.SameLogin(login))) accounts.Save([.. stored, login]);
// The Id is read back from the store because, when the login was already saved, the stored record
// carries the Id, not the new object.
var accountId = accounts.Load().First(a => a.SameLogin(login)).Id;

var licence = new LicenceClient(LicenceClient.DefaultHttp(), LicenceStorage.Default()) { Host = new AccountListHost(accounts) };
await licence.Validate();
Console.WriteLine($"device   {licence.DeviceId}");
Console.WriteLine($"plan     {licence.Plan}, locked: {licence.Locked}");
Console.WriteLine($"refusal  {licence.Refusal ?? "none"}{(licence.Offline ? " (site not reached)" : "")}");
Console.WriteLine($"manage   {licence.ManageUrl ?? "-"}");
// The run stops only on an enforced lock. When Locked is set but Enforced is not, the catalogue
// still loads.
if (licence.Enforced && licence.Locked)
{
    Console.WriteLine("The catalogue waits for a licence.");
    return 1;
}

var account = accounts.Load().First(a => a.Id == accountId);
var panel = new XtreamClient(account);
await panel.Authenticate();
using var catalog = CatalogDb.Default();
foreach (var section in Enum.GetValues<CatalogSection>())
{
    // Live and movie items get an address built by the panel client. Any other section, series
    // included, passes null to Replace through the suppressed nullable.
    string? Url(CatalogItem i) => section switch
    {
        CatalogSection.Live => panel.LiveUrl(i.Id),
        CatalogSection.Movies => panel.MovieUrl(i.Id, i.Ext ?? ""),
        _ => null,
    };
    var count = await catalog.Replace(account.Id, section, await panel.Categories(section), panel.Items(section).Select(i => (i, Url(i)!)));
    Console.WriteLine($"{section}: {count} titles");
}

var library = LibraryStore.Default();
var blocked = ContentFilter.Blocked(settings.Current, account.Id, CatalogSection.Movies,
    catalog.Categories(account.Id, CatalogSection.Movies), parentalUnlocked: false);
var featured = new HomeFeed(catalog, library).Featured(
    new HomeFeed.Context(account.Id, account.LibraryId, blocked, settings.Current.UiLanguage.ToUpperInvariant()));
Console.WriteLine("featured " + string.Join(", ", featured.Select(i => i.DisplayName)));

await licence.SyncPlaylists();
// The account is read from the store again after SyncPlaylists, so LibrarySync is handed the
// record as stored after that call rather than the earlier copy.
account = accounts.Load().First(a => a.Id == accountId);
await new LibrarySync(library, () => licence.Auth()!, licence.Post).Sync(account);
// A download record without a Target resolves to null, and Fetch turns that into a failure marked
// no address.
new DownloadManager(XtreamClient.Http, DownloadManager.DefaultFolder(), AppPaths.File("downloads.json"),
    r => r.Target is { } target ? panel.Url(target) : null).ResumeUnfinished();
await new DiagUploader(() => settings.Current.SendDiagnostics, licence.Auth, licence.Post,
    () => SyriMexLog.Directory, AppPaths.File("diag.json")).Upload();
return 0;
