namespace Melrera.Passwords.Protocol;

/// <summary>
/// Which side originates an opcode (protocol.md#posture). Reject only a
/// confirmed-wrong direction: <see cref="Reserved"/>, and ServerToClient-only
/// opcodes arriving FROM the client.
/// </summary>
public enum OpcodeDirection
{
    /// <summary>
    /// Reject an opcode on direction only when it is Reserved, or ServerToClient and came from the
    /// client.
    /// </summary>
    ClientToServer,
    ServerToClient,
    Both,
    Reserved,
}

/// <summary>
/// Opcodes. The numeric values are the wire format
/// (see docs/protocol.md#opcodes).
/// </summary>
public enum Opcode : ushort
{
    AuthHello = 0x0001,
    AuthChallenge = 0x0002,
    AuthResponse = 0x0003,
    AuthMfaNeeded = 0x0004,
    MfaAssert = 0x0005,
    AuthOk = 0x0006,
    AuthFail = 0x0007,

    /// <summary>
    /// With PingIntervalSeconds 20 and DeadTimeoutSeconds 60, about three missed pings make a
    /// connection dead.
    /// </summary>
    Ping = 0x0010,
    Pong = 0x0011,
    FlowControl = 0x0012,
    Error = 0x0013,

    SyncPull = 0x0020,
    SyncPush = 0x0021,
    SyncCatchup = 0x0022,
    SyncAck = 0x0023,
    SyncComplete = 0x0024,
    ItemHistoryQuery = 0x0030,
    ItemHistoryPage = 0x0031,

    VaultCreate = 0x0040,
    VaultShare = 0x0041,
    VaultRevoke = 0x0042,
    /// <summary>
    /// The BEGIN ack reuses this same value, so message type cannot be inferred from opcode and
    /// direction alone.
    /// </summary>
    VaultRotateBegin = 0x0043,
    VaultRotateStage = 0x0044,
    VaultRotateCommit = 0x0045,
    VaultRotateAbort = 0x0046,
    VaultMeta = 0x0047,

    DeviceRevoke = 0x0050,
    PolicyPush = 0x0051,
    UpdateAvailable = 0x0052,

    MfaWebAuthnBegin = 0x0060,
    MfaWebAuthnFinish = 0x0061,
    MfaWebAuthnOk = 0x0062,
    MfaWebAuthnFail = 0x0063,
}
