namespace Melrera.Passwords.Protocol;

/// <summary>
/// Seals and opens the payload of a session frame (flags.appAead set) with an
/// <see cref="ISessionAead"/>. The AAD is the frame's 12-byte header as sent, with the sealed
/// payload length, followed by the 16-byte session id, so a frame altered in its header, moved to
/// another seq or replayed into another session fails to open.
/// </summary>
public static class SessionAead
{
    private const int TagSize = 16;

    public static byte[] SealPayload(
        ISessionAead aead, byte proto, Opcode opcode, uint seq, byte[] payload, byte[] sessionId16)
    {
        ArgumentNullException.ThrowIfNull(aead);
        ArgumentNullException.ThrowIfNull(payload);
        var sealedLength = ProtocolConstants.AeadNonceSize + payload.Length + TagSize;
        return aead.Seal(payload, Aad(proto, FrameFlags.AppAead, opcode, seq, sealedLength, sessionId16));
    }

    /// <summary>
    /// Throws whatever the AEAD throws on a failed open (CryptographicException).
    /// </summary>
    public static byte[] OpenPayload(ISessionAead aead, Frame frame, byte[] sessionId16)
    {
        ArgumentNullException.ThrowIfNull(aead);
        ArgumentNullException.ThrowIfNull(frame);
        return aead.Open(frame.Payload,
            Aad(frame.ProtoVersion, frame.Flags, frame.Opcode, frame.Seq, frame.Payload.Length, sessionId16));
    }

    // The header as FrameCodec.Encode writes it, then the session id.
    private static byte[] Aad(byte proto, byte flags, Opcode opcode, uint seq, int payloadLength, byte[] sessionId16)
    {
        ArgumentNullException.ThrowIfNull(sessionId16);
        var aad = new byte[FrameCodec.HeaderSize + sessionId16.Length];
        FrameCodec.WriteHeader(aad, proto, flags, opcode, seq, payloadLength);
        sessionId16.CopyTo(aad.AsSpan(FrameCodec.HeaderSize));
        return aad;
    }
}
