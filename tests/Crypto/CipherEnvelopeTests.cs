/*
 * Exercises the authenticated envelope format, HKDF, Argon2id key derivation and the AAD builder
 * against fixed vectors and damaged inputs. Seal returns a byte array that Open turns back into a
 * SecureBuffer only when the key, the envelope bytes and the AAD all match. Each rejected envelope
 * surfaces as CryptographicException.
 */
using System.Security.Cryptography;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Tests.Crypto;

public class CipherEnvelopeTests
{
    [Fact]
    public void SealThenOpenRoundTrips()
    {
        using var key = SecureBuffer.CopyFrom(RandomNumberGenerator.GetBytes(32));
        var env = CipherEnvelope.Seal(key, "hello"u8, "aad"u8);
        // Overhead is the fixed number of bytes Seal adds around the plaintext, so the 5-byte
        // "hello" must come out as exactly Overhead + 5.
        Assert.Equal(CipherEnvelope.Overhead + 5, env.Length);
        using var opened = CipherEnvelope.Open(key, env, "aad"u8);
        Assert.Equal("hello"u8.ToArray(), opened.ReadOnlySpan.ToArray());
    }

    [Fact]
    public void OpenAcceptsTheXChaChaDraftVector()
    {
        // draft-irtf-cfrg-xchacha-03, A.3.1.
        using var key = SecureBuffer.CopyFrom(Convert.FromHexString("808182838485868788898a8b8c8d8e8f909192939495969798999a9b9c9d9e9f"));
        // The two leading 1 bytes are the version and algorithm header that Seal writes. The rest
        // is the vector's nonce, ciphertext and tag, joined in the order Open expects.
        byte[] env = [1, 1, .. Convert.FromHexString(
            "404142434445464748494a4b4c4d4e4f5051525354555657" +
            "bd6d179d3e83d43b9576579493c0e939572a1700252bfaccbed2902c21396cbb731c7f1b0b4aa6440bf3a82f4eda7e39ae64c6708c54c216cb96b72e1213b4522f8c9ba40db5d945b11b69b982c1bb9e3f3fac2bc369488f76b2383565d3fff921f9664c97637da9768812f615c68b13b52e" +
            "c0875924c1c7987947deafd8780acf49")];
        // The vector's tag can only verify if Open authenticates exactly the AAD passed in, with
        // no header bytes mixed into it.
        using var opened = CipherEnvelope.Open(key, env, Convert.FromHexString("50515253c0c1c2c3c4c5c6c7"));
        Assert.Equal("Ladies and Gentlemen of the class of '99: If I could offer you only one tip for the future, sunscreen would be it."u8.ToArray(),
            opened.ReadOnlySpan.ToArray());
    }

    [Theory]
    [InlineData("tampered")]
    [InlineData("truncated")]
    [InlineData("version")]
    [InlineData("alg")]
    public void OpenRefusesAlteredEnvelopes(string fault)
    {
        using var key = SecureBuffer.Random(32);
        var env = CipherEnvelope.Seal(key, "secret"u8, "aad"u8);
        switch (fault)
        {
            case "tampered": env[^1] ^= 1; break;
            // Cutting to Overhead - 1 bytes leaves less than even an empty plaintext's envelope,
            // so Open must reject it on length alone.
            case "truncated": env = env[..(CipherEnvelope.Overhead - 1)]; break;
            // Bytes 0 and 1 hold the version and algorithm, and a fresh seal writes 1 in each, so
            // 2 is an unknown value that must be refused.
            case "version": env[0] = 2; break;
            case "alg": env[1] = 2; break;
        }
        Assert.Throws<CryptographicException>(() => CipherEnvelope.Open(key, env, "aad"u8.ToArray()));
    }

    [Fact]
    public void SealRefusesAShortKey()
    {
        using var key = SecureBuffer.Random(31);
        Assert.Throws<ArgumentException>(() => CipherEnvelope.Seal(key, "x"u8, default));
    }

    [Fact]
    public void HkdfMatchesRfc5869Case1()
    {
        using var ikm = SecureBuffer.CopyFrom(Convert.FromHexString("0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b"));
        // Expand is handed raw input keying material and a salt, so agreeing with the RFC output
        // means it runs the extract step as well as the expansion to 42 bytes.
        using var okm = Hkdf.Expand(ikm, Convert.FromHexString("000102030405060708090a0b0c"), Convert.FromHexString("f0f1f2f3f4f5f6f7f8f9"), 42);
        Assert.Equal("3cb25f25faacd57a90434f64d0362f2a2d2d0a90cf1a5a4c5db02d56ecc4c5bf34007208d5b887185865", Convert.ToHexStringLower(okm.ReadOnlySpan));
        Assert.Throws<ArgumentOutOfRangeException>(() => Hkdf.Expand(ikm, default, default, 0));
    }

    [Fact]
    public void DeriveMkIsArgon2idWithTheStoredParameters()
    {
        // Reference value from an independent Argon2id (t=3, m=128 MiB, p=1, 32 bytes).
        using var mk = Argon2.DeriveMk("correct horse battery staple"u8, Convert.FromHexString("000102030405060708090a0b0c0d0e0f"));
        Assert.Equal("04bcda12921de9eb356711dc2c45129dc5f56b330f232cbbb683f5dd83a0736c", Convert.ToHexStringLower(mk.ReadOnlySpan));
        Assert.Throws<ArgumentException>(() => Argon2.DeriveMk("pw"u8, new byte[15]));
    }

    [Fact]
    public void AadLayoutIsPrefixTagIdsAndLittleEndianEpoch()
    {
        var id = Guid.Parse("00112233-4455-6677-8899-aabbccddeeff");
        var vault = Guid.Parse("ffeeddcc-bbaa-9988-7766-554433221100");
        // Traced result: the shared prefix, then 0x1f between fields, then the tag. Each Guid
        // appears in the byte order of its text form rather than Guid.ToByteArray's swapped
        // layout. The epoch 0x01020304 is written little-endian as 04 03 02 01, and the trailing
        // 0xEE is appended with no separator.
        var aad = Aad.Build(Aad.Keybag, id, 0x01020304, vault, [0xEE]);
        Assert.Equal("6d656c726572612f7631" + "1f" + "6b6579626167" + "1f" + "00112233445566778899aabbccddeeff" + "1f" + "04030201"
            + "1f" + "ffeeddccbbaa99887766554433221100" + "ee", Convert.ToHexStringLower(aad));
    }
}
