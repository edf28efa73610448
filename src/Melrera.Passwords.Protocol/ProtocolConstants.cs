namespace Melrera.Passwords.Protocol;

/// <summary>
/// Wire-format constants. These must match the server's binary framing exactly -
/// the server code is the source of truth.
/// </summary>
public static class ProtocolConstants
{
    /// <summary>protocol.md#framing: protocol version carried in the frame header.</summary>
    public const byte Version = 1;

    /// <summary>
    /// The header is sent in the clear and bound into the AEAD associated data, so its layout must
    /// not change without the server.
    /// </summary>
    public const int HeaderSize = 12;

    /// <summary>
    /// Server-enforced hard payload cap, not a client-side hint.
    /// </summary>
    public const int MaxPayloadBytes = 1_048_576;

    /// <summary>protocol.md#limits. Maximum number of ops in one <c>SyncPush</c>.</summary>
    public const int MaxSyncPushOps = 64;

    /// <summary>protocol.md#limits. Maximum number of events in one <c>SyncCatchup</c>.</summary>
    public const int MaxCatchupEvents = 200;

    /// <summary>protocol.md#limits. Maximum serialized JSON bytes of one <c>SyncCatchup</c> response.</summary>
    public const int MaxCatchupJsonBytes = 524_288;

    /// <summary>protocol.md#limits. Per-request row cap of item_history_query.</summary>
    public const int MaxHistoryLimit = 200;
    /// <summary>Default row count when item_history_query omits limit.</summary>
    public const int DefaultHistoryLimit = 50;
    /// <summary>Maximum size of a single item envelope in bytes.</summary>
    public const int MaxEnvelopeBytes = 65_536;
    /// <summary>protocol.md#limits: maximum number of rows staged in one key rotation.</summary>
    public const int MaxRotationStageRows = 500;
    /// <summary>protocol.md#aead: 24-byte random nonce prefix (XChaCha20).</summary>
    public const int AeadNonceSize = 24;
    /// <summary>protocol.md#identifiers.</summary>
    public const int SessionIdSize = 16;
    /// <summary>protocol.md#framing, "pings every 20 s".</summary>
    public const int PingIntervalSeconds = 20;
    /// <summary>protocol.md#dead-detection: a connection is considered dead after this many seconds.</summary>
    public const int DeadTimeoutSeconds = 60;
    /// <summary>protocol.md#gateway-notes.</summary>
    public const string Subprotocol = "melrera.v1";
    /// <summary>
    /// Clients connect to this WebSocket path and must offer Subprotocol.
    /// </summary>
    public const string WebSocketPath = "/v1/ws";

    /// <summary>Maximum serialized JSON bytes for a SyncPush frame payload.</summary>
    public const int MaxSyncPushJsonBytes = 786_432;
}
