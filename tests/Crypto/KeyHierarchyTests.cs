/*
 * Covers the key hierarchy. A master key or a recovery key, each with a salt, yields a wrapping
 * key, and each wrapping key seals the same AUS. The AUS with a user id then derives the key that
 * seals the keybag of identity keys. Wraps open only with their own key, user and Open method.
 * RotateAus produces all three envelopes for a new AUS.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Tests.Crypto;

public class KeyHierarchyTests
{
    /// <summary>
    /// One random user id is shared by every test in the class, and a fresh Guid is used wherever a
    /// different user is needed.
    /// </summary>
    private static readonly Guid User = Guid.NewGuid();

    [Fact]
    public void AusWrapsOpenOnlyOnTheirOwnPathAndUser()
    {
        using var mk = SecureBuffer.Random(32);
        using var rk = SecureBuffer.Random(32);
        var salt = KeyHierarchy.CreateSalt();
        using var wkPw = KeyHierarchy.DeriveWkPassword(mk, salt);
        using var wkRk = KeyHierarchy.DeriveWkRecovery(rk, salt);
        using var aus = KeyHierarchy.CreateAus();

        var pw = KeyHierarchy.SealAusWrapPassword(aus, wkPw, User);
        var rec = KeyHierarchy.SealAusWrapRecovery(aus, wkRk, User);
        Assert.Equal(KeyHierarchy.AusWrapEnvelopeLength, pw.Length);
        using (var opened = KeyHierarchy.OpenAusWrapPassword(wkPw, pw, User))
            Assert.Equal(aus.ReadOnlySpan.ToArray(), opened.ReadOnlySpan.ToArray());
        using (var opened = KeyHierarchy.OpenAusWrapRecovery(wkRk, rec, User))
            Assert.Equal(aus.ReadOnlySpan.ToArray(), opened.ReadOnlySpan.ToArray());

        // A different user id fails authentication, so the user id is part of what the wrap
        // authenticates, not only the key.
        Assert.Throws<CryptographicException>(() => KeyHierarchy.OpenAusWrapPassword(wkPw, pw, Guid.NewGuid()));
        Assert.Throws<CryptographicException>(() => KeyHierarchy.OpenAusWrapPassword(wkRk, pw, User));
        // Same key on the other path: the AAD tag keeps a password wrap from passing as a recovery wrap.
        Assert.Throws<CryptographicException>(() => KeyHierarchy.OpenAusWrapRecovery(wkPw, pw, User));
        Assert.Throws<ArgumentException>(() => KeyHierarchy.DeriveWkPassword(mk, new byte[8]));
    }

    [Fact]
    public void KeybagSealsUnderTheAusWrapKeyAndDecodes()
    {
        using var ed = IdentityKeys.GenerateEd25519();
        using var x = IdentityKeys.GenerateX25519();
        using var aus = KeyHierarchy.CreateAus();
        // The keybag key comes from the AUS and the user id, so the same AUS gives another user a
        // different key, as the last check in this test shows.
        using var wk = KeyHierarchy.DeriveWk(aus, User);
        using var body = KeybagCodec.Encode(ed.Seed.ReadOnlySpan, x.SecretKey.ReadOnlySpan);
        var envelope = KeyHierarchy.SealKeybag(body.ReadOnlySpan, wk, User);
        Assert.Equal(KeyHierarchy.KeybagEnvelopeLength, envelope.Length);

        using var opened = KeyHierarchy.OpenKeybag(wk, envelope, User, KeybagCodec.BodyLength);
        KeybagCodec.Decode(opened.ReadOnlySpan, out var seed, out var secret);
        using (seed)
        using (secret)
        {
            Assert.Equal(ed.Seed.ReadOnlySpan.ToArray(), seed.ReadOnlySpan.ToArray());
            Assert.Equal(x.SecretKey.ReadOnlySpan.ToArray(), secret.ReadOnlySpan.ToArray());
        }
        // The body is a version byte, the 32-byte Ed25519 seed and the 32-byte X25519 secret. So
        // offset 1 + 32 + 32 = 65 starts a big-endian Unix-seconds creation time, set when Encode
        // ran.
        var created = BinaryPrimitives.ReadInt64BigEndian(opened.ReadOnlySpan[65..]);
        Assert.InRange(created, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        // Keeping fewer bytes than were written leaves non-zero "padding".
        Assert.Throws<CryptographicException>(() => KeyHierarchy.OpenKeybag(wk, envelope, User, 10));
        using var otherWk = KeyHierarchy.DeriveWk(aus, Guid.NewGuid());
        Assert.Throws<CryptographicException>(() => KeyHierarchy.OpenKeybag(otherWk, envelope, User, KeybagCodec.BodyLength));
    }

    [Fact]
    public void SubkeysOfOneSecretAreDomainSeparated()
    {
        using var key = SecureBuffer.Random(32);
        using var wk = KeyHierarchy.DeriveWk(key, User);
        using var again = KeyHierarchy.DeriveWk(key, User);
        using var skSql = KeyHierarchy.DeriveSkSql(key, User);
        using var hk = KeyHierarchy.DeriveVaultHk(key, User);
        // The user's RFC 4122 bytes serve as the 16-byte salt, so DeriveWkPassword can join the
        // comparison on the same key.
        using var wkPw = KeyHierarchy.DeriveWkPassword(key, Uuid.ToRfc4122(User));
        Assert.Equal(wk.ReadOnlySpan.ToArray(), again.ReadOnlySpan.ToArray());
        // Five distinct hex strings mean no two derivations collide and none of them simply
        // returns the input key.
        Assert.Equal(5, new[] { wk, skSql, hk, wkPw, key }.Select(b => Convert.ToHexString(b.ReadOnlySpan)).Distinct().Count());
    }

    /// <summary>
    /// 72 bytes is one short of 65 + 8 for the timestamp. 73 bytes with version 2 is full length
    /// but carries an unknown version.
    /// </summary>
    [Theory]
    [InlineData(72, 1)]
    [InlineData(73, 2)]
    public void KeybagDecodeRefusesShortOrUnknownBodies(int length, byte version)
    {
        var packed = new byte[length];
        packed[0] = version;
        Assert.Throws<CryptographicException>(() => KeybagCodec.Decode(packed, out _, out _));
    }

    [Fact]
    public void RotateAusReWrapsForTheNewSecret()
    {
        using var wkPw = SecureBuffer.Random(32);
        using var wkRk = SecureBuffer.Random(32);
        using var newAus = KeyHierarchy.CreateAus();
        byte[] keybag = [1, 2, 3];

        // Only the AUS changes. The same password and recovery wrapping keys seal it again, and
        // the keybag plaintext is sealed under the key derived from the new AUS.
        var result = KeyHierarchy.RotateAus(newAus, wkPw, wkRk, keybag, User);

        using (var aus = KeyHierarchy.OpenAusWrapPassword(wkPw, result.AusWrapPassword, User))
            Assert.Equal(newAus.ReadOnlySpan.ToArray(), aus.ReadOnlySpan.ToArray());
        using (var aus = KeyHierarchy.OpenAusWrapRecovery(wkRk, result.AusWrapRecovery, User))
            Assert.Equal(newAus.ReadOnlySpan.ToArray(), aus.ReadOnlySpan.ToArray());
        using var wk = KeyHierarchy.DeriveWk(newAus, User);
        using var bag = KeyHierarchy.OpenKeybag(wk, result.KeybagEnvelope, User, keybag.Length);
        Assert.Equal(keybag, bag.ReadOnlySpan.ToArray());
    }
}
