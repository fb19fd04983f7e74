/*
 * Holds one favourite as an immutable record with value equality.
 */
namespace SyriMex.Core;

/// <summary>
/// Archive fields default to off and zero days when omitted.
/// </summary>
public sealed record Favourite(
    Guid Library, CatalogSection Section, long Id, string Name, string Image, string Ext,
    bool HasArchive = false, int ArchiveDays = 0);
