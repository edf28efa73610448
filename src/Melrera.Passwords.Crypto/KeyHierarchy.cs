using System.Security.Cryptography;

namespace Melrera.Passwords.Crypto;

/// <summary>
/// Wrapped-key hierarchy operations (42-byte envelopes, padded 512-byte keybag and 256-byte AUS wraps).
/// </summary>
public static class KeyHierarchy
{
    /// <summary>32-byte protocol keys.</summary>
    public const int KeySize = 32;

    /// <summary>16-byte KDF salts (master-key and HKDF <c>salt</c> parameters).</summary>
    public const int SaltSize = 16;

    /// <summary>Version of AUS wrap + keybag AEAD envelopes.</summary>
    public const uint WrapEpoch = 1;

    /// <summary>Fixed AUS wrap envelope length (wire spec §5.1).</summary>
    public const int AusWrapEnvelopeLength = 256;

    /// <summary>Fixed keybag envelope length (wire spec §5.2).</summary>
    public const int KeybagEnvelopeLength = 512;

    /// <summary>Padded AUS wrap plaintext body length.</summary>
    public const int AusWrapPlaintextLength = AusWrapEnvelopeLength - CipherEnvelope.Overhead;

    /// <summary>Padded keybag plaintext body length.</summary>
    public const int KeybagPlaintextLength = KeybagEnvelopeLength - CipherEnvelope.Overhead;

    /// <summary>Generates a fresh 32-byte unique account secret (<c>AUS_CR</c>).</summary>
    public static SecureBuffer CreateAus()
    {
        return SecureBuffer.Random(KeySize);
    }

    /// <summary>Generates a random 16-byte KDF salt.</summary>
    public static byte[] CreateSalt()
    {
        byte[] salt = new byte[SaltSize];
        SodiumInterop.Random(salt);
        return salt;
    }

    /// <summary>Derives wrap key <c>WK</c> from master key <c>MK</c> (wire spec §4.1).</summary>
    public static SecureBuffer DeriveWkPassword(SecureBuffer mk, ReadOnlySpan<byte> salt)
    {
        ReadOnlySpan<byte> info = "melrera/v1/aus-wrap"u8;
        // Password and recovery paths share this info string; they are separated by different
        // input keys and by distinct AAD tags on the envelopes.
        return Hkdf.Expand(mk, RequireSalt(salt), info);
    }

    /// <summary>Derives <c>WK_REC</c> from a 32-byte recovery key (wire spec §4.1).</summary>
    public static SecureBuffer DeriveWkRecovery(SecureBuffer recoveryKey, ReadOnlySpan<byte> salt)
    {
        ReadOnlySpan<byte> info = "melrera/v1/aus-wrap"u8;
        return Hkdf.Expand(recoveryKey, RequireSalt(salt), info);
    }

    /// <summary>Derives keybag wrap key (wire spec §4.1).</summary>
    /// <param name="aus">Unique account secret.</param>
    /// <param name="userId">User id used as salt (16-byte rfc4122.bin).</param>
    public static SecureBuffer DeriveWk(SecureBuffer aus, Guid userId)
    {
        // The 16-byte RFC 4122 form of the id serves as the HKDF salt, binding the key to one
        // user.
        Span<byte> salt = stackalloc byte[SaltSize];
        Uuid.WriteRfc4122(userId, salt);
        ReadOnlySpan<byte> info = "melrera/v1/wrap"u8;
        // The "wrap" info differs from "aus-wrap", so the keybag key never equals a password or
        // recovery wrap key even from related input.
        return Hkdf.Expand(aus, salt, info);
    }

    /// <summary>Derives the per-device <c>SK_SQL</c> subkey.</summary>
    public static SecureBuffer DeriveSkSql(SecureBuffer aus, Guid deviceId)
    {
        Span<byte> salt = stackalloc byte[SaltSize];
        Uuid.WriteRfc4122(deviceId, salt);
        ReadOnlySpan<byte> info = "melrera/v1/sqlcipher"u8;
        return Hkdf.Expand(aus, salt, info);
    }

    /// <summary>Derives the per-vault HKDF working key from its unwrapped DEK.</summary>
    public static SecureBuffer DeriveVaultHk(SecureBuffer vaultDek, Guid vaultId)
    {
        Span<byte> salt = stackalloc byte[SaltSize];
        Uuid.WriteRfc4122(vaultId, salt);
        return Hkdf.Expand(vaultDek, salt, "melrera/v1/vault-hk"u8);
    }

    /// <summary>Pads <paramref name="plaintext"/> to <paramref name="destination"/>'s length with zeros.</summary>
    public static void Pad(ReadOnlySpan<byte> plaintext, Span<byte> destination)
    {
        if (destination.Length < plaintext.Length)
            throw new ArgumentException("Padded length is shorter than plaintext.", nameof(destination));
        plaintext.CopyTo(destination);
        // Zero padding is what VerifyZeroPad checks on open; any other filler would make
        // unwrapping fail.
        destination[plaintext.Length..].Clear();
    }

    /// <summary>Copies the first <paramref name="length"/> bytes of padded plaintext.</summary>
    public static SecureBuffer Unpad(ReadOnlySpan<byte> padded, int length)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        if (length > padded.Length)
            throw new ArgumentOutOfRangeException(nameof(length));
        // Padding is checked before copying, so a body with nonzero bytes past the expected length
        // is rejected instead of silently truncated.
        VerifyZeroPad(padded, length);
        return SecureBuffer.CopyFrom(padded[..length]);
    }

    /// <summary>Seals AUS under password-derived <c>WK</c> (256-byte wrap envelope).</summary>
    public static byte[] SealAusWrapPassword(SecureBuffer aus, SecureBuffer wkPassword, Guid userId)
    {
        // The AUS is padded to 214 bytes, giving a fixed 256-byte envelope whatever the secret
        // size.
        return SealPadded(
            aus,
            wkPassword,
            Aad.Build(Aad.AusWrap, userId, WrapEpoch, Guid.Empty),
            AusWrapPlaintextLength);
    }

    /// <summary>Opens an AUS wrap using password-derived <c>WK</c>.</summary>
    public static SecureBuffer OpenAusWrapPassword(SecureBuffer wkPassword, ReadOnlySpan<byte> envelope, Guid userId)
    {
        // Only the first 32 bytes are returned; the remaining 182 must all be zero.
        return OpenPadded(
            wkPassword,
            envelope,
            Aad.Build(Aad.AusWrap, userId, WrapEpoch, Guid.Empty),
            KeySize);
    }

    /// <summary>Seals AUS under recovery-derived <c>WK_REC</c>.</summary>
    public static byte[] SealAusWrapRecovery(SecureBuffer aus, SecureBuffer wkRecovery, Guid userId)
    {
        return SealPadded(
            aus,
            wkRecovery,
            Aad.Build(Aad.AusWrapRk, userId, WrapEpoch, Guid.Empty),
            AusWrapPlaintextLength);
    }

    /// <summary>Opens an AUS recovery wrap.</summary>
    public static SecureBuffer OpenAusWrapRecovery(SecureBuffer wkRecovery, ReadOnlySpan<byte> envelope, Guid userId)
    {
        return OpenPadded(
            wkRecovery,
            envelope,
            Aad.Build(Aad.AusWrapRk, userId, WrapEpoch, Guid.Empty),
            KeySize);
    }

    /// <summary>Seals keybag plaintext into a 512-byte envelope.</summary>
    public static byte[] SealKeybag(ReadOnlySpan<byte> keybagPlaintext, SecureBuffer wk, Guid userId)
    {
        if (keybagPlaintext.Length > KeybagPlaintextLength)
            throw new ArgumentException("Keybag plaintext exceeds the 512-byte envelope budget.", nameof(keybagPlaintext));

        // Keybag padding lives on the stack and is wiped in finally because it briefly holds both
        // private keys.
        Span<byte> padded = stackalloc byte[KeybagPlaintextLength];
        Pad(keybagPlaintext, padded);
        try
        {
            byte[] envelope = CipherEnvelope.Seal(wk, padded, Aad.Build(Aad.Keybag, userId, WrapEpoch, Guid.Empty));
            // Guards that envelope overhead and padded length still add up to the fixed 512 bytes.
            if (envelope.Length != KeybagEnvelopeLength)
                throw new CryptographicException("Keybag envelope length mismatch.");
            return envelope;
        }
        finally
        {
            Wipe.Clear(padded);
        }
    }

    /// <summary>Opens a 512-byte keybag envelope, returning the first <paramref name="plaintextLength"/> bytes.</summary>
    public static SecureBuffer OpenKeybag(SecureBuffer wk, ReadOnlySpan<byte> envelope, Guid userId, int plaintextLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(plaintextLength);
        if (plaintextLength > KeybagPlaintextLength)
            throw new ArgumentOutOfRangeException(nameof(plaintextLength));

        // The caller chooses how many leading bytes to keep; everything after must be zero.
        return OpenPadded(
            wk,
            envelope,
            Aad.Build(Aad.Keybag, userId, WrapEpoch, Guid.Empty),
            plaintextLength);
    }

    /// <summary>
    /// Rotates <c>AUS</c>: seals the new account secret under the password and recovery wrap keys
    /// and re-seals the keybag under the new keybag wrap key.
    /// </summary>
    public static AusRotationResult RotateAus(
        SecureBuffer newAus,
        SecureBuffer wkPassword,
        SecureBuffer wkRecovery,
        ReadOnlySpan<byte> keybagPlaintext,
        Guid userId)
    {
        ArgumentNullException.ThrowIfNull(newAus);

        // Both AUS wraps are sealed before the keybag, and all three come back together so a
        // caller can store them as one rotation.
        byte[] ausWrapPassword = SealAusWrapPassword(newAus, wkPassword, userId);
        byte[] ausWrapRecovery = SealAusWrapRecovery(newAus, wkRecovery, userId);

        using SecureBuffer wkKeybag = DeriveWk(newAus, userId);
        byte[] keybagEnvelope = SealKeybag(keybagPlaintext, wkKeybag, userId);

        return new AusRotationResult(ausWrapPassword, ausWrapRecovery, keybagEnvelope);
    }
    private static byte[] SealPadded(SecureBuffer secret, SecureBuffer wrapKey, ReadOnlySpan<byte> aad, int paddedLength)
    {
        ArgumentNullException.ThrowIfNull(secret);
        if (secret.Length > paddedLength)
            throw new ArgumentException("Secret exceeds the padded envelope budget.", nameof(secret));

        Span<byte> padded = stackalloc byte[paddedLength];
        Pad(secret.ReadOnlySpan, padded);
        try
        {
            byte[] envelope = CipherEnvelope.Seal(wrapKey, padded, aad);
            // Confirms the fixed length that hides the secret size, e.g. 214 + 42 = 256 for AUS
            // wraps.
            if (envelope.Length != paddedLength + CipherEnvelope.Overhead)
                throw new CryptographicException("Padded envelope length mismatch.");
            return envelope;
        }
        finally
        {
            // The padded copy of the secret is wiped whether sealing succeeds or throws.
            Wipe.Clear(padded);
        }
    }

    private static SecureBuffer OpenPadded(SecureBuffer wrapKey, ReadOnlySpan<byte> envelope, ReadOnlySpan<byte> aad, int secretLength)
    {
        using SecureBuffer sealedPlaintext = CipherEnvelope.Open(wrapKey, envelope, aad);
        // The full decrypted body is disposed after the prefix is copied out.
        return Unpad(sealedPlaintext.ReadOnlySpan, secretLength);
    }

    private static ReadOnlySpan<byte> RequireSalt(ReadOnlySpan<byte> salt)
    {
        if (salt.Length != SaltSize)
            throw new ArgumentException("KDF salt must be 16 bytes.", nameof(salt));
        return salt;
    }

    private static void VerifyZeroPad(ReadOnlySpan<byte> padded, int prefixLength)
    {
        // Constant-accumulator pad check for the post-AEAD region.
        ReadOnlySpan<byte> tail = padded[prefixLength..];
        // OR-ing every byte avoids an early exit, so timing does not reveal where a nonzero pad
        // byte sits.
        int accumulator = 0;
        for (int i = 0; i < tail.Length; i++)
            accumulator |= tail[i];
        if (accumulator != 0)
            throw new CryptographicException("Invalid zero padding.");
    }
}

/// <summary>Outputs of an AUS rotation (all in-memory envelopes).</summary>
public sealed class AusRotationResult
{
    /// <summary>Creates a rotation result holder.</summary>
    public AusRotationResult(byte[] ausWrapPassword, byte[] ausWrapRecovery, byte[] keybagEnvelope)
    {
        AusWrapPassword = ausWrapPassword;
        AusWrapRecovery = ausWrapRecovery;
        KeybagEnvelope = keybagEnvelope;
    }

    /// <summary>Password-path AUS wrap.</summary>
    public byte[] AusWrapPassword { get; }

    /// <summary>Recovery-path AUS wrap.</summary>
    public byte[] AusWrapRecovery { get; }

    /// <summary>Fresh keybag envelope under <c>WK</c>.</summary>
    public byte[] KeybagEnvelope { get; }
}
