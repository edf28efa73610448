namespace Melrera.Passwords.Protocol.Messages;

/// <summary>VaultMetaMessage.Reason wire values (docs/sync.md#vault-meta), carried by the targeted VAULT_META event.</summary>
public static class VaultMetaReasons
{
    /// <summary>Membership grants (joined or role upgraded).</summary>
    public const string Shared = "shared";
    /// <summary>
    /// Access removed; the client should drop the vault's key material.
    /// </summary>
    public const string Revoked = "revoked";
    public const string Rotated = "rotated";
    public const string Readonly = "readonly";
    /// <summary>
    /// The server asks an admin to start a key rotation, for example after a revoke.
    /// </summary>
    public const string NeedsRotation = "needs_rotation";
    public const string Changed = "changed";
}
