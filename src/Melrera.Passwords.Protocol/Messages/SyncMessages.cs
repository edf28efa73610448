using System;
using System.Collections.Generic;

namespace Melrera.Passwords.Protocol.Messages;

// ----- SYNC_PULL (0x0020), client->server -----
public sealed class SyncPullMessage
{
    /// <summary>
    /// One cursor per vault the client wants to pull; an empty list asks for nothing.
    /// </summary>
    public List<VaultCursor> Cursors { get; set; } = new();
}

// ----- SYNC_PUSH (0x0021), client->server -----
public sealed class SyncPushMessage
{
    /// <summary>
    /// At most ProtocolConstants.MaxSyncPushOps ops per push, and the serialized JSON must fit
    /// MaxSyncPushJsonBytes.
    /// </summary>
    public List<SyncOp> Ops { get; set; } = new();
}

/// <summary>
/// One client write. Kind decides which nullable fields are set: item_put fills ItemId, VersionId
/// and Envelope; item_delete sets Deleted with no Envelope.
/// </summary>
public sealed class SyncOp
{
    /// <summary>
    /// Echoed back in SyncAckMessage.OpIds and SyncConflict.OpId, so it must be unique per op for
    /// acks to match.
    /// </summary>
    public Guid OpId { get; set; }
    public Guid VaultId { get; set; }
    // "item_put" | "item_delete" | "vault_create"
    public string Kind { get; set; } = "";
    public Guid? ItemId { get; set; }
    /// <summary>
    /// The version this write builds on; a mismatch with the server head surfaces as a
    /// SyncConflict.
    /// </summary>
    public Guid? ParentVersionId { get; set; }
    // item_put only: the version being appended. null for item_delete / vault_create.
    public Guid? VersionId { get; set; }
    // 32-byte app fingerprint (personal vaults only); optional for team vaults.
    public byte[] AppFingerprint { get; set; }
    // item_put only (team vaults): 32-byte per-item account key, KEK-wrapped.
    public byte[] AccountKey { get; set; }
    /// <summary>
    /// Key epoch the envelope was sealed under; a stale value is answered with BAD_EPOCH.
    /// </summary>
    public int Epoch { get; set; }
    // XChaCha20-Poly1305 envelope; null for item_delete.
    public byte[] Envelope { get; set; }
    // true for item_delete (a tombstone); false for item_put.
    public bool Deleted { get; set; }
    public DateTimeOffset ClientTs { get; set; }
}

// ----- SYNC_CATCHUP (0x0022), server->client -----
public sealed class SyncCatchupMessage
{
    public Guid VaultId { get; set; }
    public ulong FromRevision { get; set; }
    public ulong ThroughRevision { get; set; }
    public List<CatchupEvent> Events { get; set; } = new();
}

/// <summary>
/// Most fields are nullable because each Kind fills only its own subset; readers must branch on
/// Kind before trusting any field.
/// </summary>
public sealed class CatchupEvent
{
    public ulong Revision { get; set; }
    // "item_put" | "item_delete" | "dek_wrap" | "rotated" | "shared" | "revoked" | "created"
    public string Kind { get; set; } = "";
    public Guid? OpId { get; set; }
    public Guid? ItemId { get; set; }
    public Guid? VersionId { get; set; }
    public Guid? ParentVersionId { get; set; }
    // 32-byte app fingerprint (personal vaults only); optional for team vaults.
    public byte[] AppFingerprint { get; set; }
    // item_put only (team vaults): 32-byte per-item account key, KEK-wrapped.
    public byte[] AccountKey { get; set; }
    public int? Epoch { get; set; }
    public byte[] Envelope { get; set; }
    public bool? Deleted { get; set; }
    public DateTimeOffset? ServerTs { get; set; }
    public Guid? DeviceId { get; set; }
    // "dek_wrap" (targeted) / "shared" / "revoked" and "rotated" carry the vault;
    // "rotated" additionally carries the new epoch.
    public Guid? VaultId { get; set; }
    /// <summary>
    /// Wrapped key material for dek_wrap, shared and rotated events, with Role for membership
    /// changes.
    /// </summary>
    public byte[] Wrap { get; set; }
    public string Role { get; set; }
}

// ----- SYNC_ACK (0x0023), server->client -----
public sealed class SyncAckMessage
{
    /// <summary>
    /// OpIds accepted in this ack; ops listed in Conflicts lost to WinningVersionId instead.
    /// </summary>
    public List<Guid> OpIds { get; set; } = new();
    public List<VaultCursor> NewCursors { get; set; } = new();
    public List<SyncConflict> Conflicts { get; set; } = new();
    /// <summary>
    /// Signed snapshot of a vault head: Sig is made with the key named by Kid over Revision and
    /// HeadHash.
    /// </summary>
    public Checkpoint Checkpoint { get; set; }
}

/// <summary>
/// WinningEnvelope lets the client adopt the server's version without a second pull.
/// </summary>
public sealed class SyncConflict
{
    public Guid OpId { get; set; }
    public Guid ItemId { get; set; }
    public Guid WinningVersionId { get; set; }
    public Guid LosingVersionId { get; set; }
    public byte[] WinningEnvelope { get; set; } = Array.Empty<byte>();
}

public sealed class Checkpoint
{
    public Guid VaultId { get; set; }
    public ulong Revision { get; set; }
    public byte[] HeadHash { get; set; } = Array.Empty<byte>();
    public string Kid { get; set; } = "";
    public byte[] Sig { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// One entry of the optional item_id to version_id map in SyncCompleteMessage.Heads.
/// </summary>
public sealed class SyncHead
{
    public Guid ItemId { get; set; }
    public Guid VersionId { get; set; }
}

// ----- SYNC_COMPLETE (0x0024), server->client -----
// Server-decided pull terminator (docs/sync.md#catch-up). Always sent exactly
// once before the follow-on SYNC_PULL, even for an empty catch-up.
// `Heads` is the OPT-IN item_id->current version_id map: sent only when the
// pull's vault_id_filter targeted exactly one vault and marked need_heads, and
// omitted (null) whenever HeadsOmitted is true.
public sealed class SyncCompleteMessage
{
    public Guid VaultId { get; set; }
    public ulong Revision { get; set; }
    /// <summary>
    /// Null whenever HeadsOmitted is true, so check HeadsOmitted rather than treating null as an
    /// empty vault.
    /// </summary>
    public List<SyncHead> Heads { get; set; }
    public bool HeadsOmitted { get; set; }
}

/// <summary>
/// PackageUrl is a relative path resolved against the server; Sha256 and ManifestSig are for
/// checking the download before use.
/// </summary>
public sealed class ClientUpdateAvailableMessage
{
    public string Version { get; set; } = "";
    public byte[] Sha256 { get; set; } = Array.Empty<byte>();
    public string PackageUrl { get; set; } = "/v1/updates/client/package";
    public byte[] ManifestSig { get; set; } = Array.Empty<byte>();
    public string MinVersion { get; set; }
    public bool Mandatory { get; set; }
    public string ReleaseNotes { get; set; }
}

/// <summary>
/// The defaults give a fixed package name and path, so one manifest describes one current release.
/// </summary>
public sealed class ClientReleaseManifest
{
    public string Version { get; set; } = "";
    public byte[] Sha256 { get; set; } = Array.Empty<byte>();
    public string FileName { get; set; } = "Melrera.Passwords.Client.msi";
    public string PackageUrl { get; set; } = "/v1/updates/client/package";
    public byte[] ManifestSig { get; set; } = Array.Empty<byte>();
    public string MinVersion { get; set; }
    public bool Mandatory { get; set; }
    public long Size { get; set; }
    public string ReleaseNotes { get; set; }
    public DateTimeOffset PublishedAt { get; set; }
}

public sealed class PublishClientReleaseResponse
{
    public string Version { get; set; } = "";
    public byte[] Sha256 { get; set; } = Array.Empty<byte>();
    public long Size { get; set; }
    /// <summary>
    /// How many live sessions were sent the update notice when this release was published.
    /// </summary>
    public int NotifiedSessions { get; set; }
}
