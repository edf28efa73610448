/*
 * Tests the item record that is encoded and then sealed with CipherEnvelope. The record is a
 * version byte followed by length fields, the metadata JSON, the password and an optional TOTP
 * secret. Encode refuses secrets or malformed JSON in the metadata and refuses oversized fields.
 * Open refuses any framing that does not account for every byte exactly.
 */
using System.Buffers.Binary;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Tests.Crypto;

public class ItemPlaintextTests
{
    [Fact]
    public void EncodeSealOpenRoundTrips()
    {
        using var key = SecureBuffer.Random(32);
        using var password = SecureBuffer.CopyFrom("hunter2"u8);
        using var totp = SecureBuffer.CopyFrom([1, 2, 3]);
        using var encoded = ItemPlaintext.Encode("{\"title\":\"mail\",\"notes\":\"n\"}"u8, password, totp);
        var envelope = CipherEnvelope.Seal(key, encoded.ReadOnlySpan, "aad"u8);

        using var item = ItemPlaintext.Open(CipherEnvelope.Open(key, envelope, "aad"u8));
        Assert.Equal("{\"title\":\"mail\",\"notes\":\"n\"}"u8.ToArray(), item.MetadataJson);
        Assert.Equal("hunter2"u8.ToArray(), item.Password.ReadOnlySpan.ToArray());
        Assert.Equal(new byte[] { 1, 2, 3 }, item.TotpSecret.ReadOnlySpan.ToArray());
    }

    [Fact]
    public void EmptyMetadataAndNoTotpGiveTheSevenByteMinimum()
    {
        using var password = SecureBuffer.Allocate(0);
        using var encoded = ItemPlaintext.Encode([], password);
        // With every field empty, the record is only the version byte and zeroed length fields,
        // seven bytes in all.
        Assert.Equal(new byte[] { ItemPlaintext.Version, 0, 0, 0, 0, 0, 0 }, encoded.ReadOnlySpan.ToArray());
        using var item = ItemPlaintext.Open(encoded.ReadOnlySpan);
        Assert.Empty(item.MetadataJson);
        Assert.Equal(0, item.TotpSecret.Length);
    }

    /// <summary>
    /// Metadata is refused when it holds a password key, even one nested inside another object. It
    /// is also refused for a totp_secret key or for JSON that does not parse, each time with
    /// InvalidOperationException.
    /// </summary>
    [Theory]
    [InlineData("{\"a\":{\"password\":\"x\"}}")]
    [InlineData("{\"totp_secret\":\"x\"}")]
    [InlineData("{\"a\":")]
    public void SecretsOrBrokenJsonInMetadataAreRefused(string json)
    {
        using var password = SecureBuffer.CopyFrom("p"u8);
        Assert.Throws<InvalidOperationException>(() => ItemPlaintext.Encode(System.Text.Encoding.UTF8.GetBytes(json), password));
    }

    [Fact]
    public void OversizeFieldsAreRefused()
    {
        using var password = SecureBuffer.CopyFrom("p"u8);
        // Each é is two UTF-8 bytes, so these 4097 characters make a notes value of 8194 bytes,
        // which Encode refuses.
        var notes = System.Text.Encoding.UTF8.GetBytes("{\"notes\":\"" + new string('é', 4097) + "\"}");
        Assert.Throws<InvalidOperationException>(() => ItemPlaintext.Encode(notes, password));
        using var longPassword = SecureBuffer.Allocate(ItemPlaintext.MaxPasswordLength + 1);
        // The password and TOTP length limits are argument checks and throw ArgumentException,
        // unlike the metadata checks.
        Assert.Throws<ArgumentException>(() => ItemPlaintext.Encode([], longPassword));
        using var longTotp = SecureBuffer.Allocate(ItemPlaintext.MaxTotpLength + 1);
        Assert.Throws<ArgumentException>(() => ItemPlaintext.Encode([], password, longTotp));
    }

    [Theory]
    [InlineData("trailing")]
    [InlineData("short")]
    [InlineData("version")]
    [InlineData("password-length")]
    public void OpenRefusesBadFraming(string fault)
    {
        using var password = SecureBuffer.CopyFrom("pw"u8);
        using var encoded = ItemPlaintext.Encode("{}"u8, password);
        byte[] record = encoded.ReadOnlySpan.ToArray();
        switch (fault)
        {
            case "trailing": record = [.. record, 0]; break;
            case "short": record = record[..6]; break;
            // Byte 0 holds the version, and 1 is not the value Encode writes.
            case "version": record[0] = 1; break;
            // The little-endian password length sits at offset 5. Claiming 100 bytes runs past the
            // end of a record that holds only "pw".
            case "password-length": BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(5), 100); break;
        }
        Assert.Throws<InvalidOperationException>(() => ItemPlaintext.Open(record));
    }
}
