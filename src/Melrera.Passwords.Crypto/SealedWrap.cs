/*
 * Packs a secret into a versioned blob: a 38-byte cleartext header holding version, wrap kind,
 * epoch, vault id and recipient user id, followed by a body that is either a libsodium sealed box
 * or the output of CipherEnvelope.Seal. The seal methods encrypt first, and Encode then puts the
 * header in front. The open methods run Parse, then EnsureHeader to require the kind, epoch and
 * vault id the caller expects, and decrypt the body only after that. Because the header is written
 * unencrypted, Parse can read it without any key.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;

namespace Melrera.Passwords.Crypto;

/// <summary>
/// The numeric value is the byte stored at offset 1, and Parse rejects any byte other than these
/// two.
/// </summary>
public enum SealedWrapKind : byte
{
    BoxSeal = 1,
    Symmetric = 2,
}

public readonly struct SealedWrapHeader
{
    public byte Version { get; init; }
    public SealedWrapKind Kind { get; init; }
    public uint Epoch { get; init; }
    public Guid VaultId { get; init; }
    public Guid RecipientUserId { get; init; }
}

public static class SealedWrap
{
    public const byte Version = 1;
    /// <summary>
    /// 38 = 1 version byte + 1 kind byte + 4 epoch bytes + 16 vault id bytes + 16 recipient id
    /// bytes.
    /// </summary>
    public const int HeaderLength = 38;
    public const int DekLength = 32;

    /// <summary>
    /// The returned body is a slice of the same blob, not a copy, so it stays valid only as long as
    /// the caller's blob does.
    /// </summary>
    public static SealedWrapHeader Parse(ReadOnlySpan<byte> blob, out ReadOnlySpan<byte> body)
    {
        if (blob.Length < HeaderLength)
            throw new CryptographicException("SealedWrap is truncated.");
        if (blob[0] != Version)
            throw new CryptographicException("Unsupported SealedWrap version.");
        var kind = (SealedWrapKind)blob[1];
        if (kind is not (SealedWrapKind.BoxSeal or SealedWrapKind.Symmetric))
            throw new CryptographicException("Unsupported SealedWrap kind.");
        // Epoch is read little-endian, so bytes 07 00 00 00 at offset 2 give 7. Both ids are read
        // in RFC 4122 big-endian order, the same order Encode writes them in.
        var header = new SealedWrapHeader
        {
            Version = blob[0],
            Kind = kind,
            Epoch = BinaryPrimitives.ReadUInt32LittleEndian(blob.Slice(2, 4)),
            VaultId = Uuid.FromRfc4122(blob.Slice(6, 16)),
            RecipientUserId = Uuid.FromRfc4122(blob.Slice(22, 16)),
        };
        body = blob.Slice(HeaderLength);
        return header;
    }

    /// <summary>
    /// The DEK must be exactly 32 bytes. A sealed box adds 48 bytes, so the body is 80 bytes and
    /// the whole blob is 118.
    /// </summary>
    public static byte[] SealBox(ReadOnlySpan<byte> dek, ReadOnlySpan<byte> recipientX25519PublicKey, uint epoch,
        Guid vaultId, Guid recipientUserId)
    {
        RequireDek(dek);
        // The 80-byte ciphertext lives on the stack until Encode copies it into the returned
        // array.
        Span<byte> ciphertext = stackalloc byte[DekLength + SodiumInterop.CryptoBoxSealbytes];
        SodiumInterop.BoxSeal(dek, recipientX25519PublicKey, ciphertext);
        return Encode(SealedWrapKind.BoxSeal, epoch, vaultId, recipientUserId, ciphertext);
    }

    public static byte[] SealSymmetric(SecureBuffer key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad,
        uint epoch, Guid vaultId, Guid recipientUserId)
    {
        // Only the caller's aad goes into CipherEnvelope.Seal; the header that Encode adds is not
        // part of that call.
        var envelope = CipherEnvelope.Seal(key, plaintext, aad);
        return Encode(SealedWrapKind.Symmetric, epoch, vaultId, recipientUserId, envelope);
    }

    public static SecureBuffer OpenBox(ReadOnlySpan<byte> blob, ReadOnlySpan<byte> recipientX25519PublicKey,
        SecureBuffer recipientX25519SecretKey, uint expectedEpoch, Guid expectedVaultId)
    {
        ArgumentNullException.ThrowIfNull(recipientX25519SecretKey);
        var header = Parse(blob, out var body);
        EnsureHeader(header, SealedWrapKind.BoxSeal, expectedEpoch, expectedVaultId);
        // The body must be exactly 80 bytes, the 32-byte DEK plus 48 sealed-box bytes. Any other
        // length throws before native code runs.
        if (body.Length != DekLength + SodiumInterop.CryptoBoxSealbytes)
            throw new CryptographicException("SealedWrap box body has unexpected length.");
        var buffer = SecureBuffer.Allocate(DekLength);
        try
        {
            if (!SodiumInterop.BoxSealOpen(body, recipientX25519PublicKey, recipientX25519SecretKey.ReadOnlySpan,
                    buffer.Span))
                throw new CryptographicException("Sealed-box authentication failed.");
            // On success the caller owns the returned buffer and must dispose it.
            return buffer;
        }
        catch
        {
            // A failed open disposes the buffer, so the native allocation is wiped and freed
            // instead of leaking.
            buffer.Dispose();
            throw;
        }
    }

    public static SecureBuffer OpenSymmetric(ReadOnlySpan<byte> blob, SecureBuffer key, ReadOnlySpan<byte> aad,
        uint expectedEpoch, Guid expectedVaultId)
    {
        var header = Parse(blob, out var body);
        // The header is checked before any decryption, so a wrong epoch or vault fails without
        // using the key.
        EnsureHeader(header, SealedWrapKind.Symmetric, expectedEpoch, expectedVaultId);
        return CipherEnvelope.Open(key, body, aad);
    }

    /// <summary>
    /// The layout here must match the offsets Parse reads: version, kind, epoch, vault id,
    /// recipient id, then the body.
    /// </summary>
    private static byte[] Encode(SealedWrapKind kind, uint epoch, Guid vaultId, Guid recipientUserId,
        ReadOnlySpan<byte> body)
    {
        var output = new byte[HeaderLength + body.Length];
        output[0] = Version;
        output[1] = (byte)kind;
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(2, 4), epoch);
        Uuid.WriteRfc4122(vaultId, output.AsSpan(6, 16));
        Uuid.WriteRfc4122(recipientUserId, output.AsSpan(22, 16));
        body.CopyTo(output.AsSpan(HeaderLength));
        return output;
    }

    private static void EnsureHeader(SealedWrapHeader header, SealedWrapKind expectedKind, uint expectedEpoch,
        Guid expectedVaultId)
    {
        // Kind is compared first, so a symmetric blob given to OpenBox reports a kind mismatch
        // rather than a length error.
        if (header.Kind != expectedKind)
            throw new CryptographicException("SealedWrap kind mismatch.");
        if (header.Epoch != expectedEpoch || header.VaultId != expectedVaultId)
            throw new CryptographicException("SealedWrap header does not match the expected vault epoch.");
    }

    private static void RequireDek(ReadOnlySpan<byte> dek)
    {
        if (dek.Length != DekLength)
            throw new ArgumentException("Vault DEK must be 32 bytes.", nameof(dek));
    }
}
