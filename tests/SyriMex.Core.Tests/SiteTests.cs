using SyriMex.Stubs;
using Xunit;

namespace SyriMex.Core.Tests;

/// <summary>LicenceClient, cloud playlists, LibrarySync and DiagUploader against the site stand-in.</summary>
public class SiteTests
{
    sealed record Device(LicenceClient Client, AccountStore Accounts, string Folder);

    static Device NewDevice(Site site, TempDir dir, string name)
    {
        var folder = Directory.CreateDirectory(dir.File(name)).FullName;
        var protector = SecretProtector.Create(folder);
        var accounts = new AccountStore(protector, Path.Combine(folder, "accounts.bin"));
        var client = new LicenceClient(new HttpClient { BaseAddress = site.Address }, new LicenceStorage(protector, folder))
            { Host = new AccountListHost(accounts) };
        return new(client, accounts, folder);
    }

    static readonly Account Home = new() { Name = "Home", Server = "http://panel.test/", Username = "demo", Password = "pw" };

    /// <summary>Two validated devices of one household; the first saved Home to the site, the second pulled it.</summary>
    static async Task<(Device, Device)> Household(Site site, TempDir dir)
    {
        Device a = NewDevice(site, dir, "a"), b = NewDevice(site, dir, "b");
        a.Accounts.Save([Home]);
        await a.Client.Validate();
        await b.Client.Validate();
        await a.Client.SyncPlaylists();
        await b.Client.SyncPlaylists();
        return (a, b);
    }

    [Fact]
    public async Task The_site_refuses_the_licence_and_the_device_stays_locked()
    {
        await using var site = await Site.Start();
        using var dir = new TempDir();
        var device = NewDevice(site, dir, "pc").Client;
        Assert.True(device.Enforced && device.Locked);

        Assert.True(await device.Validate());
        Assert.Equal((LicencePlan.Unknown, true, "not_licensed", false), (device.Plan, device.Locked, device.Refusal, device.Offline));
        Assert.Equal(site.Address + "account", device.ManageUrl);
        Assert.StartsWith("SMX-", device.DeviceKey);
        Assert.False(await device.ResetKey());
        device.Recheck();
        Assert.True(device.Locked);

        var folder = dir.File("pc");
        var again = new LicenceClient(new HttpClient { BaseAddress = site.Address }, new LicenceStorage(SecretProtector.Create(folder), folder));
        Assert.Equal((device.DeviceId, true, "not_licensed", device.DeviceKey), (again.DeviceId, again.Locked, again.Refusal, again.DeviceKey));

        var offline = new LicenceClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1/") }, new LicenceStorage(SecretProtector.Create(folder), folder));
        Assert.False(await offline.Validate());
        Assert.True(offline.Offline && offline.Locked);
    }

    [Fact]
    public async Task Playlists_reach_other_devices_and_deletes_follow()
    {
        await using var site = await Site.Start();
        using var dir = new TempDir();
        // Nothing moves before the device is registered.
        var unregistered = NewDevice(site, dir, "new");
        unregistered.Accounts.Save([Home]);
        await unregistered.Client.SyncPlaylists();
        Assert.Null(Assert.Single(unregistered.Accounts.Load()).RemoteId);

        var (a, b) = await Household(site, dir);
        var linked = Assert.Single(a.Accounts.Load());
        Assert.Equal(Home.Id, linked.Id);
        Assert.NotNull(linked.RemoteId);
        var pulled = Assert.Single(b.Accounts.Load());
        Assert.Equal((linked.RemoteId, "pw", linked.LibraryId), (pulled.RemoteId, pulled.Password, pulled.LibraryId));

        a.Accounts.Save([]);
        a.Client.AccountRemoved(linked.RemoteId);
        await a.Client.Ping();
        await b.Client.Ping();
        Assert.False(b.Client.PingFailed);
        Assert.Empty(b.Accounts.Load());

        Assert.Equal(LicenceClient.RestoreResult.WrongKey, await b.Client.RestorePlaylists("SMX-OLD"));
        await b.Client.DiscardHeldPlaylists();
        Assert.False(b.Client.RestorePending);
    }

    [Fact]
    public async Task Library_changes_reach_another_device_holding_the_same_cloud_account()
    {
        await using var site = await Site.Start();
        using var dir = new TempDir();
        var (a, b) = await Household(site, dir);
        Account onA = a.Accounts.Load()[0], onB = b.Accounts.Load()[0];
        var libraryA = new LibraryStore(Path.Combine(a.Folder, "library.db"));
        var libraryB = new LibraryStore(Path.Combine(b.Folder, "library.db"));
        var film = new PlayTarget.Movie(201, "mkv");

        libraryA.SetFavourite(new Favourite(onA.LibraryId, CatalogSection.Movies, 201, "The Long Road", "http://img.test/201.jpg", "mkv"), true);
        libraryA.SaveProgress(onA.LibraryId, film, 60_000, 600_000, new PlayInfo(CatalogSection.Movies, "The Long Road"));
        var syncA = new LibrarySync(libraryA, () => a.Client.Auth()!, a.Client.Post);
        Assert.Equal(2, (await syncA.Sync(onA))!.Sent);
        Assert.Empty(libraryA.Outbox(onA.LibraryId));

        var received = await new LibrarySync(libraryB, () => b.Client.Auth()!, b.Client.Post).Sync(onB);
        Assert.Equal(2, received!.Received);
        Assert.True(libraryB.IsFavourite(onB.LibraryId, CatalogSection.Movies, 201));
        Assert.Equal(60_000, libraryB.GetProgress(onB.LibraryId, "movie/201")!.PositionMs);
        Assert.Equal(film, Assert.Single(libraryB.Recent(onB.LibraryId)).Target);

        Assert.Null(await syncA.Sync(new Account { Name = "Local", Server = "http://panel.test/", Username = "demo", Password = "pw" }));
    }

    [Fact]
    public async Task Diagnostics_reach_the_site_once_and_only_with_consent()
    {
        await using var site = await Site.Start();
        using var dir = new TempDir();
        var device = NewDevice(site, dir, "pc").Client;
        await device.Validate();
        var logs = dir.File("logs");
        SyriMexLog.Init(logs, "diagnostics test");
        SyriMexLog.I("player", "opened http://panel.test/movie/demo/pw/201.mkv");
        File.WriteAllText(Path.Combine(logs, "crash-20261214-090000.txt"), "SyriMex crashed at http://panel.test/live/demo/pw/1.ts");
        var settings = new SettingsStore(dir.File("settings.json"));
        var uploader = new DiagUploader(() => settings.Current.SendDiagnostics, device.Auth, device.Post,
            () => SyriMexLog.Directory, dir.File("diag.json"));

        var sent = await uploader.Upload();
        Assert.Equal((device.DeviceId, sent!.LogChars, 1), Assert.Single(site.Uploads));
        // What was sent is not sent again: at most the lines logged since (the uploader's own).
        var next = await uploader.Upload();
        Assert.True(next is null || next.Crashes == 0 && next.LogChars < sent.LogChars);

        SyriMexLog.Clear();
        var uploads = site.Uploads.Count;
        Assert.Null(await uploader.Upload());
        settings.Update(s => s.SendDiagnostics = false);
        SyriMexLog.I("player", "a new line");
        Assert.Null(await uploader.Upload());
        Assert.Equal(uploads, site.Uploads.Count);
    }
}
