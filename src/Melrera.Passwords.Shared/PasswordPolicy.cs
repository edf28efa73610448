/*
 * Enforces a minimum master-password length counted in UTF-8 bytes; the string overload encodes,
 * delegates to the span check, then zeroes its copy.
 */
namespace Melrera.Passwords.Shared;

public static class PasswordPolicy
{
    public const int MinUtf8Bytes = 12;
    public const int RecommendedUtf8Bytes = 15;

    /// <summary>Master password and vault unlock: at least 12 UTF-8 bytes (15 or more is recommended).</summary>
    public static bool TryValidate(ReadOnlySpan<byte> utf8, out string error)
    {
        // Byte count, not characters: four three-byte characters give 12 bytes and pass.
        if (utf8.Length < MinUtf8Bytes)
        {
            error = $"Use at least {MinUtf8Bytes} characters (15 or more is recommended).";
            return false;
        }

        error = "";
        return true;
    }

    public static bool TryValidateUtf8String(string? value, out string error)
    {
        if (string.IsNullOrEmpty(value))
        {
            error = $"Use at least {MinUtf8Bytes} characters (15 or more is recommended).";
            return false;
        }

        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        try
        {
            return TryValidate(bytes, out error);
        }
        finally
        {
            // In finally, so the encoded bytes are wiped whatever the check returns.
            Array.Clear(bytes);
        }
    }
}
