/*
 * Converts a 32-byte recovery key to and from text. ToGroupedHex writes uppercase hex with a space
 * after every four digits. TryParseUtf8 accepts either the 32 raw bytes or 64 hex digits, which
 * may be separated by tabs, newlines, spaces or dashes, and returns the key in a SecureBuffer.
 */
using System.Security.Cryptography;

namespace Melrera.Passwords.Crypto;

/// <summary>32-byte recovery key format: 64-character hex, optionally grouped (wire spec §5.5).</summary>
public static class RecoveryKeyFormat
{
    /// <summary>Raw recovery key length.</summary>
    public const int ByteLength = 32;

    /// <summary>Unwrapped hex character count.</summary>
    public const int HexLength = 64;

    /// <summary>Converts raw key bytes to uppercase hex grouped as <c>XXXX XXXX …</c>.</summary>
    public static string ToGroupedHex(ReadOnlySpan<byte> key)
    {
        if (key.Length != ByteLength)
            throw new ArgumentException("Recovery key must be 32 bytes.", nameof(key));

        string hex = Convert.ToHexString(key);
        // This reserves 64 digits plus 16 separator slots. Only 15 spaces are written, so the
        // string is cut at offset, giving 79 characters.
        char[] grouped = new char[hex.Length + hex.Length / 4];
        int offset = 0;
        for (int i = 0; i < hex.Length; i++)
        {
            if (i > 0 && i % 4 == 0)
                grouped[offset++] = ' ';
            grouped[offset++] = hex[i];
        }

        return new string(grouped, 0, offset);
    }

    /// <summary>
    /// Parses pasted recovery material: either 32 raw bytes or 64 hex characters
    /// (whitespace and dash separators allowed).
    /// </summary>
    public static bool TryParseUtf8(ReadOnlySpan<byte> utf8, out SecureBuffer? key)
    {
        key = null;
        if (utf8.IsEmpty)
            return false;

        // A 32-byte input made entirely of hex digits is read as hex text instead. It then has
        // only 32 digits, fails the 64-digit check and returns false.
        if (utf8.Length == ByteLength && !LooksLikeHex(utf8))
        {
            key = SecureBuffer.CopyFrom(utf8);
            return true;
        }

        Span<char> hexChars = stackalloc char[HexLength];
        int count = 0;
        foreach (byte b in utf8)
        {
            if (IsWhitespaceOrSeparator(b))
                continue;
            // The count is checked before storing, so a 65th digit returns false instead of
            // writing past the 64-char stack buffer.
            if (count >= HexLength || !IsHex(b))
                return false;
            hexChars[count++] = (char)b;
        }

        if (count != HexLength)
            return false;

        byte[] raw = Convert.FromHexString(hexChars);
        try
        {
            key = SecureBuffer.CopyFrom(raw);
            return true;
        }
        finally
        {
            // The temporary heap array is zeroed after its bytes are copied into the SecureBuffer,
            // even if that copy throws.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    private static bool LooksLikeHex(ReadOnlySpan<byte> utf8)
    {
        foreach (byte b in utf8)
        {
            if (!IsHex(b))
                return false;
        }

        return true;
    }

    private static bool IsWhitespaceOrSeparator(byte b) =>
        b is (byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)' ' or (byte)'-';

    private static bool IsHex(byte b) =>
        b is >= (byte)'0' and <= (byte)'9' or >= (byte)'a' and <= (byte)'f' or >= (byte)'A' and <= (byte)'F';
}
