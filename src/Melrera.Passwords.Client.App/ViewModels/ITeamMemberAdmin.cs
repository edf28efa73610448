namespace Melrera.Passwords.Client.App.ViewModels;

/// <summary>
/// The app's verbs for the team semantics behind the team-member dialog, mapped onto the sync
/// session's calls. Called off the UI thread.
/// </summary>
public interface ITeamMemberAdmin
{
    /// <summary>The signed-in account, to mark its own membership row.</summary>
    Guid CurrentUserId { get; }

    /// <summary>The vault's members, for the Add and Remove dialog.</summary>
    Task<IReadOnlyList<TeamMemberEntry>> ListAsync(Guid vaultId, CancellationToken cancellationToken = default);

    /// <summary>The organization's directory accounts, for the Add and remove dialog.</summary>
    Task<IReadOnlyList<string>> ListAccountsAsync(CancellationToken cancellationToken = default);

    /// <summary>Share with a matching account's public key, or queue a pending public-key fingerprint invitation.</summary>
    Task<string> ShareAsync(Guid vaultId, string email, string role, CancellationToken cancellationToken = default);

    /// <summary>Remove the account from the vault and apply immediately unless the server defers recipient-key custody.</summary>
    Task RevokeAsync(Guid vaultId, Guid userId, CancellationToken cancellationToken = default);
}
