using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// What first run hands the registrar: the org server, the secret that wraps the account (master
/// password, or a generated one after a Microsoft sign-in) and the sign-up details.
/// </summary>
public sealed class AccountRegistrationRequest
{
    /// <summary>Normalised org server origin; empty for an account kept on this device only.</summary>
    public string? Origin { get; init; }

    /// <summary>Borrowed for the call; the caller disposes it.</summary>
    public required SecureBuffer Password { get; init; }

    public string? Email { get; init; }

    public string? InviteToken { get; init; }

    /// <summary>Entra ID token, when the org signs users up through Microsoft.</summary>
    public string? IdToken { get; init; }

    /// <summary>Store root; null means <c>UserStoreLayout.DefaultRoot</c>.</summary>
    public string? SettingsRoot { get; init; }

    /// <summary>The org's 32-byte recovery-escrow public key, when it publishes one.</summary>
    public byte[]? EscrowPublicKey { get; init; }
}
