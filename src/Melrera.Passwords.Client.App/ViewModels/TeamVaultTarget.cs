namespace Melrera.Passwords.Client.App.ViewModels;

/// <summary>A team vault together with the member's role on it.</summary>
public sealed class TeamVaultTarget
{
    public required Guid VaultId { get; init; }

    /// <summary>
    /// Raw role string as received; nothing here checks it against the known roles.
    /// </summary>
    public required string Role { get; init; }
}
