using System.Buffers.Binary;
using System.Security.Cryptography;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.Core.ImportExport;

// The passphrase-encrypted form of a plaintext vault export. The plaintext bytes are sealed
// with Argon2id (iterations 3, memory parameter 134217728) over a fresh random 16-byte salt
// stored in the header, then CipherEnvelope with the purpose-"export" AAD.
// It holds no vault DEK. The Argon2 salt is random per file.
public static class WrappedExport
{
    /// <summary>
    /// Only these four bytes identify the format; IsWrapped checks nothing else.
    /// </summary>
    public static readonly byte[] Magic = "RBPX"u8.ToArray();
    public const byte Version = 1; // .rbpx format revision — bumps when the byte layout changes
    public const int HeaderLength = 29; // magic 4 + version 1 + salt 16 + argon2 params 8

    public static bool IsWrapped(ReadOnlySpan<byte> content) =>
        content.Length >= Magic.Length && content[..Magic.Length].SequenceEqual(Magic);

    public static byte[] Wrap(ReadOnlySpan<byte> plaintext, SecureBuffer passphrase)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        // Policy gate: the shared password policy applies to export passphrases too.
        if (!PasswordPolicy.TryValidate(passphrase.ReadOnlySpan, out var policyError))
            throw new ExternalVaultFormatException(policyError!);

        // A new salt per call gives each file its own key, even when the passphrase is reused.
        var salt = new byte[16];
        RandomNumberGenerator.Fill(salt);

        using var mk = Argon2.DeriveMk(passphrase, salt);
        // Unwrap must build this exact AAD, or opening fails.
        var aad = Aad.Build("export", Guid.Empty, 1, Guid.Empty);
        var envelope = CipherEnvelope.Seal(mk, plaintext, aad);

        var output = new byte[HeaderLength + envelope.Length];
        Magic.AsSpan().CopyTo(output.AsSpan(0, Magic.Length));
        output[4] = Version;
        salt.AsSpan().CopyTo(output.AsSpan(5, 16));
        // These are fixed values: DeriveMk is not given them, and Unwrap accepts only this pair.
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(21, 4), 3u);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(25, 4), 134217728u);
        envelope.CopyTo(output.AsSpan(HeaderLength));
        return output;
    }

    // The caller owns the returned plaintext byte[] and should zero it once it is done with it.
    // The derived key and the opened SecureBuffer are disposed here.
    //
    // A wrong passphrase is reported as ExternalVaultFormatException — cryptographically
    // it is indistinguishable from a damaged file.
    public static byte[] Unwrap(ReadOnlySpan<byte> wrapped, SecureBuffer passphrase)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        if (!IsWrapped(wrapped)) throw new ExternalVaultFormatException("Not a Melrera encrypted export (.rbpx).");
        // 71 is the 29-byte header plus at least 42 envelope bytes.
        if (wrapped.Length < 71)
            throw new ExternalVaultFormatException("Encrypted export is truncated.");
        if (wrapped[4] != Version)
            throw new ExternalVaultFormatException("Unsupported encrypted export version.");

        // These offsets must match the ones Wrap writes: salt at 5, iterations at 21, memory at
        // 25.
        var salt = wrapped.Slice(5, 16);
        var iterations = BinaryPrimitives.ReadUInt32LittleEndian(wrapped.Slice(21, 4));
        var memoryBytes = BinaryPrimitives.ReadUInt32LittleEndian(wrapped.Slice(25, 4));
        if (iterations != 3u || memoryBytes != 134217728u)
            throw new ExternalVaultFormatException("Encrypted export uses unsupported KDF parameters.");

        using var mk = Argon2.DeriveMk(passphrase, salt);
        var aad = Aad.Build("export", Guid.Empty, 1, Guid.Empty);
        try
        {
            // The opened buffer is disposed when this block exits, so its bytes are copied out
            // first.
            using var plaintext = CipherEnvelope.Open(mk, wrapped[HeaderLength..], aad);
            return plaintext.ReadOnlySpan.ToArray();
        }
        catch (CryptographicException ex)
        {
            // Only CryptographicException is converted; other exceptions pass through unchanged.
            throw new ExternalVaultFormatException("Could not open the export. Check the passphrase.", ex);
        }
    }
}
