using System.Security.Cryptography;

namespace Melrera.Passwords.Crypto;

/// <summary>HKDF-SHA256 key expansion (wire spec §4).</summary>
public static class Hkdf
{
    /// <summary>Default output length for all protocol subkeys (32 bytes).</summary>
    public const int DefaultLength = 32;

    /// <summary>
    /// Expands <paramref name="ikm"/> into a subkey using RFC 5869 with SHA-256.
    /// </summary>
    public static SecureBuffer Expand(
        SecureBuffer ikm,
        ReadOnlySpan<byte> salt,
        ReadOnlySpan<byte> info,
        int length = DefaultLength)
    {
        ArgumentNullException.ThrowIfNull(ikm);
        // A zero length is rejected here; the upper bound is left to HKDF.DeriveKey, which throws
        // past 255 hash lengths (8160 bytes).
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);

        SecureBuffer output = SecureBuffer.Allocate(length);
        try
        {
            HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm.ReadOnlySpan, output.Span, salt, info);
            return output;
        }
        catch
        {
            // Output is disposed on failure so only successful derivations hand ownership to the
            // caller.
            output.Dispose();
            throw;
        }
    }
}
