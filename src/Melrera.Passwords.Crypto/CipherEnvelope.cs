using System.Security.Cryptography;

namespace Melrera.Passwords.Crypto;

/// <summary>
/// Unwrap/seal container for wrapped keys (42-byte overhead):
/// <c>envelope_version(u8)=0x01 || alg_id(u8)=0x01 || nonce(24) || ciphertext || tag(16)</c>.
/// </summary>
public readonly struct CipherEnvelope
{
    /// <summary>Current envelope version.</summary>
    public const byte Version = 1;

    /// <summary>XChaCha20-Poly1305 (IETF) algorithm id.</summary>
    public const byte AlgXChaCha20Poly1305 = 1;

    /// <summary>Envelope header length (version + alg + nonce).</summary>
    public const int HeaderLength = 1 + 1 + 24;

    /// <summary>Authentication tag length.</summary>
    public const int TagLength = 16;

    /// <summary>Total wrap overhead over the plaintext: 26 + 16 = 42 bytes.</summary>
    public const int Overhead = HeaderLength + TagLength;

    /// <summary>Seals <paramref name="plaintext"/> under <paramref name="key"/> with the supplied AAD.</summary>
    public static byte[] Seal(SecureBuffer key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> aad)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length != SodiumInterop.CryptoAeadXChaCha20Poly1305IetfKeyBytes)
            throw new ArgumentException("Envelope key must be 32 bytes.", nameof(key));

        // Overhead is 42 bytes, so a 32-byte plaintext becomes a 74-byte envelope.
        byte[] envelope = new byte[Overhead + plaintext.Length];
        envelope[0] = Version;
        envelope[1] = AlgXChaCha20Poly1305;

        Span<byte> nonce = envelope.AsSpan(2, SodiumInterop.CryptoAeadXChaCha20Poly1305IetfNpubBytes);
        // A fresh random 24-byte nonce per seal is what lets one key seal many envelopes; it is
        // written straight into the header so it travels with the ciphertext.
        SodiumInterop.Random(nonce);

        // Ciphertext and tag are written after the 26-byte header, filling the rest of the buffer
        // exactly.
        SodiumInterop.AeadEncrypt(key.ReadOnlySpan, nonce, plaintext, aad, envelope.AsSpan(HeaderLength));
        return envelope;
    }

    /// <summary>Opens an envelope; throws <see cref="CryptographicException"/> on malformed framing or MAC failure.</summary>
    public static SecureBuffer Open(SecureBuffer key, ReadOnlySpan<byte> envelope, ReadOnlySpan<byte> aad)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length != SodiumInterop.CryptoAeadXChaCha20Poly1305IetfKeyBytes)
            throw new ArgumentException("Envelope key must be 32 bytes.", nameof(key));
        // Checking length first guarantees the header reads and the Allocate below never see a
        // negative size; an envelope of exactly 42 bytes opens to an empty plaintext.
        if (envelope.Length < Overhead)
            throw new CryptographicException("Cipher envelope is truncated.");
        if (envelope[0] != Version)
            throw new CryptographicException("Unsupported cipher envelope version.");
        if (envelope[1] != AlgXChaCha20Poly1305)
            throw new CryptographicException("Unsupported cipher envelope algorithm.");

        ReadOnlySpan<byte> nonce = envelope.Slice(2, SodiumInterop.CryptoAeadXChaCha20Poly1305IetfNpubBytes);
        ReadOnlySpan<byte> sealedBox = envelope[HeaderLength..];

        // Plaintext length is the sealed box minus the 16-byte tag.
        SecureBuffer plaintext = SecureBuffer.Allocate(sealedBox.Length - TagLength);
        try
        {
            bool ok = SodiumInterop.AeadDecrypt(key.ReadOnlySpan, nonce, sealedBox, aad, plaintext.Span);
            if (!ok)
                throw new CryptographicException("Ciphertext authentication failed.");
            return plaintext;
        }
        catch
        {
            // On MAC failure the output buffer may hold partial data, so it is disposed before the
            // exception leaves.
            plaintext.Dispose();
            throw;
        }
    }
}
