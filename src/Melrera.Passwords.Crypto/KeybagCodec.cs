using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Melrera.Passwords.Crypto;

/// <summary>
/// Packed VK keybag plaintext (73-byte framing):
/// version(1) || Ed25519_seed(32) || X25519_sk(32) || created_at_s(i64 BE).
/// </summary>
public static class KeybagCodec
{
    /// <summary>Keybag binary version.</summary>
    public const byte Version = 1;

    /// <summary>Ed25519 seed length.</summary>
    public const int Ed25519SeedLength = 32;

    /// <summary>X25519 secret scalar length.</summary>
    public const int X25519SecretLength = 32;

    /// <summary>Packed plaintext framing length.</summary>
    public const int BodyLength = 73;

    /// <summary>Serializes keybag fields plus current UTC timestamp into a padded keybag body.</summary>
    public static SecureBuffer Encode(ReadOnlySpan<byte> ed25519Seed, ReadOnlySpan<byte> x25519Secret)
    {
        if (ed25519Seed.Length != Ed25519SeedLength)
            throw new ArgumentException("Ed25519 seed must be 32 bytes.", nameof(ed25519Seed));
        if (x25519Secret.Length != X25519SecretLength)
            throw new ArgumentException("X25519 secret must be 32 bytes.", nameof(x25519Secret));

        // The body is allocated at the full padded keybag size (470 bytes) and only the first 73
        // are written; Allocate is relied on to zero the rest so the pad check on open passes.
        SecureBuffer output = SecureBuffer.Allocate(KeyHierarchy.KeybagPlaintextLength);
        output.Span[0] = Version;
        ed25519Seed.CopyTo(output.Span.Slice(1, Ed25519SeedLength));
        x25519Secret.CopyTo(output.Span.Slice(1 + Ed25519SeedLength, X25519SecretLength));
        // Creation time is big-endian Unix seconds at bytes 65–72; Decode does not return it.
        BinaryPrimitives.WriteInt64BigEndian(
            output.Span.Slice(1 + Ed25519SeedLength + X25519SecretLength, 8),
            DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        return output;
    }

    /// <summary>Parses packed decrypted keybag bytes.</summary>
    public static void Decode(
        ReadOnlySpan<byte> packed,
        out SecureBuffer ed25519Seed,
        out SecureBuffer x25519Secret)
    {
        // The outs are set before validation so the method compiles when it throws early; callers
        // get no buffers on failure.
        ed25519Seed = null!;
        x25519Secret = null!;

        // Only a minimum length is required, so the full padded body or the 73-byte framing both
        // decode.
        if (packed.Length < BodyLength || packed[0] != Version)
            throw new CryptographicException("Keybag is truncated or has an unsupported version.");
        ed25519Seed = SecureBuffer.CopyFrom(packed.Slice(1, Ed25519SeedLength));
        try
        {
            x25519Secret = SecureBuffer.CopyFrom(packed.Slice(1 + Ed25519SeedLength, X25519SecretLength));
        }
        catch
        {
            // If the second copy fails the first is disposed, so the caller never owns a
            // half-decoded pair.
            ed25519Seed.Dispose();
            throw;
        }
    }
}
