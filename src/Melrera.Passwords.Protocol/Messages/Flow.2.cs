using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Melrera.Passwords.Protocol.Messages;

public sealed class VaultCreateMessage
{
    public Guid VaultId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// One wrap per enrolled device that should unwrap the new vault key. An empty list leaves no
    /// member able to decrypt.
    /// </summary>
    public List<MemberWrap> MemberWraps { get; set; } = new();
}

public sealed class VaultShareMessage
{
    public Guid UserId { get; set; }
    public List<MemberWrap> Wraps { get; set; } = new();
}

public sealed class VaultRevokeMessage
{
    public Guid UserId { get; set; }
    /// <summary>
    /// Replacement key material for the vault after the user leaves. Empty by default, so a missing
    /// member is sent as zero bytes.
    /// </summary>
    public byte[] NewLamport { get; set; } = Array.Empty<byte>();
    public byte[] NewPqKem { get; set; } = Array.Empty<byte>();
    public List<MemberWrap> NewMemberWraps { get; set; } = new();
}

/// <summary>
/// Step 1 of the Phase 4 staged vault rotation. Carries the freshly
/// generated replacement keys (<c>NewLamport</c>, <c>NewPqKem</c>) and
/// the post-revoke member set's new wraps under those keys
/// (<c>NewMemberWraps</c>). The server opens a rotation target,
/// returns the chosen <c>TargetVaultId</c>, and continues to serve
/// reads against the active vault until <see cref="VaultRotateCommitMessage"/>
/// cuts reads/writes over atomically.
/// </summary>
public sealed class VaultRotateBeginMessage
{
    /// <summary>
    /// Client-generated UUIDv7 for the staging vault. Transport stores
    /// <c>A=B=vault_id</c> until stage so SQL NOT NULL columns hold a
    /// unique placeholder; PromoteRotationAsync replaces these on commit.
    /// Empty = legacy probe (rejected). Unused by stage/commit/abort.
    /// </summary>
    public Guid TargetVaultId { get; set; }
    /// <summary>
    /// Same key fields as VaultRevokeMessage, plus TargetVaultId for the staging vault.
    /// </summary>
    public byte[] NewLamport { get; set; } = Array.Empty<byte>();
    public byte[] NewPqKem { get; set; } = Array.Empty<byte>();
    public List<MemberWrap> NewMemberWraps { get; set; } = new();
}

/// <summary>
/// One staging row in a v2 rotation push. Mirrors the legacy
/// <see cref="VaultRotateBeginMessage"/> single-record payload but
/// addresses the specific item it re-envelopes so the server can
/// scatter rows into <c>ItemEnvelopesB</c> without changing the wire
/// shape per row.
/// </summary>
public sealed class VaultRotateStageRow
{
    public Guid ItemId { get; set; }
    public byte[] AEAD { get; set; } = Array.Empty<byte>();
    public byte[] ItemPqKemCt { get; set; } = Array.Empty<byte>();
    public byte[] RecordPqKemCt { get; set; } = Array.Empty<byte>();
    public byte[] Nonce { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Defaults to "kr" when the member is absent.
    /// </summary>
    public string KeyId { get; set; } = "kr";
    /// <summary>
    /// Tells the reader whether the key fields above are meaningful. An empty array alone does not
    /// say that.
    /// </summary>
    public bool HasKey { get; set; }
}

/// <summary>
/// Authenticate rotation on the <strong>current active</strong> vault (UUIDv7),
/// not the staging vault. Client generates new vault-side symmetric keys and
/// re-wraps members. The server does not echo a client-invented target id;
/// staging is supplied later in <see cref="VaultRotateStageMessage.TargetVaultId"/>.
/// Step 3 is unchanged: <see cref="VaultRotateCommitMessage"/>; commit swaps pointers in
/// <c>PromoteRotationAsync</c> and devices fetch the promoted key bundle after commit.
/// </summary>
public sealed record VaultRotateBeginAck(Guid ActiveVaultId);

/// <summary>
/// Step 2 of the v2 staged rotation. The daemon has already generated an
/// independent v2 record key, re-wrapped that key per member under
/// <c>NewRecordPq</c>, and recomputed <c>MetaHash</c> over the v2 record
/// PK metadata. <see cref="TargetVaultId"/> is the id from
/// <see cref="VaultRotateBeginMessage.TargetVaultId"/> — not the same as the active vault.
/// </summary>
public sealed class VaultRotateStageMessage
{
    /// <summary>
    /// The staging vault_id returned by begin. The daemon echoes it back
    /// so transports can refuse stale or mismatched pushes (e.g. an admin
    /// dashboard replays a previous attempt against the wrong staging id).
    /// </summary>
    public Guid TargetVaultId { get; set; }
    public byte[] NewRecordPq { get; set; } = Array.Empty<byte>();
    public byte[] NewRecordNonce { get; set; } = Array.Empty<byte>();
    public int NewRecordEpoch { get; set; }
    /// <summary>
    /// Defaults to 2 to match the v2 record layout this message describes.
    /// </summary>
    public int NewRecordWrapVersion { get; set; } = 2;
    public List<MemberWrap> NewMemberWraps { get; set; } = new();
    /// <summary>Pre-stage VaultMeta (proves active vault key possession). Not installed as B metadata.</summary>
    public VaultMetaMessage? ActiveMeta { get; set; }
    /// <summary>Rotated A-line VaultMeta (signed with vault_symmetric_new, epoch active+1).</summary>
    public VaultMetaMessage NewMeta { get; set; } = null!;
    /// <summary>Active ItemEnvelopes when device set changes; null for records-only rotation.</summary>
    public List<MemberWrap>? NewItemWraps { get; set; }
    /// <summary>Per-record re-envelopes authored under the new v2 record key.</summary>
    public List<VaultRotateStageRow> Rows { get; set; } = new();
    /// <summary>
    /// Integrity binding for the rotation pair. Must equal
    /// <c>VaultMetaSigner.MetaHash(NewMeta)</c> — the server
    /// rejects the push if the daemon and server compute different
    /// hashes (which would indicate a wire-format drift).
    /// </summary>
    public byte[] MetaHash { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Positional record: the JSON members are staged, record_key_epoch_new and vault_epoch_new.
/// </summary>
public sealed record VaultRotateStageAck(int Staged, int RecordKeyEpochNew, int VaultEpochNew);

/// <summary>
/// Step 2 of the Phase 4 staged vault rotation. The daemon ships the
/// client-side-staged new <c>ItemEnvelopes</c> + <c>Records</c> +
/// <c>VaultMeta</c> rows for the target vault that the server picked in
/// step 1. The server stages them against the un-promoted target row
/// (the <c>_staged</c> tables discussed in the plan doc) without yet
/// flipping reads or writes off the active vault.
/// </summary>
public sealed class VaultRotateCommitMessage
{
    /// <summary>
    /// Echoes the staging id from <see cref="VaultRotateBeginMessage.TargetVaultId"/>
    /// so the transport can assert the staged rows belong to the same
    /// target the daemon was building. Mismatches are rejected to prevent a
    /// stale stage call from racing a parallel revoke.
    /// </summary>
    public Guid TargetVaultId { get; set; }
    public List<MemberWrap> NewItemWraps { get; set; } = new();
    public List<Checkpoint> Checkpoints { get; set; } = new();
    /// <summary>
    /// null! only satisfies the compiler. An absent member yields null at runtime.
    /// </summary>
    public VaultMetaMessage NewMeta { get; set; } = null!;
    public byte[] MetaHash { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Cancels an in-progress staged rotation without changing the active
/// vault. The transport drops any staging-tagged rows or pickup slots
/// it was holding and returns the simple <see cref="FlowControlMessage"/>
/// shape so daemons can route success/failure through the same
/// handler they already use for acks.
/// </summary>
public sealed class VaultRotateAbortMessage
{
    public Guid TargetVaultId { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// Roster-authenticity envelope for Ed25519 <c>signedMemberRoster</c>.
/// Message type enums are assigned in the client until the protocol ships
/// its own TCP codec (see <c>docs/remote-access.md</c>).
/// </summary>
public sealed class VaultMetaMessage
{
    public Guid VaultId { get; set; }
    /// <summary>
    /// Version, Epoch and WrapVersion default to 2, 1 and 2 when absent, so an omitted field reads
    /// as those values rather than 0.
    /// </summary>
    public int Version { get; set; } = 2;
    public long LatestSequence { get; set; }
    public int Epoch { get; set; } = 1;
    public int WrapVersion { get; set; } = 2;
    public byte[] Payload { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Names the signature algorithm in the payload, so the scheme can change without a new message
    /// type.
    /// </summary>
    public string SignatureScheme { get; set; } = "Ed25519-v1";
    public byte[] Signature { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// An enrolled device that can unwrap a vault's symmetric key. The daemon
/// computes these on <see cref="VaultCreateMessage"/> / <see cref="VaultRevokeMessage"/>
/// from the joint vault's current records + member device identities, then
/// signs the resulting roster into <see cref="VaultMetaMessage"/>. Recipients
/// fan out by trying <c>KemCt</c> against each of their long-term KEM keys
/// until one decapsulates.
/// </summary>
public sealed class MemberWrap
{
    public Guid UserId { get; set; }
    public Guid DeviceId { get; set; }
    /// <summary>
    /// A property-level JsonConverter takes precedence over the context options, so Role is not
    /// written with the default numeric enum form.
    /// </summary>
    [JsonConverter(typeof(Melrera.Passwords.Protocol.Json.EnumStringConverter<MemberWrapRole>))]
    public MemberWrapRole Role { get; set; } = MemberWrapRole.Write;
    /// <summary>ML-KEM-1024 ciphertext. Re-used verbatim from <c>DpapiBlob.BindingCt</c>.</summary>
    public byte[] KemCt { get; set; } = Array.Empty<byte>();
    /// <summary>AES-256-GCM ciphertext (vault wrap only; empty on per-item recipient wraps).</summary>
    public byte[] AesCt { get; set; } = Array.Empty<byte>();
    /// <summary>AES-GCM nonce (vault wrap only; empty on per-item recipient wraps).</summary>
    public byte[] Nonce { get; set; } = Array.Empty<byte>();
    /// <summary>Sender-stated symmetric key epoch for this wrap (0 if not specified).</summary>
    public int KeyIdHint { get; set; }
}

public sealed class DeviceRevokeMessage
{
    public Guid TargetDeviceId { get; set; }
    public bool WipeRequested { get; set; }
}

public sealed class PolicyPushMessage
{
    public Guid PolicyId { get; set; }
    public byte[] Payload { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// Each signature is its own base64 string in a JSON array.
    /// </summary>
    public List<byte[]> HelmSignatures { get; set; } = new();
}

public sealed class SyncHead
{
    public Guid VaultId { get; set; }
    /// <summary>
    /// Sequence position as a long, matching the long sequence fields elsewhere, such as
    /// LatestSequence.
    /// </summary>
    public long Through { get; set; }
}

/// <summary>
/// Argon2id KDF parameters. <c>Ops</c>/<c>Memory</c> keep their protocol-level
/// shape so clients can carry the default forward without further
/// wire changes.
/// </summary>
public sealed class KdfParams
{
    public string Algorithm { get; set; } = "argon2id-v1";
    /// <summary>
    /// Default memory is 67,108,864 (64 × 1024 × 1024, i.e. 64 MiB), stored as an int.
    /// </summary>
    public int Ops { get; set; } = 3;
    public int Memory { get; set; } = 67_108_864;
    /// <summary>
    /// The default salt is a fresh 16-byte array; senders are expected to fill it before use.
    /// </summary>
    public byte[] Salt { get; set; } = new byte[16];
}

public sealed class IdlePolicy
{
    /// <summary>
    /// An int with no shown bounds check; 0 and negative values pass through unchanged.
    /// </summary>
    public int Minutes { get; set; }
}

/// <summary>
/// Wrapped DEK transport used by enrollment. The actual crypto plumbing lives
/// in <c>Melrera.Passwords.Client</c>; this is just the wire shape.
/// </summary>
public sealed class DekWrap
{
    public byte[] KemCt { get; set; } = Array.Empty<byte>();
    public byte[] WrapCt { get; set; } = Array.Empty<byte>();
    public byte[] Nonce { get; set; } = Array.Empty<byte>();
}
