namespace Melrera.Passwords.Crypto;

/// <summary>Raw Ed25519 signing keypair.</summary>
public sealed class Ed25519KeyPair : IDisposable
{
    internal Ed25519KeyPair(SecureBuffer seed, SecureBuffer secretKey, byte[] publicKey)
    {
        // The pair takes ownership of both secret buffers; disposing the pair wipes them.
        Seed = seed;
        SecretKey = secretKey;
        PublicKey = publicKey;
    }

    /// <summary>32-byte Ed25519 seed (serialized into keybag).</summary>
    public SecureBuffer Seed { get; }

    /// <summary>64-byte libsodium secret key (MUST dispose after use).</summary>
    public SecureBuffer SecretKey { get; }

    /// <summary>32-byte Ed25519 public key.</summary>
    public byte[] PublicKey { get; }

    /// <inheritdoc />
    public void Dispose()
    {
        // The public key is a plain array and is not cleared; only the two secret buffers are
        // disposed.
        Seed.Dispose();
        SecretKey.Dispose();
    }
}

/// <summary>Raw X25519 keypair for ECDH.</summary>
public sealed class X25519KeyPair : IDisposable
{
    internal X25519KeyPair(SecureBuffer secretKey, byte[] publicKey)
    {
        SecretKey = secretKey;
        PublicKey = publicKey;
    }

    /// <summary>32-byte X25519 secret scalar (serialized into keybag).</summary>
    public SecureBuffer SecretKey { get; }

    /// <summary>32-byte X25519 public key.</summary>
    public byte[] PublicKey { get; }

    /// <inheritdoc />
    public void Dispose()
    {
        SecretKey.Dispose();
    }
}

/// <summary>Identity-key generation, signing, verification, and X25519 agreement helpers.</summary>
public static class IdentityKeys
{
    /// <summary>Generates an Ed25519 keypair from a fresh 32-byte seed.</summary>
    public static Ed25519KeyPair GenerateEd25519()
    {
        using SecureBuffer seed = SecureBuffer.Random(SodiumInterop.CryptoSignSeedBytes);
        // The helper copies the seed, so the random seed can be disposed here while the pair keeps
        // its own copy.
        return FromEd25519Seed(seed);
    }

    /// <summary>Builds an Ed25519 keypair from an existing 32-byte seed.</summary>
    public static Ed25519KeyPair FromEd25519Seed(SecureBuffer seed)
    {
        ArgumentNullException.ThrowIfNull(seed);

        byte[] publicKey = new byte[SodiumInterop.CryptoSignPublicKeyBytes];
        SecureBuffer secret = SecureBuffer.Allocate(SodiumInterop.CryptoSignSecretKeyBytes);
        try
        {
            // libsodium fills a 64-byte secret key and the 32-byte public key from the 32-byte
            // seed.
            SodiumInterop.SignSeedKeypair(seed.ReadOnlySpan, publicKey, secret.Span);

            // A copy is taken so the pair owns a seed independent of the caller's buffer, which
            // the caller still disposes.
            SecureBuffer seedCopy = SecureBuffer.CopyFrom(seed.ReadOnlySpan);
            return new Ed25519KeyPair(seedCopy, secret, publicKey);
        }
        catch
        {
            // Only the secret is disposed here; if the seed copy fails the pair was never built.
            secret.Dispose();
            throw;
        }
    }

    /// <summary>Extracts the 32-byte seed from an existing libsodium Ed25519 secret key.</summary>
    public static SecureBuffer SeedFromSecretKey(SecureBuffer secretKey)
    {
        ArgumentNullException.ThrowIfNull(secretKey);

        SecureBuffer seed = SecureBuffer.Allocate(SodiumInterop.CryptoSignSeedBytes);
        try
        {
            // Recovers the 32-byte seed that the keybag stores from the 64-byte libsodium secret
            // key.
            SodiumInterop.SignSecretKeyToSeed(secretKey.ReadOnlySpan, seed.Span);
            return seed;
        }
        catch
        {
            seed.Dispose();
            throw;
        }
    }

    /// <summary>Returns a detached Ed25519 signature.</summary>
    public static byte[] Sign(SecureBuffer secretKey, ReadOnlySpan<byte> message)
    {
        ArgumentNullException.ThrowIfNull(secretKey);
        byte[] signature = new byte[SodiumInterop.CryptoSignBytes];
        SodiumInterop.SignDetached(secretKey.ReadOnlySpan, message, signature);
        return signature;
    }

    /// <summary>Verifies a detached Ed25519 signature.</summary>
    public static bool Verify(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        // Returns false rather than throwing on a bad signature, so callers must check the result.
        return SodiumInterop.VerifyDetached(publicKey, message, signature);
    }

    /// <summary>Generates an X25519 keypair from a fresh 32-byte secret scalar.</summary>
    public static X25519KeyPair GenerateX25519()
    {
        using SecureBuffer secret = SecureBuffer.Random(SodiumInterop.CryptoScalarmultCurve25519ScalarBytes);
        return FromX25519SecretKey(secret);
    }

    /// <summary>Builds an X25519 keypair from an existing secret scalar.</summary>
    public static X25519KeyPair FromX25519SecretKey(SecureBuffer secretKey)
    {
        ArgumentNullException.ThrowIfNull(secretKey);

        // The public key is derived before the copy, so a bad scalar fails before any secret
        // buffer is allocated.
        byte[] publicKey = X25519PublicFromSecret(secretKey.ReadOnlySpan);
        // The pair owns its own copy; the caller keeps ownership of the buffer passed in.
        SecureBuffer secret = SecureBuffer.CopyFrom(secretKey.ReadOnlySpan);
        return new X25519KeyPair(secret, publicKey);
    }

    /// <summary>Derives an X25519 public key from a 32-byte secret scalar.</summary>
    public static byte[] X25519PublicFromSecret(ReadOnlySpan<byte> secretKey)
    {
        byte[] publicKey = new byte[SodiumInterop.CryptoScalarmultCurve25519Bytes];
        SodiumInterop.ScalarmultBase(secretKey, publicKey);
        return publicKey;
    }

    /// <summary>
    /// X25519 raw scalarmult. Returns 32 bytes; MUST be consumed by HKDF before any use.
    /// </summary>
    public static SecureBuffer X25519(SecureBuffer secretKey, ReadOnlySpan<byte> publicKey)
    {
        ArgumentNullException.ThrowIfNull(secretKey);

        SecureBuffer shared = SecureBuffer.Allocate(SodiumInterop.CryptoScalarmultCurve25519Bytes);
        try
        {
            // The raw shared point is not uniform key material, hence the HKDF requirement stated
            // above.
            SodiumInterop.Scalarmult(secretKey.ReadOnlySpan, publicKey, shared.Span);
            return shared;
        }
        catch
        {
            shared.Dispose();
            throw;
        }
    }
}
