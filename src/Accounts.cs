namespace SyriMex.Core;

public enum AccountKind { Xtream = 0, M3U = 1 }

/// <summary>
/// Record equality compares every field, including Password; RemoteId stays null unless supplied.
/// </summary>
public sealed record Account(
    Guid Id,
    string Name,
    AccountKind Kind,
    string BaseUrl,
    string Username,
    string Password,
    DateTime AddedUtc,
    string? RemoteId = null);

public interface ISecretProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] sealedData);
}
