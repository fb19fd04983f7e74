using System.Text.Json.Serialization;

namespace SyriMex.Core;

public enum AccountKind { Xtream = 0, M3U = 1 }

/// <summary>
/// Record equality compares every field, including Password; RemoteId stays null unless supplied.
/// </summary>
public sealed record Account(
    Guid Id,
    string Name,
    AccountKind Kind,
    string Server,
    string Username,
    string Password,
    DateTime AddedUtc,
    string? RemoteId = null)
{
    /// <summary>A new Xtream account with a fresh id, added now, every text empty.</summary>
    public Account() : this(Guid.NewGuid(), "", AccountKind.Xtream, "", "", "", DateTime.UtcNow) { }

    public Guid Id { get; set; } = Id;
    public string? RemoteId { get; set; } = RemoteId;

    /// <summary>Same kind, server and username: the same login, whatever else differs.</summary>
    public bool SameLogin(Account other) =>
        Kind == other.Kind && Server == other.Server && Username == other.Username;

    /// <summary>Everything a merge can change: name, login, password and remote id (not Id or AddedUtc).</summary>
    public bool SameDetails(Account other) =>
        Name == other.Name && SameLogin(other) && Password == other.Password && RemoteId == other.RemoteId;

    /// <summary>The library this account's favourites and marks live under: the site's id when it is a
    /// Guid, so every device holding the playlist shares one library, else the local Id.</summary>
    [JsonIgnore] public Guid LibraryId => Guid.TryParse(RemoteId, out var remote) ? remote : Id;
}

public interface ISecretProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] sealedData);
}
