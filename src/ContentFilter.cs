namespace SyriMex.Core;

/// <summary>
/// Which categories a screen should hide: adult-named always, plus user-hidden ones unless
/// a management screen asks to see everything. Pure, so the policy lives in one place.
/// </summary>
public static class ContentFilter
{
    public static HashSet<string> Blocked(AppSettings s, Guid account, CatalogSection section,
        IEnumerable<Category> categories, bool parentalUnlocked, bool includeHidden = false)
    {
        // LockAdult hides adult names only when a PIN is set and the parental lock has not been
        // unlocked.
        var hideAdult = s.HideAdult || (s.LockAdult && s.HasPin && !parentalUnlocked);
        var blocked = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in categories)
        {
            // Adult is checked first, so includeHidden never reveals adult categories.
            if (hideAdult && SettingsStore.IsAdult(c.Name)) blocked.Add(c.Id);
            else if (!includeHidden && s.HiddenCategories.Contains(SettingsStore.CategoryKey(account, section, c.Id)))
                blocked.Add(c.Id);
        }
        return blocked;
    }
}
