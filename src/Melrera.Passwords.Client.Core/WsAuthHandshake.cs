using System.Security.Cryptography;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Helpers for the WebSocket device-auth handshake. Both peers must build byte-identical payloads
/// and keys, so field order, labels and lengths here are part of the wire contract.
/// </summary>
internal static class WsCrypto
{
    public const int EphPkLength = 32;
    public const int NonceLength = 24;

    /// <summary>
    /// Build the byte payload that both sides sign during the ed25519 device-auth handshake.
    ///
    /// Layout:
    /// "melrera/v1/auth|" + user_id(16) + device_id(16) + nonce_c + nonce_s
    ///   + client_eph_pk + server_eph_pk + sha256(access_token)(32)
    /// </summary>
    public static byte[] BuildSigPayload(
        Guid userId, Guid deviceId,
        ReadOnlySpan<byte> nonceC, ReadOnlySpan<byte> nonceS,
        ReadOnlySpan<byte> clientEphPk, ReadOnlySpan<byte> serverEphPk,
        ReadOnlySpan<byte> accessToken)
    {
        // Changing this label, including the trailing '|', makes every signature fail to verify
        // against the other side.
        ReadOnlySpan<byte> prefix = "melrera/v1/auth|"u8;
        // Only the hash of the access token is signed, so the payload has a fixed 32-byte tail
        // whatever the token length.
        var tokenHash = SHA256.HashData(accessToken);
        // Nonce and ephemeral key lengths come from the spans as given. Lengths are not checked
        // here, so callers must pass the agreed sizes.
        var buf = new byte[prefix.Length + 16 + 16 + nonceC.Length + nonceS.Length
            + clientEphPk.Length + serverEphPk.Length + tokenHash.Length];
        prefix.CopyTo(buf);
        int off = prefix.Length;
        // GUIDs are written in RFC 4122 byte order rather than .NET's mixed-endian
        // Guid.ToByteArray layout, so both sides agree on the bytes.
        Uuid.WriteRfc4122(userId, buf.AsSpan(off, 16)); off += 16;
        Uuid.WriteRfc4122(deviceId, buf.AsSpan(off, 16)); off += 16;
        nonceC.CopyTo(buf.AsSpan(off)); off += nonceC.Length;
        nonceS.CopyTo(buf.AsSpan(off)); off += nonceS.Length;
        clientEphPk.CopyTo(buf.AsSpan(off)); off += clientEphPk.Length;
        serverEphPk.CopyTo(buf.AsSpan(off)); off += serverEphPk.Length;
        tokenHash.CopyTo(buf.AsSpan(off));
        return buf;
    }

    /// <summary>
    /// Derive per-direction 32-byte session keys via HKDF-SHA256.
    /// c2s key uses info "melrera/v1/ws/c2s", s2c uses "melrera/v1/ws/s2c".
    /// Salt = nonce_c || nonce_s.
    /// </summary>
    public static (SecureBuffer C2S, SecureBuffer S2C) DeriveSessionKeys(
        SecureBuffer shared, ReadOnlySpan<byte> nonceC, ReadOnlySpan<byte> nonceS)
    {
        // Both directions take the same secret and salt. They differ only in the info label, so
        // c2s and s2c keys are never equal.
        ArgumentNullException.ThrowIfNull(shared);
        // Salt is NonceC || NonceS, no prefix.
        var salt = new byte[nonceC.Length + nonceS.Length];
        try
        {
            nonceC.CopyTo(salt);
            nonceS.CopyTo(salt.AsSpan(nonceC.Length));
            // Each key is EphPkLength bytes, which is 32.
            var c2s = Melrera.Passwords.Crypto.Hkdf.Expand(shared, salt, "melrera/v1/ws/c2s"u8, EphPkLength);
            try
            {
                var s2c = Melrera.Passwords.Crypto.Hkdf.Expand(shared, salt, "melrera/v1/ws/s2c"u8, EphPkLength);
                return (c2s, s2c);
            }
            catch
            {
                c2s.Dispose();
                throw;
            }
        }
        finally { Wipe.Clear(salt); }
    }
}

/// <summary>
/// Per-frame AEAD over a session key. The payload is nonce || ct || tag; the
/// version and cipher-suite prefix of the cipher envelope is stripped on seal
/// and restored on open.
/// </summary>
internal sealed class SessionAeadCipher : ISessionAead
{
    /// <summary>
    /// This instance owns the key and disposes it in Dispose.
    /// </summary>
    private readonly SecureBuffer _key;
    private int _disposed;

    public SessionAeadCipher(SecureBuffer key)
    {
        ArgumentNullException.ThrowIfNull(key);
        _key = key;
    }

    public byte[] Seal(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad)
    {
        ThrowIfDisposed();
        // CipherEnvelope.Seal produces: version_byte(1) + cipher_suite(1) + nonce + ct + tag.
        var envelope = CipherEnvelope.Seal(_key, plaintext, aad);
        // Strip the version_byte + cipher_suite prefix; the ws envelope only
        // carries nonce || ct || tag.
        var stripped = new byte[envelope.Length - 2];
        envelope.AsSpan(2).CopyTo(stripped);
        // The intermediate buffer holds ciphertext only, but it is wiped so no copy outlives the
        // call.
        Wipe.Clear(envelope);
        return stripped;
    }

    public byte[] Open(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> aad)
    {
        ThrowIfDisposed();
        // The minimum is a 24-byte nonce plus a 16-byte tag. An empty plaintext gives exactly 40
        // bytes.
        if (payload.Length < 24 + 16)
            throw new CryptographicException("Session AEAD payload is truncated.");

        // CipherEnvelope.Open expects the version + suite prefix; reconstruct it.
        var reconstructed = new byte[payload.Length + 2];
        try
        {
            // These must equal the version and suite that CipherEnvelope.Seal writes for this key.
            // Otherwise Open rejects every frame.
            reconstructed[0] = 0x01; // version byte
            reconstructed[1] = 0x01; // cipher suite
            payload.CopyTo(reconstructed.AsSpan(2));
            using var opened = CipherEnvelope.Open(_key, reconstructed, aad);
            // The plaintext is copied out before the opened buffer is disposed. The caller owns
            // the returned array.
            return opened.ReadOnlySpan.ToArray();
        }
        finally { Wipe.Clear(reconstructed); }
    }

    public void Dispose()
    {
        // Interlocked.Exchange makes Dispose idempotent and thread-safe, so the key is disposed
        // only once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _key.Dispose();
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }
}

/// <summary>
/// Thin framing helpers for WebSocket loops: one <see cref="Frame"/> per WS binary message.
/// </summary>
internal static class WsFrameIo
{
    /// <summary>Encode and send a frame.</summary>
    public static async Task SendAsync(
        System.Net.WebSockets.WebSocket socket,
        Frame frame,
        SemaphoreSlim gate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(socket);
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(gate);
        var bytes = FrameCodec.Encode(frame);
        // The gate serialises sends, because a WebSocket allows only one outstanding SendAsync at
        // a time. Encoding happens before waiting so the lock is held briefly.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A frame sent after the socket has left Open is dropped silently rather than
            // throwing.
            if (socket.State != System.Net.WebSockets.WebSocketState.Open)
                return;
            await socket.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Binary, true, cancellationToken);
        }
        finally { gate.Release(); }
    }

    /// <summary>Send already-encoded bytes.</summary>
    public static async Task SendRawAsync(
        System.Net.WebSockets.WebSocket socket,
        byte[] bytes,
        SemaphoreSlim gate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(socket);
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentNullException.ThrowIfNull(gate);
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (socket.State != System.Net.WebSockets.WebSocketState.Open)
                return;
            await socket.SendAsync(new ArraySegment<byte>(bytes), System.Net.WebSockets.WebSocketMessageType.Binary, true, cancellationToken);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Receive a full WS message (reassembling fragments). Returns null if the socket closed.
    /// </summary>
    public static async Task<byte[]?> ReceiveMessageAsync(
        System.Net.WebSockets.WebSocket socket,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(socket);
        using var ms = new MemoryStream();
        // Fragments are read into an 8 KiB buffer and collected in the stream until EndOfMessage.
        var buffer = new byte[8 * 1024];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken);
            // A close frame ends the message with null, even partway through a fragmented message.
            if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                return null;
            if (result.MessageType != System.Net.WebSockets.WebSocketMessageType.Binary)
                throw new ProtocolException("PROTO", "text WebSocket frames are not allowed.");
            ms.Write(buffer, 0, result.Count);
            // The size is checked after each fragment, so at most one extra 8 KiB chunk is
            // buffered past the cap before rejecting.
            if (ms.Length > FrameCodec.MaxPayloadBytes + FrameCodec.HeaderSize) // max payload + envelope overhead cap
                throw new ProtocolException("TOO_LARGE", "WebSocket message exceeds max payload.");
            if (result.EndOfMessage) break;
        }
        return ms.ToArray();
    }
}
