using System.Text.Json.Serialization;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Protocol.Messages;

/// <summary>
/// A null PullThroughGlobalSeq is left out of the JSON. Cursor is required and may not be omitted.
/// </summary>
public sealed class SyncPullMessage { public required string Cursor { get; init; } public long? PullThroughGlobalSeq { get; init; } }
public sealed class SyncPushMessage { public required IReadOnlyList<SyncOp> Ops { get; init; } }
/// <summary>
/// ItemId is required but nullable: the JSON must carry item_id, even when it is null.
/// ExpectedVaultRev defaults to 0 when absent.
/// </summary>
public sealed class SyncOp
{
    public required Guid ClientOpId { get; init; }
    public required Guid VaultId { get; init; }
    public required Guid? ItemId { get; init; }
    public long ExpectedVaultRev { get; set; }
    public byte[]? Ciphertext { get; set; }
}

/// <summary>
/// ServerGlobalSeq is a non-nullable long, so it is always written, 0 included. ServerCursor is
/// left out when null.
/// </summary>
public sealed class SyncCatchupMessage
{
    public required IReadOnlyList<CatchupEvent> Events { get; init; }
    public string? ServerCursor { get; set; }
    public long ServerGlobalSeq { get; set; }
}

/// <summary>
/// CurrentState is a required string. IntentBlob and Ciphertext are independently optional.
/// </summary>
public sealed class CatchupEvent
{
    public required Guid VaultId { get; init; }
    public required Guid ItemId { get; init; }
    public long VaultRev { get; set; }
    public long LocalSeq { get; set; }
    public required string CurrentState { get; init; }
    public byte[]? IntentBlob { get; set; }
    public byte[]? Ciphertext { get; set; }
}

/// <summary>
/// Accepted and Conflicts are both required, so an ack with no conflicts still sends an empty
/// conflicts array.
/// </summary>
public sealed class SyncAckMessage
{
    public required IReadOnlyList<SyncOp> Accepted { get; init; }
    public required IReadOnlyList<SyncConflict> Conflicts { get; init; }
    public string? ServerCursor { get; set; }
}
/// <summary>
/// Reason is free text; the conflict is identified by ClientOpId from the pushed SyncOp.
/// </summary>
public sealed class SyncConflict
{
    public required Guid ClientOpId { get; init; }
    public required string Reason { get; init; }
    public long ServerVaultRev { get; set; }
    public byte[]? ServerCiphertext { get; set; }
}

/// <summary>
/// Client→server push of the authenticated, <b>client-encrypted</b> recent event-history bundle that the
/// client already builds locally (audit #16). The server stores the opaque Ciphertext under the
/// caller's own user id (vault-metadata scope) and never decrypts it. Surfaced on this account's
/// devices via <see cref="ItemHistoryQueryMessage"/> (scope <c>USER</c>).
/// </summary>
public sealed class SyncCompleteMessage
{
    /// <summary>
    /// Required, and sent as base64. This contract does not interpret it.
    /// </summary>
    public required byte[] Ciphertext { get; init; }

    /// <summary>The per-vault newest-first head this client just established (vault-scope selection + guard).</summary>
    public IReadOnlyList<SyncHead>? Heads { get; init; }
}

/// <summary>One vault's newest-first head. <c>TopOpId</c> is null when the vault has no history.</summary>
public sealed class SyncHead
{
    /// <summary>
    /// VaultId is required; a missing top_op_id and an explicit null both read as "no history".
    /// </summary>
    public required Guid VaultId { get; init; }
    public Guid? TopOpId { get; init; }
}

/// <summary>(AUTH 2026-06) server-only recovery-escrow envelope (operator cannot read).</summary>
public sealed class RecoveryEscrowRequest
{
    /// <summary>
    /// Required opaque bytes, sent as base64.
    /// </summary>
    public required byte[] Envelope { get; init; }
}
