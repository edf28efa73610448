using System;

namespace Melrera.Passwords.Protocol;

/// <summary>
/// The post-auth AEAD over frame payloads (docs/protocol.md#aead): a random
/// 24-byte nonce prefix + XChaCha20-Poly1305 ciphertext with a separate 16-byte
/// tag, ordered nonce||ciphertext||tag. When a frame sets FrameFlags.AppAead, only
/// its payload is sealed: the 12-byte frame header is sent in the clear outside the
/// seal, but is bound into the AAD so it cannot be altered undetected. Never log,
/// display, or copy key material into a generic bag.
/// </summary>
public interface ISessionAead
{
    /// <summary>
    /// `nonce_prefix(24 random) || ciphertext || tag16`, with the exact `aad` bytes.
    /// </summary>
    byte[] Seal(ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad);

    /// <summary>
    /// Reverse of <see cref="Seal"/>: gathers `nonce_prefix` from the first 24 bytes,
    /// `ciphertext` from the middle and `tag16` from the last 16 bytes.
    /// </summary>
    byte[] Open(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> aad);
}
