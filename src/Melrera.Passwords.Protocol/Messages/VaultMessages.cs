/*
 * Wire messages for vault lifecycle and keys. They cover creating a vault with the owner's wrapped
 * vault key, sharing to a user or group, revoking a grant, and key rotation through begin, stage,
 * commit and abort messages. The rotation messages are keyed by vault id and new key version, and
 * each stage row pairs a grant id with the vault key re-wrapped for that grant. Vault metadata and
 * per-member wrap rows complete the set.
 */
namespace Melrera.Passwords.Protocol.Messages;

/// <summary>AUTH 2026-01: vault + owner-member creation (Vaulta export→import, client.md §29).</summary>
public sealed class VaultCreateMessage
{
    public Guid? VaultId { get; set; }
    public byte[]? MetaCiphertext { get; init; }
    public byte[]? OwnerWrappedVaultKey { get; init; }
    /// <summary>
    /// Defaults to "owner", so a create message that omits the role produces an owner membership.
    /// </summary>
    public string Role { get; set; } = "owner";
}

/// <summary>Share vault to user or group (AUTH 2026-03).</summary>
public sealed class VaultShareMessage
{
    public required Guid VaultId { get; init; }
    /// <summary>
    /// UserId and GroupId are both optional. Nothing in this type requires exactly one of them.
    /// </summary>
    public Guid? UserId { get; init; }
    public Guid? GroupId { get; init; }
    public required byte[] WrappedVaultKey { get; init; }
    public string Role { get; set; } = "viewer";
}

public sealed class VaultRevokeMessage
{
    public required Guid VaultId { get; init; }
    /// <summary>
    /// The grant, user and group are all optional, so a revoke may identify its target in any of
    /// these ways.
    /// </summary>
    public Guid? GrantId { get; init; }
    public Guid? UserId { get; init; }
    public Guid? GroupId { get; init; }
}

public sealed class VaultRotateBeginMessage
{
    public required Guid VaultId { get; init; }
    public int NewKeyVersion { get; set; }
    public byte[]? NewMetaCiphertext { get; init; }
}

public sealed class VaultRotateBeginAck
{
    public required Guid VaultId { get; init; }
    public int NewKeyVersion { get; set; }
}

public sealed class VaultRotateStageMessage
{
    public required Guid VaultId { get; init; }
    public int NewKeyVersion { get; set; }
    /// <summary>
    /// Each row re-wraps the new vault key for one existing grant.
    /// </summary>
    public required IReadOnlyList<VaultRotateStageRow> Rows { get; init; }
}

public sealed class VaultRotateStageRow
{
    public required Guid GrantId { get; init; }
    public required byte[] WrappedVaultKey { get; init; }
}

public sealed class VaultRotateStageAck
{
    public required Guid VaultId { get; init; }
    public int Count { get; set; }
}

public sealed class VaultRotateCommitMessage
{
    public required Guid VaultId { get; init; }
    public int NewKeyVersion { get; set; }
}

public sealed class VaultRotateAbortMessage
{
    public required Guid VaultId { get; init; }
    /// <summary>
    /// Nullable, so an abort can be sent without naming the key version it cancels.
    /// </summary>
    public int? NewKeyVersion { get; set; }
}

/// <summary>AUTH 2026-01: encrypted vault-scope metadata plane (wire v16).</summary>
public sealed class VaultMetaMessage
{
    public required Guid VaultId { get; init; }
    public required byte VaultKind { get; init; }
    public required byte[] WrappedVaultKey { get; init; }
    public byte[]? MetaCiphertext { get; init; }
}

/// <summary>AUTH 2026-04: member wrap rows in EK response.</summary>
public sealed class MemberWrap
{
    public required Guid VaultId { get; init; }
    public required byte[] WrappedVaultKey { get; init; }
    /// <summary>
    /// Defaults to "viewer" when the role is omitted.
    /// </summary>
    public string Role { get; init; } = "viewer";
}

/// <summary>A1.1.3 backpressure stub.</summary>
public sealed class FlowControlMessage { public int Stage { get; set; } }
