using System.Text.Json.Serialization;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Protocol.Messages;

/// <summary>
/// The first frame the client sends on a channel; any other first message gets
/// ErrorMessage.NotFirstAuthMessage.
/// </summary>
public sealed class AuthHelloMessage
{
    public byte[]? ServerToken { get; set; }
    public Guid UserId { get; set; }
    public Guid DeviceId { get; set; }
    /// <summary>
    /// Both handshake signatures cover its SHA-256, so the server checks it against the same bytes.
    /// </summary>
    public byte[] AccessToken { get; set; } = [];
    public byte[] ClientEphX25519Pk { get; set; } = [];
    public byte[] NonceC { get; set; } = [];
    /// <summary>
    /// The seq of the client's first sealed frame after AUTH_OK.
    /// </summary>
    public uint ClientSeqStart { get; set; }
    public int Proto { get; set; }
    public string? ClientVersion { get; set; }
    public bool LiveTeam { get; set; }
}

/// <summary>
/// The server's ephemeral X25519 key and its 24-byte nonce, mixed into the session keys.
/// </summary>
public sealed class AuthChallengeMessage
{
    public byte[]? Challenge { get; set; }
    public byte[] ServerEphX25519Pk { get; set; } = [];
    public byte[] NonceS { get; set; } = [];
}
/// <summary>
/// Carries the client's device proof. Every field but KdfOptions is nullable, so null fields are
/// left out of the JSON, and absent fields deserialise as null.
/// </summary>
public sealed class AuthResponseMessage
{
    /// <summary>
    /// Empty by default: the WebSocket handshake answers with signatures and sends no KDF options.
    /// </summary>
    public IReadOnlyList<KdfParams> KdfOptions { get; init; } = [];
    public string? UserSalt { get; set; }
    public string? UserId { get; set; }
    public string? DeviceId { get; set; }
    public byte[]? SigDevice { get; set; }
    public byte[]? ClientMac { get; set; }
    public byte[]? SigIdentity { get; set; }
    public MfaAssertion? Mfa { get; set; }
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

    /// <summary>
    /// Bound into every sealed frame's AAD (see <see cref="SessionAead"/>).
    /// </summary>
    public Guid SessionId { get; set; }
    public List<VaultCursor> VaultCursors { get; set; } = [];
    public List<DekWrap> DekWraps { get; set; } = [];
}

/// <summary>
/// Both values are in seconds and both are required on deserialisation. Nothing here checks that
/// the warning comes before the lock.
/// </summary>
public sealed class IdlePolicy { public required int IdleWarnSeconds { get; init; } public required int IdleLockSeconds { get; init; } }

/// <summary>
/// A wrapped data key. A null ItemId means the vault-metadata key, and is left out of the JSON.
/// </summary>
public sealed class DekWrap
{
    public required Guid VaultId { get; init; }
    public Guid? ItemId { get; init; } // null = vault-metadata DEK
    public required byte[] Wrap { get; init; }
    public byte[]? NameEnc { get; init; }
    public int Epoch { get; init; }
    public string? Role { get; init; }
}

/// <summary>
/// Code is one of <see cref="ErrorCodes"/>; Message is human text.
/// </summary>
public sealed class AuthFailMessage { public string? Code { get; set; } public string? Message { get; set; } }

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
    /// <summary>
    /// Echoed in ItemHistoryPageMessage.QueryId, so a reply is matched to its query.
    /// </summary>
    public Guid QueryId { get; set; }
    public byte[] AppFingerprint { get; set; } = [];
    public byte[]? AccountKey { get; set; }
    /// <summary>
    /// Null asks for the newest page; otherwise the page holds versions older than this one.
    /// </summary>
    public Guid? BeforeVersionId { get; set; }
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
    public Guid QueryId { get; set; }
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
    /// Only ItemId is required, so a version entry without item_id fails deserialisation.
    /// </summary>
    public Guid OpId { get; init; }
    public Guid VaultId { get; init; }
    public required Guid ItemId { get; init; }
    public ulong Revision { get; init; }
    public byte[] Envelope { get; init; } = [];
    public Guid VersionId { get; init; }
    public Guid? ParentVersionId { get; init; }
    public byte[] AppFingerprint { get; init; } = [];
    public byte[]? AccountKey { get; init; }
    public int Epoch { get; init; }
    public bool Deleted { get; init; }
    public DateTimeOffset ServerTs { get; init; }
    public Guid DeviceId { get; init; }
}
