using System.Security.Cryptography;

namespace Melrera.Passwords.Shared;

/// <summary>UUID helpers. New IDs are v7 (timestamp-ordered). The raw form (<c>BYTEA(16)</c>) is the RFC 4122 encoding.</summary>
public static class Ids
{
    /// <summary>A new UUIDv7: 48-bit Unix-ms timestamp, version <c>0111</c>, RFC 4122 variant <c>10</c>.</summary>
    public static Guid NewUuidV7()
    {
        Span<byte> b = stackalloc byte[16];
        // Starting from random bytes leaves 74 random bits after the timestamp, version and
        // variant overwrite their fields.
        RandomNumberGenerator.Fill(b);
        // Only the low 48 bits are kept; two IDs in the same millisecond are ordered randomly, not
        // by creation.
        var ms = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        b[0] = (byte)(ms >> 40); b[1] = (byte)(ms >> 32); b[2] = (byte)(ms >> 24);
        b[3] = (byte)(ms >> 16); b[4] = (byte)(ms >> 8);  b[5] = (byte)ms;
        b[6] = (byte)((b[6] & 0x0F) | 0x70);   // ver 0111
        b[8] = (byte)((b[8] & 0x3F) | 0x80);   // RFC 4122 variant
        // The big-endian constructor keeps the timestamp bytes first, so the raw byte order sorts
        // by time.
        return new Guid(b, bigEndian: true);
    }

    /// <summary>True if the value is a UUIDv7 (version nibble 7, RFC 4122 variant).</summary>
    public static bool IsUuidV7(Guid id)
    {
        Span<byte> b = stackalloc byte[16];
        // This only checks the version and variant bits; any value with those bits set passes,
        // whether or not its timestamp is plausible.
        if (!id.TryWriteBytes(b, bigEndian: true, out var w) || w != 16) return false;
        return (b[6] & 0xF0) == 0x70 && (b[8] & 0xC0) == 0x80;
    }

    /// <summary>The 16 raw bytes of a GUID in RFC 4122 (big-endian) order.</summary>
    public static byte[] GetRaw(Guid id)
    {
        var b = new byte[16];
        if (!id.TryWriteBytes(b, bigEndian: true, out var w) || w != 16) throw new InvalidOperationException("Failed to write GUID as RFC 4122 bytes.");
        return b;
    }

    /// <summary>A GUID from 16 raw bytes in RFC 4122 (big-endian) order.</summary>
    public static Guid FromRaw(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != 16) throw new ArgumentException("UUIDs are 16 raw bytes.", nameof(bytes));
        return new Guid(bytes, bigEndian: true);
    }
}
