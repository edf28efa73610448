using Melrera.Passwords.Client.App.ViewModels;
using Melrera.Passwords.Client.Core;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Adapts the connected sync session to the team-member dialog's admin seam. The dialog calls this
/// only off the UI thread, so each method returns the sync session's own async call.
/// </summary>
internal sealed class SyncTeamMemberAdmin : ITeamMemberAdmin
{
    private readonly SyncSessionHost _sync;
    private readonly IUnlockService _unlock;

    public SyncTeamMemberAdmin(SyncSessionHost sync, IUnlockService unlock)
    {
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(unlock);
        _sync = sync;
        _unlock = unlock;
    }

    /// <summary>
    /// Read through the unlock service on every access, so it follows whichever account is
    /// currently signed in.
    /// </summary>
    public Guid CurrentUserId => _unlock.UserId;

    /// <summary>
    /// Every call hands the unlock service to the sync session, which acts on behalf of that
    /// account; nothing is cached here.
    /// </summary>
    public Task<IReadOnlyList<TeamMemberEntry>> ListAsync(Guid vaultId, CancellationToken cancellationToken = default)
        => _sync.ListMembersAsync(_unlock, vaultId, cancellationToken);

    public Task<IReadOnlyList<string>> ListAccountsAsync(CancellationToken cancellationToken = default)
        => _sync.ListDirectoryAccountsAsync(_unlock, cancellationToken);

    public Task<string> ShareAsync(Guid vaultId, string email, string role, CancellationToken cancellationToken = default)
        => _sync.ShareMemberAsync(_unlock, vaultId, email, role, cancellationToken);

    public Task RevokeAsync(Guid vaultId, Guid userId, CancellationToken cancellationToken = default)
        => _sync.RevokeMemberAsync(_unlock, vaultId, userId, cancellationToken);
}
