namespace Melrera.Passwords.Protocol;

/// <summary>
/// Frame header flags for the 12-byte framing
/// (see docs/protocol.md#framing in the server docs, and ProtocolConstants.cs).
/// Uses the low bit(s); the rest of the byte is currently unused and reserved.
/// </summary>
public static class FrameFlags
{
    /// <summary>When set, the post-auth payload is the session AEAD ciphertext + 16-byte tag.</summary>
    public const byte AppAead = 1 << 0;
}
