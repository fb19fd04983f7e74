/*
 * Tests for the account and settings stores and for the filtering, grouping and name-parsing
 * helpers. Each test that writes files uses its own disposable TempDir, so no state is shared
 * between tests and they can run in any order. Each assertion pins down one rule the app depends
 * on, such as clamped limits, copy-on-read settings, the PIN delay and tag-based folder grouping.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace SyriMex.Core.Tests;

public class StoresTests
{
    [Fact]
    public void Accounts_are_stored_encrypted_and_a_damaged_file_reads_as_none()
    {
        using var dir = new TempDir();
        var file = dir.File("accounts.bin");
        var store = new AccountStore(SecretProtector.Create(dir.Path), file);
        // A store whose file does not exist yet loads as an empty list.
        Assert.Empty(store.Load());

        var account = new Account { Name = "Home", Server = "http://panel.test/", Username = "alice", Password = "s3cret-pass" };
        store.Save([account]);
        // The password must not appear as UTF-8 text anywhere in the saved file.
        Assert.DoesNotContain("s3cret-pass", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        // A second store with a protector built from the same directory reads back one account
        // equal to the saved one.
        Assert.Equal(account, Assert.Single(new AccountStore(SecretProtector.Create(dir.Path), file).Load()));

        var bytes = File.ReadAllBytes(file);
        // Flipping every bit of the last byte damages the file, and Load must then return an empty
        // list instead of throwing.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(file, bytes);
        Assert.Empty(store.Load());
    }

    [Fact]
    public void Settings_update_persists_clamps_and_hands_out_copies()
    {
        using var dir = new TempDir();
        var path = dir.File("settings.json");
        var store = new SettingsStore(path);
        var changes = 0;
        store.Changed += () => changes++;

        // 300 is clamped down to 120 before it is stored.
        store.Update(s => { s.ConnectTimeoutSec = 300; s.HiddenCategories.Add("a|movies|1"); });
        Assert.Equal(120, store.Current.ConnectTimeoutSec);
        store.Update(s => s.ConnectTimeoutSec = 3);
        // 3 is clamped up to 5, and the value is read back from disk by a new store. Each Update
        // raises Changed once, so the count is 2.
        Assert.Equal(5, new SettingsStore(path).Current.ConnectTimeoutSec);
        Assert.Equal(2, changes);

        // Current hands out a copy, so adding to its list must leave the store's own list
        // unchanged.
        var copy = store.Current;
        copy.HiddenCategories.Add("b|movies|2");
        Assert.Equal(["a|movies|1"], store.Current.HiddenCategories);

        File.WriteAllText(path, "{ not json");
        // A file that is not valid JSON falls back to the default timeout of 20.
        Assert.Equal(20, new SettingsStore(path).Current.ConnectTimeoutSec);
    }

    [Fact]
    public async Task Pin_is_checked_and_backs_off_after_three_wrong_tries()
    {
        using var dir = new TempDir();
        var store = new SettingsStore(dir.File("settings.json"));
        // With no PIN set, every check fails. SetPin rejects a PIN that contains a non-digit.
        Assert.False(await store.CheckPin("1234"));
        Assert.Throws<ArgumentException>(() => store.SetPin("12a4"));

        store.SetPin("1234");
        Assert.True(store.Current.HasPin);
        Assert.False(await store.CheckPin("0000"));

        // After a single wrong try, the right PIN is still accepted in under a second.
        var clock = Stopwatch.StartNew();
        Assert.True(await store.CheckPin("1234"));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(1));

        // After three wrong tries in a row, even the right PIN is only confirmed after a delay of
        // at least about 1.9 s.
        for (var i = 0; i < 3; i++) Assert.False(await store.CheckPin("9999"));
        clock.Restart();
        Assert.True(await store.CheckPin("1234"));
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(1.9));

        store.SetPin(null);
        Assert.False(store.Current.HasPin);
    }

    [Fact]
    public void Content_filter_hides_adult_folders_behind_the_lock_and_hidden_ones_unless_asked()
    {
        var account = Guid.NewGuid();
        var categories = new[] { new Category("1", "Action"), new Category("2", "Drama"), new Category("3", "XXX Adults") };
        var s = new AppSettings { PinHash = SettingsStore.HashPin("1234") };
        s.HiddenCategories.Add(SettingsStore.CategoryKey(account, CatalogSection.Movies, "2"));

        // While locked, both the hidden folder 2 and the adult-named folder 3 are blocked. The
        // result is sorted before it is compared.
        Assert.Equal(["2", "3"], ContentFilter.Blocked(s, account, CatalogSection.Movies, categories, parentalUnlocked: false).Order());
        // Unlocking frees the adult folder, but the hidden one stays blocked.
        Assert.Equal(["2"], ContentFilter.Blocked(s, account, CatalogSection.Movies, categories, parentalUnlocked: true));
        Assert.Empty(ContentFilter.Blocked(s, account, CatalogSection.Movies, categories, true, includeHidden: true));
        // Hidden keys belong to one section of one account.
        Assert.Empty(ContentFilter.Blocked(s, account, CatalogSection.Series, categories, parentalUnlocked: true));

        // With HideAdult set, the adult folder stays blocked even when unlocked and hidden folders
        // are included.
        s.HideAdult = true;
        Assert.Equal(["3"], ContentFilter.Blocked(s, account, CatalogSection.Movies, categories, true, includeHidden: true));
        Assert.True(SettingsStore.IsAdult("18+ Night"));
        // The adult check matches "18+" but not "adult" inside a longer word.
        Assert.False(SettingsStore.IsAdult("Badult Comedy"));
    }

    [Fact]
    public void Folders_group_by_provider_tag_with_untagged_ones_last()
    {
        var movies = new[] { ("1", "| FR | Films"), ("2", "| EN | Action"), ("3", "Misc"), ("4", "| EN | Drama") }
            .Select(f => CategoryGroups.Parse(f.Item1, f.Item2)).ToList();
        var series = new[] { CategoryGroups.Parse("9", "| AR | Series") };

        var groups = CategoryGroups.Build(movies);
        // Groups are sorted by tag, and the untagged "Misc" group comes last with a null name.
        Assert.Equal(["EN", "FR", null], groups.Select(g => g.Name));
        Assert.Equal(["Action", "Drama"], groups[0].Folders.Select(f => f.Label));
        Assert.Equal(CategoryGroups.OtherKey, groups[2].Key);
        // Tags from both lists are merged and sorted, with OtherKey last.
        Assert.Equal(["AR", "EN", "FR", CategoryGroups.OtherKey], CategoryGroups.UnionKeys([movies, series]));
        // State(1, 2) gives Some. From State(0, 2), a toggle shows the folders.
        Assert.Equal(CategoryGroups.TriState.Some, CategoryGroups.State(1, 2));
        Assert.True(CategoryGroups.ToggleShows(CategoryGroups.State(0, 2)));
    }

    [Fact]
    public void Names_lose_tags_years_and_quality_and_search_keys_drop_marks()
    {
        // The tag, the year in brackets and the trailing quality badge are split out, which leaves
        // the bare title.
        var parsed = Names.Parse("| EN | The Matrix (1999) - 4K");
        Assert.Equal("The Matrix", parsed.Clean);
        Assert.Equal("EN", parsed.Tag);
        Assert.Equal("1999", parsed.Year);
        Assert.Equal(["4K"], parsed.Badges);
        Assert.Equal("Film", Names.Clean("Film - 2010 - HDR"));
        Assert.Equal("2010", Names.Year("Film - 2010 - HDR"));
        // A name made only of a badge, or one that starts with badges, is kept as it is. Trailing
        // badges are stripped one after another.
        Assert.Equal("4K", Names.Clean("4K"));
        Assert.Equal("4K UHD - Interstellar", Names.Clean("4K UHD - Interstellar"));
        Assert.Equal("Film", Names.Clean("Film - HDR - 4K"));
        // Search keys are lower-cased and lose their marks, so "é" becomes "e" and "Ё" becomes
        // "е". A precomposed "й" and "и" followed by a combining breve give the same key.
        Assert.Equal("amelie ежик", Names.SearchKey("Amélie ЁЖИК"));
        Assert.Equal(Names.SearchKey("й"), Names.SearchKey("и\u0306"));
    }
}
