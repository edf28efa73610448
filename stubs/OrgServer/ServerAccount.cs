// Part of the org server stand-in (stubs/OrgServer; see OrgServerApp.cs): the real server can't be had.
namespace Melrera.Passwords.Stubs.OrgServer;

/// <summary>One registered account as the stand-in server keeps it.</summary>
public sealed class ServerAccount
{
    public required Guid UserId { get; init; }
    public required string Username { get; init; }
    public string? Email { get; init; }
    /// <summary>Identity Ed25519 and X25519 public keys, checked by the sync handshake.</summary>
    public required byte[] IdentityPublicKey { get; init; }
    public required byte[] IdentityX25519PublicKey { get; init; }
    public required Guid DeviceId { get; init; }
    public required byte[] DevicePublicKey { get; init; }
    public string? InviteToken { get; init; }
    public string? EntraIdToken { get; init; }
    /// <summary>The last recovery-escrow blob uploaded for this user (sealed to the server's escrow key).</summary>
    public byte[]? RecoveryEscrow { get; set; }
}
