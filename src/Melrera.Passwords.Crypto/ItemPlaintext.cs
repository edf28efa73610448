/*
 * Packs an item's metadata JSON, password and TOTP secret into one versioned byte record for AEAD
 * sealing, and parses such a record back. The layout is a version byte followed by three fields,
 * each behind a little-endian u16 length: metadata JSON, then password, then TOTP secret. Encode
 * writes the record into a SecureBuffer. Open parses it into an ItemPlaintext that owns its own
 * copies of the password and TOTP bytes and a plain array of the JSON. Metadata is checked both
 * when encoding and when parsing: a size cap, JSON well-formedness, banned property names and a
 * cap on notes. Dispose releases the password and TOTP buffers, but not MetadataJson.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace Melrera.Passwords.Crypto;

/// <summary>Versioned item plaintext layout (Wire spec §6.2).</summary>
public sealed class ItemPlaintext : IDisposable
{
    /// <summary>Current plaintext layout version.</summary>
    public const byte Version = 2;

    /// <summary>V2 password byte cap.</summary>
    public const int MaxPasswordLength = 1024;

    /// <summary>Raw TOTP secret byte ceiling.</summary>
    public const int MaxTotpLength = 128;

    /// <summary>Non-secret metadata JSON ceiling.</summary>
    public const int MaxJsonLength = 32 * 1024;

    /// <summary>UTF-8 notes byte ceiling.</summary>
    public const int MaxNotesLength = 8 * 1024;

    private ItemPlaintext(byte[] metadataJson, SecureBuffer password, SecureBuffer totpSecret)
    {
        MetadataJson = metadataJson;
        Password = password;
        TotpSecret = totpSecret;
    }

    /// <summary>Non-secret encrypted metadata. Never contains password or TOTP secret.</summary>
    public byte[] MetadataJson { get; }

    /// <summary>Password bytes.</summary>
    public SecureBuffer Password { get; }

    /// <summary>Raw TOTP secret bytes; may be empty.</summary>
    public SecureBuffer TotpSecret { get; }

    /// <summary>Encodes the versioned framing in protected memory before AEAD sealing.</summary>
    public static SecureBuffer Encode(ReadOnlySpan<byte> metadataJson, SecureBuffer password, SecureBuffer? totpSecret = null)
    {
        ArgumentNullException.ThrowIfNull(password);
        ValidateMetadata(metadataJson);
        if (password.Length > MaxPasswordLength)
            throw new ArgumentException("Password exceeds 1 KiB.", nameof(password));

        // A null TOTP secret is encoded as a zero-length field, so parsing that record later gives
        // an empty TotpSecret rather than null.
        int totpLength = totpSecret?.Length ?? 0;
        if (totpLength > MaxTotpLength)
            throw new ArgumentException($"TOTP secret exceeds {MaxTotpLength} bytes.", nameof(totpSecret));

        // For example, 10 bytes of JSON, a 12-byte password and a 20-byte TOTP secret give
        // 1+2+10+2+12+2+20 = 49 bytes. The u16 casts below cannot wrap, because each cap (32768,
        // 1024, 128) fits in 65535.
        int total = 1 + 2 + metadataJson.Length + 2 + password.Length + 2 + totpLength;
        SecureBuffer output = SecureBuffer.Allocate(total);
        Span<byte> span = output.Span;
        span[0] = Version;
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(1, 2), (ushort)metadataJson.Length);
        int offset = 3;
        metadataJson.CopyTo(span[offset..]);
        offset += metadataJson.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(offset, 2), (ushort)password.Length);
        offset += 2;
        password.ReadOnlySpan.CopyTo(span[offset..]);
        offset += password.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(offset, 2), (ushort)totpLength);
        offset += 2;
        if (totpSecret is not null)
            totpSecret.ReadOnlySpan.CopyTo(span[offset..]);
        return output;
    }

    /// <summary>Opens versioned plaintext from opaque bytes after AEAD unwrapping.</summary>
    public static ItemPlaintext Open(ReadOnlySpan<byte> record) => Parse(record);

    /// <summary>Opens from a protected <c>open()</c> result and zeros the consumed AEAD buffer.</summary>
    public static ItemPlaintext Open(SecureBuffer aeadOutput)
    {
        ArgumentNullException.ThrowIfNull(aeadOutput);
        try
        {
            // Parse copies everything it keeps, so the input buffer can be disposed afterwards
            // without affecting the result.
            return Parse(aeadOutput.ReadOnlySpan);
        }
        finally
        {
            // This runs on both success and failure, so the decrypted buffer is freed even when
            // parsing throws.
            aeadOutput.Dispose();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Password.Dispose();
        TotpSecret.Dispose();
    }

    private static ItemPlaintext Parse(ReadOnlySpan<byte> record)
    {
        // Seven bytes is the smallest valid record: the version byte plus three 2-byte length
        // prefixes, with all fields empty.
        if (record.Length < 7) throw new InvalidOperationException("Item plaintext is truncated.");
        if (record[0] != Version) throw new InvalidOperationException("Unsupported item plaintext version.");
        ushort jsonLength = BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(1, 2));
        int offset = 3;
        // The extra 2 makes sure the password length prefix is present before it is read.
        if (offset + jsonLength + 2 > record.Length) throw new InvalidOperationException("Item plaintext JSON is truncated.");
        ReadOnlySpan<byte> json = record.Slice(offset, jsonLength);
        offset += jsonLength;
        ValidateMetadata(json);
        ushort passwordLength = BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(offset, 2));
        offset += 2;
        // As with the JSON check, this also reserves the 2-byte TOTP length prefix that follows.
        if (passwordLength > MaxPasswordLength || offset + passwordLength + 2 > record.Length)
            throw new InvalidOperationException("Item plaintext password is truncated or too large.");
        ReadOnlySpan<byte> passwordBytes = record.Slice(offset, passwordLength);
        offset += passwordLength;
        ushort totpLength = BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(offset, 2));
        offset += 2;
        // The TOTP field must end exactly at the end of the record, so any trailing bytes are
        // rejected.
        if (totpLength > MaxTotpLength || offset + totpLength != record.Length)
            throw new InvalidOperationException("Item plaintext TOTP field is truncated, too large, or has trailing data.");
        ReadOnlySpan<byte> totpBytes = record.Slice(offset, totpLength);

        SecureBuffer password = SecureBuffer.CopyFrom(passwordBytes);
        try
        {
            SecureBuffer totp = SecureBuffer.CopyFrom(totpBytes);
            // If copying the TOTP bytes or building the object fails, the catch disposes the
            // password copy made just above.
            return new ItemPlaintext(json.ToArray(), password, totp);
        }
        catch
        {
            password.Dispose();
            throw;
        }
    }

    private static void ValidateMetadata(ReadOnlySpan<byte> json)
    {
        // This size error is an ArgumentException on both the encode and parse paths, unlike the
        // InvalidOperationException used for other parse errors.
        if (json.Length > MaxJsonLength)
            throw new ArgumentException("Item metadata JSON exceeds 32 KiB.");
        // Empty metadata is allowed and is encoded as a zero length.
        if (json.IsEmpty)
            return;
        try
        {
            Utf8JsonReader reader = new(json);
            while (reader.Read())
            {
                // The reader walks the whole document, so banned names are caught at any nesting
                // depth.
                if (reader.TokenType != JsonTokenType.PropertyName) continue;
                if (reader.ValueTextEquals("password"u8) || reader.ValueTextEquals("totp_secret"u8))
                    throw new InvalidOperationException("Item metadata must not contain password or totp_secret.");
                bool isNotes = reader.ValueTextEquals("notes"u8);
                // This moves to the property's value. The notes cap applies only when that value
                // is a string.
                if (!reader.Read()) throw new InvalidOperationException("Item metadata JSON is truncated.");
                if (isNotes && reader.TokenType is JsonTokenType.String)
                {
                    string? notes = reader.GetString();
                    // The cap is measured in UTF-8 bytes, not characters.
                    if (notes is not null && Encoding.UTF8.GetByteCount(notes) > MaxNotesLength)
                        throw new InvalidOperationException("Item notes exceed 8 KiB.");
                }
            }
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException("Item metadata is not valid JSON.", exception);
        }
    }
}
