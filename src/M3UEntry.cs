namespace SyriMex.Core;

/// <summary>
/// One entry of a catalogue.
/// </summary>
public sealed record M3UEntry(
    long Key,
    string Name,
    string Group,
    string Logo,
    string Url,
    CatalogSection Section);
