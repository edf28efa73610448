using System;
using System.Collections.Generic;

namespace Melrera.Passwords.Protocol.Messages;

/// <summary>
/// A vault key wrapped for one member; used by shares and by rotation stage and commit.
/// </summary>
public sealed class MemberWrap
{
    public Guid UserId { get; set; }
    public byte[] Wrap { get; set; } = Array.Empty<byte>();
}

// ----- VAULT_CREATE (0x0040), client->server -----
public sealed class VaultCreateMessage
{
    public Guid OpId { get; set; }
    public Guid VaultId { get; set; }
    // "team" | "personal" — matches the server's wire string exactly.
    public string Kind { get; set; } = "team";
    // NameEnc: an XChaCha20-Poly1305 box, opaque to the server.
    public byte[] NameEnc { get; set; } = Array.Empty<byte>();
    /// <summary>
    /// A new vault starts at epoch 1; rotations then move FromEpoch to ToEpoch.
    /// </summary>
    public int Epoch { get; set; } = 1;
    // Server column is `dek_wrap_owner`.
    public byte[] DekWrapOwner { get; set; } = Array.Empty<byte>();
}

// ----- VAULT_SHARE (0x0041), client->server -----
public sealed class VaultShareMessage
{
    public Guid OpId { get; set; }
    public Guid VaultId { get; set; }
    public Guid UserId { get; set; }
    // "admin" | "readwrite" | "readonly" — matches the server's wire string exactly.
    public string Role { get; set; } = "";
    public byte[] Wrap { get; set; } = Array.Empty<byte>();
}

// ----- VAULT_REVOKE (0x0042), client->server -----
public sealed class VaultRevokeMessage
{
    public Guid OpId { get; set; }
    public Guid VaultId { get; set; }
    public Guid UserId { get; set; }
}

// ----- VAULT_ROTATE_BEGIN (0x0043), client->server -----
public sealed class VaultRotateBeginMessage
{
    /// <summary>
    /// ExpectedCount is the number of rows the client plans to stage, bounded per stage by
    /// MaxRotationStageRows.
    /// </summary>
    public Guid VaultId { get; set; }
    public int FromEpoch { get; set; }
    public int ToEpoch { get; set; }
    public int ExpectedCount { get; set; }
}

// ----- VAULT_ROTATE_BEGIN_ACK (0x0043), server->client -----
// Dedicated typed ack, separate from <see cref="SyncAckMessage"/> (SYNC_ACK/0x0023).
public sealed class VaultRotateBeginAck
{
    public Guid RotationId { get; set; }
    public int FromEpoch { get; set; }
    public int ToEpoch { get; set; }
    /// <summary>
    /// Staging and commit must finish before this time.
    /// </summary>
    public DateTimeOffset CommitDeadline { get; set; }
    // Present when resuming: continue staging rows strictly after this version_id.
    public Guid? ResumeAfterVersionId { get; set; }
}

// ----- VAULT_ROTATE_STAGE (0x0044), client->server -----
public sealed class VaultRotateStageMessage
{
    public Guid RotationId { get; set; }
    // Forwarded as-is from the server's own resume cursor (see
    // VAULT_ROTATE_BEGIN_ACK) -- opaque to the client beyond that.
    public Guid? ResumeAfterVersionId { get; set; }
    /// <summary>
    /// Unlike the commit message this list has no default and may be null when a stage carries no
    /// member wraps.
    /// </summary>
    public List<MemberWrap> Wraps { get; set; }
    public List<VaultRotateStageRow> Rows { get; set; } = new();
}

// ----- VAULT_ROTATE_STAGE_ACK (0x0044), server->client -----
// Rows are not echoed back: only the staging count and the (possibly
// server-adjusted) resume cursor are confirmed.
public sealed class VaultRotateStageAck
{
    public int StagedCount { get; set; }
    public Guid? ResumeAfterVersionId { get; set; }
}

// One staged row of a rotation. VaultId/Epoch are not carried here -- those are
// bound from the rotation session, never staged by the client.
public sealed class VaultRotateStageRow
{
    public Guid VersionId { get; set; }
    public Guid ItemId { get; set; }
    public Guid? ParentVersionId { get; set; }
    public byte[] AppFingerprint { get; set; } = Array.Empty<byte>(); // 32-byte, opaque to the server
    public byte[] AccountKey { get; set; } // team-vault rows only, null for personal
    public byte[] Envelope { get; set; } = Array.Empty<byte>();
    public bool Deleted { get; set; }
}

// ----- VAULT_ROTATE_COMMIT (0x0045), client->server -----
public sealed class VaultRotateCommitMessage
{
    public Guid RotationId { get; set; }
    /// <summary>
    /// Hash over all staged rows; if it differs from the server's own, the commit fails with
    /// STAGED_HASH_MISMATCH.
    /// </summary>
    public byte[] StagedHash { get; set; } = Array.Empty<byte>();
    public List<MemberWrap> Wraps { get; set; } = new();
}

// ----- VAULT_ROTATE_ABORT (0x0046), client->server -----
public sealed class VaultRotateAbortMessage
{
    /// <summary>
    /// Carries both ids so the server can match the abort against the vault's active rotation.
    /// </summary>
    public Guid VaultId { get; set; }
    public Guid RotationId { get; set; }
}

// ----- VAULT_META (0x0047), server->client (targeted event) -----
public sealed class VaultMetaMessage
{
    public Guid VaultId { get; set; }
    public ulong Revision { get; set; }
    // "shared" | "revoked" | "rotated" | "readonly" | "needs_rotation" | "changed".
    public string Reason { get; set; } = "";
    public int Epoch { get; set; }
    /// <summary>
    /// Set for rotation-related reasons such as needs_rotation; null otherwise.
    /// </summary>
    public Guid? RotationId { get; set; }
    public byte[] Wrap { get; set; }
    public string Role { get; set; }
}
