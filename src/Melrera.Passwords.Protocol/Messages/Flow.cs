using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Melrera.Passwords.Protocol.Messages;

/// <summary>
/// The commit step of a key rotation. Atomically promotes the staged
/// target vault to active (flipping <c>vaults.active_id</c> or the
/// equivalent), recomputes <c>RevisionSeq</c>, and bumps every
/// downstream consumer (members see the new vault on their next
/// <c>VaultListMessage</c> fetch). Reuses <see cref="SyncCompleteMessage"/>'s
/// shape so the pull stream's wind-down marker stays uniform.
/// </summary>
public sealed class VaultRotateCommitAck
{
    /// <summary>
    /// null! only satisfies the compiler. Readers get null if "complete" is missing.
    /// </summary>
    public SyncCompleteMessage Complete { get; set; } = null!;
    /// <summary>Active vault 32-byte key-slot rotation (epoch bump after stage).</summary>
    public int RecordKeyEpochNew { get; set; }
    /// <summary>New vault_symmetric key epoch after commit (for meta signing).</summary>
    public int VaultEpochNew { get; set; }
}

public sealed class FlowControlMessage
{
    /// <summary>
    /// Single byte, serialized as a JSON number from 0 to 255.
    /// </summary>
    public byte Type { get; set; }
    public bool WantMore { get; set; }
    public bool RevokeAfter { get; set; }
    public Guid? TargetUserId { get; set; }
    /// <summary>
    /// True asks the client to hold new requests until a FLOW frame clears it.
    /// </summary>
    public bool Pause { get; set; }
    /// <summary>
    /// Requests the client may keep outstanding; 0 leaves the client's current limit.
    /// </summary>
    public int MaxInFlight { get; set; }
}
