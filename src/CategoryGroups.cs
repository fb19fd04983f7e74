namespace SyriMex.Core;

/// <summary>
/// Groups a section's folders (live/vod/series categories) by the provider's shared
/// leading tag, falling back to the parser's region tag — so "vip: a" and "vip: b" form
/// one VIP group. Untagged folders land in a trailing Other group. Pure (no I/O), shared by
/// the selection UI, the preview, and the import filter.
/// </summary>
public static class CategoryGroups
{
    /// <summary>Reserved key for the Other group — cannot collide with a real tag, since
    /// group keys are Names.Parse tags (letters/digits/space/dash, non-empty).</summary>
    public const string OtherKey = "\0other";

    public sealed record Folder(string CategoryId, string Name, string? Group, string Label);

    /// <param name="Name">The group's tag, or null for the trailing Other group.</param>
    public sealed record Group(string? Name, IReadOnlyList<Folder> Folders)
    {
        public string Key => Name ?? OtherKey;
    }

    /// <summary>Derives a folder: the provider Group tag (null → untagged) and the clean
    /// Label to show once the group is known. Uses Names.Parse on the raw name.</summary>
    public static Folder Parse(string categoryId, string name)
    {
        var parsed = Names.Parse(name);
        // Falls back to the raw name when the cleaned label is null or whitespace.
        return new Folder(categoryId, name, parsed.Tag,
            string.IsNullOrWhiteSpace(parsed.Clean) ? name : parsed.Clean);
    }

    /// <summary>Groups folders: tagged groups A–Z ordinal-ignore-case, then Other last.
    /// Folders within a group keep their original order.</summary>
    public static List<Group> Build(IEnumerable<Folder> folders)
    {
        var byName = new Dictionary<string, List<Folder>>(StringComparer.Ordinal);
        var order = new List<string>();
        var other = new List<Folder>();
        foreach (var f in folders)
        {
            if (f.Group is null) { other.Add(f); continue; }
            // Tags compare ordinally, so "VIP" and "vip" form two separate groups; order records
            // each tag when it is first seen.
            if (!byName.TryGetValue(f.Group, out var list)) { byName[f.Group] = list = []; order.Add(f.Group); }
            list.Add(f);
        }
        // OrderBy is stable, so tags that are equal ignoring case keep their first-seen order.
        var groups = order.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Select(n => new Group(n, byName[n])).ToList();
        // Other is added only when non-empty, so empty input yields an empty list.
        if (other.Count > 0) groups.Add(new Group(null, other));
        return groups;
    }

    /// <summary>Union of group keys across sections (each folder's provider tag, or
    /// <see cref="OtherKey"/> when untagged), ordered tagged A–Z then Other last.
    /// The shared union logic behind the selection chips and the import filter.</summary>
    public static List<string> UnionKeys(IEnumerable<IEnumerable<Folder>> sections)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var hasOther = false;
        foreach (var folders in sections)
            foreach (var f in folders)
                if (f.Group is null) hasOther = true; else keys.Add(f.Group);
        // Case variants stay separate keys, matching Build's ordinal grouping.
        var list = keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        if (hasOther) list.Add(OtherKey);
        return list;
    }

    /// <summary>A folder's group key: its provider tag, or <see cref="OtherKey"/> when untagged.</summary>
    public static string KeyOf(Folder f) => f.Group ?? OtherKey;

    public enum TriState { All, Some, None }

    /// <summary>Tri-state of a group's member folders given how many are visible.</summary>
    public static TriState State(int visible, int total) =>
        total == 0 || visible == 0 ? TriState.None : visible < total ? TriState.Some : TriState.All;

    /// <summary>The group chip's next state; given <c>all</c>, the other two are equal.</summary>
    public static bool ToggleShows(TriState s) => s != TriState.All;
}
