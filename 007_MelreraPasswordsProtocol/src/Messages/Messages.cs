using System.Text.Json.Serialization;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Protocol.Messages;

/// <summary>
/// The first frame the client sends on a channel; any other first message gets
/// ErrorMessage.NotFirstAuthMessage.
/// </summary>
public sealed class AuthHelloMessage { public byte[]? ServerToken { get; set; } }
public sealed class AuthChallengeMessage { public byte[]? Challenge { get; set; } }
/// <summary>
/// Carries the client's device proof. Every field but KdfOptions is nullable, so null fields are
/// left out of the JSON, and absent fields deserialise as null.
/// </summary>
public sealed class AuthResponseMessage
{
    /// <summary>
    /// This is required, so deserialising JSON without kdf_options throws rather than yielding an
    /// empty list.
    /// </summary>
    public required IReadOnlyList<KdfParams> KdfOptions { get; init; }
    public string? UserSalt { get; set; }
    public string? UserId { get; set; }
    public string? DeviceId { get; set; }
    public byte[]? SigDevice { get; set; }
    public byte[]? ClientMac { get; set; }
}

/// <summary>Server: MFA required before vault <see cref="AuthOkMessage"/>.</summary>
public sealed class AuthMfaNeededMessage
{
    /// <summary>
    /// Opaque to this contract, and sent as base64 like every byte[] here. It is left out when
    /// null.
    /// </summary>
    public byte[]? MfaChallengePayload { get; set; }

    /// <summary>
    /// MFA-scoped opaque token issued by the AUTH 2026-07 MFA middleware. <b>Bearer-style</b>: present
    /// this instead of <c>UserId</c>/<c>SigDevice</c> on the follow-up MFA frame and the server resolves
    /// the enrolment by token. Only a successful MFA proof redeems it (the token cannot become a session),
    /// and it expires on a TTL and is consumed on first use. Lets a client complete TOTP without holding
    /// the device private key — the server proved possession via the PAKE. <c>null</c> when MFA is not
    /// available.
    /// </summary>
    public byte[]? MfaToken { get; set; }
}

/// <summary>
/// Names the path that produced an MfaAssertion. An enum without a converter is written as its
/// number, so reordering these members changes the wire values.
/// </summary>
public enum MfaAssertionKind { TotpConfirmToken, TokenRefresh, AccountReset }

/// <summary>
/// The second-factor proof attached to TokenRefreshRequest.Mfa. Which of the nullable fields matter
/// depends on Kind; that is not enforced here.
/// </summary>
public sealed class MfaAssertion
{
    public MfaAssertionKind Kind { get; set; }
    public string? Token { get; set; }
    public Guid? UserId { get; set; }
    public Guid? DeviceId { get; set; }
    public byte[]? RefreshToken { get; set; }
    public byte[]? SigDevice { get; set; }
}

/// <summary>
/// The successful end of the handshake. Each null field is left out, so a client must treat a
/// missing refresh_token or idle block as "not issued".
/// </summary>
public sealed class AuthOkMessage
{
    public string? SessionToken { get; set; }

    /// <summary>AUTH 2026-06: password-equivalent rotating refresh (client stores; wire opaque).</summary>
    public byte[]? RefreshToken { get; set; }

    /// <summary>AUTH 2026-07: server-enforced idle timeout (lazy evaluation on each authenticated RPC).</summary>
    public IdlePolicy? Idle { get; set; }
}

/// <summary>
/// Both values are in seconds and both are required on deserialisation. Nothing here checks that
/// the warning comes before the lock.
/// </summary>
public sealed class IdlePolicy { public required int IdleWarnSeconds { get; init; } public required int IdleLockSeconds { get; init; } }

/// <summary>
/// A wrapped data key. A null ItemId means the vault-metadata key; it is still required, so the
/// JSON must carry item_id, even when it is null.
/// </summary>
public sealed class DekWrap
{
    public required Guid VaultId { get; init; }
    public required Guid? ItemId { get; init; } // null = vault-metadata DEK
    public required byte[] WrappedDek { get; init; }
}

public sealed class AuthFailMessage { public string? Reason { get; set; } }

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

/// <summary>
/// Authenticated cursor request for the caller's encrypted global activity history. Results stay strictly
/// inside the caller's own user + vault memberships; there is no wire field that can request another
/// user or request organization-wide activity.
/// </summary>
public sealed class ItemHistoryQueryMessage
{
    /// <summary>
    /// Required even when ClientInstallationId narrows the selection further.
    /// </summary>
    public required Guid VaultId { get; init; }
    // Client-machine-qualified selector for the caller's current machine. Null is compatible with old
    // clients; when present, every page is limited to client_ops it produced.
    public Guid? ClientInstallationId { get; set; }
    /// <summary>
    /// A null value is left out of the JSON. Limit, MaxBatches and MaxVersions default to 0 when
    /// absent; this contract gives 0 no meaning.
    /// </summary>
    public Guid? CursorSyncCompleteId { get; set; }
    public int Limit { get; set; }
    public int MaxBatches { get; set; }
    public int MaxVersions { get; set; }
}

/// <summary>An authenticated, client-encrypted history page plus chain metadata for cache integrity.</summary>
public sealed class ItemHistoryPageMessage
{
    /// <summary>Compatibility/newest-sync envelope. Null after the chronological cursor is exhausted.</summary>
    public byte[]? Ciphertext { get; set; }
    /// <summary>
    /// These ids and the MAC are nullable and omitted when null, so a reader must handle any of
    /// them being absent on a page.
    /// </summary>
    public Guid? SyncCompleteId { get; set; }
    public string? CheckpointMac { get; set; }
    public Guid? NextCursorSyncCompleteId { get; set; }
    public bool HasMore { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a page always serialises a versions array even when it has
    /// nothing to list.
    /// </summary>
    public IReadOnlyList<ItemHistoryVersion> Versions { get; init; } = [];
    public bool Truncated { get; set; }
    // Additive authenticated coverage summary. Fields are nullable/omitted when unknown so mixed
    // client/server versions never confuse "selected an older top" with "no gap to fill."
    public Guid? LatestSyncCompleteId { get; set; }
    /// <summary>
    /// A plain int, so it is always written; 0 cannot be told apart from "unknown", unlike the
    /// nullable fields above.
    /// </summary>
    public int MaxRetainedBatches { get; set; }
}

/// <summary>One caller-visible item version in caller-local per-vault chain sequence.</summary>
public sealed class ItemHistoryVersion
{
    /// <summary>
    /// All fields are required, so a version entry missing any of them fails deserialisation.
    /// </summary>
    public required Guid OpId { get; init; }
    public required Guid VaultId { get; init; }
    public required Guid ItemId { get; init; }
    public required long VaultRev { get; init; }
    public required byte[] Ciphertext { get; init; }
}

/// <summary>(AUTH 2026-06) server-only recovery-escrow envelope (operator cannot read).</summary>
public sealed class RecoveryEscrowRequest
{
    /// <summary>
    /// Required opaque bytes, sent as base64.
    /// </summary>
    public required byte[] Envelope { get; init; }
}
