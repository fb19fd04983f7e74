using System.Text.Json.Nodes;
using Xunit;

namespace SyriMex.Core.Tests;

public class PlaylistTests
{
    static Account? Wire(string json) => PlaylistWire.FromWire(JsonNode.Parse(json)!.AsObject());

    [Fact]
    public void Site_playlists_become_accounts()
    {
        var x = Wire("""{"id":"r1","kind":"xtream","name":"","server":"panel.test","username":" bob ","password":"pw"}""")!;
        Assert.Equal(("Playlist", AccountKind.Xtream, "http://panel.test/", "bob", "pw", "r1"), (x.Name, x.Kind, x.Server, x.Username, x.Password, x.RemoteId));
        var adopted = Wire("""{"id":"r2","kind":"m3u","name":"TV","url":"http://h.test/get.php?username=u&password=p"}""")!;
        Assert.Equal((AccountKind.Xtream, "http://h.test/", "u"), (adopted.Kind, adopted.Server, adopted.Username));
        var m3u = Wire("""{"id":"r3","kind":"m3u","url":" http://list.test/tv.m3u "}""")!;
        Assert.Equal((AccountKind.M3U, "http://list.test/tv.m3u"), (m3u.Kind, m3u.Server));
        Assert.Null(Wire("""{"kind":"xtream"}"""));
        Assert.Null(Wire("""{"id":"r4","kind":"stalker"}"""));

        var wire = PlaylistWire.ToWire(new Account { Name = new string('n', 70), Server = "http://panel.test/", Username = "bob", Password = "pw" });
        Assert.Equal(60, wire["name"]!.GetValue<string>().Length);
        Assert.Equal("xtream", wire["kind"]!.GetValue<string>());
    }

    [Fact]
    public void Merge_adopts_by_remote_id_then_login_and_drops_what_the_site_deleted()
    {
        var same = new Account { Name = "Home", Server = "http://panel.test/", Username = "bob", Password = "old" };
        var gone = new Account { Name = "Gone", Server = "http://x.test/", Username = "x", RemoteId = "deleted" };
        var local = new Account { Name = "Local", Server = "http://y.test/", Username = "y" };
        var linked = Wire("""{"id":"r1","kind":"xtream","name":"Home","server":"http://panel.test/","username":"bob","password":"new"}""")!;
        var fresh = Wire("""{"id":"r5","kind":"m3u","url":"http://list.test/a.m3u"}""")!;

        var merged = PlaylistWire.Merge([same, gone, local], [linked, fresh]);
        Assert.Equal([same.Id, local.Id, fresh.Id], merged.Select(a => a.Id));
        Assert.Equal(("new", "r1"), (merged[0].Password, merged[0].RemoteId));
        Assert.Equal(same.Id, merged[0].LibraryId);
    }

    [Fact]
    public void Account_list_host_links_and_merges_through_the_store()
    {
        using var dir = new TempDir();
        var store = new AccountStore(SecretProtector.Create(dir.Path), dir.File("accounts.bin"));
        var home = new Account { Name = "Home", Server = "http://panel.test/", Username = "bob", Password = "pw" };
        var spare = new Account { Name = "Spare", Server = "http://y.test/", Username = "y" };
        store.Save([home, spare]);
        var host = new AccountListHost(store);
        var merges = 0;
        host.Merged += () => merges++;

        host.SetRemoteId(spare.Id, "rs");
        Assert.Equal("rs", host.Accounts!.Single(a => a.Id == spare.Id).RemoteId);

        var remote = new List<Account> { Wire("""{"id":"9b7f0c3e-0000-4000-8000-000000000001","kind":"xtream","name":"Home","server":"http://panel.test/","username":"bob","password":"pw"}""")! };
        host.MergeRemote(remote);
        var kept = Assert.Single(store.Load());
        Assert.Equal((home.Id, Guid.Parse("9b7f0c3e-0000-4000-8000-000000000001")), (kept.Id, kept.LibraryId));
        host.MergeRemote(remote);
        Assert.Equal(1, merges);
    }
}
