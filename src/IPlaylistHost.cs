namespace SyriMex.Core;

/// <summary>
/// Core's view of the host's account list.
/// </summary>
public interface IPlaylistHost
{
    IReadOnlyList<Account> Accounts { get; }
    /// <summary>
    /// Accounts are identified here by their Guid, not by RemoteId.
    /// </summary>
    void SetRemoteId(Guid id, string remoteId);
    void MergeRemote(IReadOnlyList<Account> remote);
}
