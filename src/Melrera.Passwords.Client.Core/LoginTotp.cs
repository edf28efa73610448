using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// RFC 6238 Base32 TOTP material. Plain Base32 is a SHA-1/6 digit/30 second secret; otpauth:// and
/// pipe-separated algorithm/digit/period forms are canonicalized to an opaque stored value.
/// </summary>
public static class LoginTotp
{
    /// <summary>
    /// Upper bound on the UTF-8 size of a normalized value. TryNormalize fails rather than return
    /// anything longer.
    /// </summary>
    public const int MaxStoredBytes = 128;
    /// <summary>
    /// A character's index here is its 5-bit value, and both the encoder and the decoder rely on
    /// it.
    /// </summary>
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// Copies of this struct share one Secret array, so zeroing it through any copy clears the
    /// bytes for all of them.
    /// </summary>
    private readonly struct Parsed
    {
        public Parsed(byte[] secret, string algorithm, int digits, int period)
        {
            Secret = secret;
            Algorithm = algorithm;
            Digits = digits;
            Period = period;
        }

        public byte[] Secret { get; }
        public string Algorithm { get; }
        public int Digits { get; }
        public int Period { get; }
    }

    /// <summary>
    /// Returns false for unparsable input and also when CodeAt yields an empty code. The finally
    /// block wipes the secret even if hashing throws.
    /// </summary>
    public static bool TryCode(string? stored, DateTimeOffset now, out string code)
    {
        code = "";
        if (!TryParse(stored, out var parsed)) return false;
        try
        {
            code = CodeAt(parsed, now);
            return code.Length > 0;
        }
        finally { CryptographicOperations.ZeroMemory(parsed.Secret); }
    }

    /// <summary>
    /// The secret is wiped at once because only the period matters here. Unparsable input gives 0.
    /// With period 30 at Unix second 95 the remainder is 5, so 25 seconds remain. At an exact
    /// boundary it returns the full 30, not 0.
    /// </summary>
    public static int SecondsRemaining(string? stored, DateTimeOffset now)
    {
        if (!TryParse(stored, out var parsed)) return 0;
        CryptographicOperations.ZeroMemory(parsed.Secret);
        var period = parsed.Period;
        var remainder = (int)(now.ToUnixTimeSeconds() % period);
        return remainder == 0 ? period : period - remainder;
    }

    public static bool TryNormalize(string? input, out string stored)
    {
        stored = "";
        if (!TryParse(input, out var parsed)) return false;
        try
        {
            var secret = EncodeBase32(parsed.Secret);
            // The default SHA1/6/30 settings collapse to bare Base32, so "abcd efgh" becomes
            // "ABCDEFGH". Other settings keep all four fields, for example "ABCDEFGH|SHA256|8|60".
            stored = parsed.Algorithm == "SHA1" && parsed.Digits == 6 && parsed.Period == 30
                ? secret
                : secret + "|" + parsed.Algorithm + "|" + parsed.Digits.ToString(CultureInfo.InvariantCulture) + "|" +
                  parsed.Period.ToString(CultureInfo.InvariantCulture);
            // The canonical form is ASCII only, so its UTF-8 byte count equals its length.
            if (Encoding.UTF8.GetByteCount(stored) > MaxStoredBytes)
            {
                stored = "";
                return false;
            }
            return true;
        }
        finally { CryptographicOperations.ZeroMemory(parsed.Secret); }
    }

    /// <summary>
    /// Writes one character per 5 bits, without '=' padding. The output length is ceil(bits/5): 5
    /// bytes give (40+4)/5 = 8 characters, and 1 byte gives 12/5 = 2.
    /// </summary>
    internal static string EncodeBase32(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0) return "";
        var output = new char[(data.Length * 8 + 4) / 5];
        int buffer = 0, bits = 0, index = 0;
        foreach (var value in data)
        {
            // Older bits shift past the top of the int and are lost. Only the low "bits" bits are
            // ever read, so this does not matter.
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                output[index++] = Alphabet[(buffer >> bits) & 31];
            }
        }
        // The 1–4 leftover bits are padded with zeros on the right to form the last character.
        if (bits > 0) output[index++] = Alphabet[(buffer << (5 - bits)) & 31];
        return new string(output, 0, index);
    }

    private static string CodeAt(Parsed parsed, DateTimeOffset now)
    {
        // The counter is the number of whole periods since the Unix epoch, written as 8 big-endian
        // bytes.
        var step = now.ToUnixTimeSeconds() / parsed.Period;
        Span<byte> counter = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        Span<byte> hash = stackalloc byte[64];
        var length = Hash(parsed.Algorithm, parsed.Secret, counter, hash);
        // The low nibble of the last hash byte picks an offset from 0 to 15, so offset+3 is at
        // most 18 and stays inside even the 20-byte SHA-1 output. Masking the top bit gives a
        // non-negative 31-bit value.
        var offset = hash[length - 1] & 0x0F;
        var binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) |
                     (hash[offset + 2] << 8) | hash[offset + 3];
        // For 6 digits, power is 1,000,000. The D6 format keeps leading zeros, so a value of 42
        // becomes "000042".
        var power = 1;
        for (var i = 0; i < parsed.Digits; i++) power *= 10;
        var value = binary % power;
        CryptographicOperations.ZeroMemory(hash);
        return value.ToString("D" + parsed.Digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Fills the front of the 64-byte span and returns how many bytes the algorithm wrote. Any name
    /// other than SHA256 or SHA512 falls back to SHA-1.
    /// </summary>
    private static int Hash(string algorithm, ReadOnlySpan<byte> secret, ReadOnlySpan<byte> counter, Span<byte> hash) => algorithm switch
    {
        "SHA256" => (HMACSHA256.HashData(secret, counter, hash[..32]), 32).Item2,
        "SHA512" => (HMACSHA512.HashData(secret, counter, hash[..64]), 64).Item2,
        _ => (HMACSHA1.HashData(secret, counter, hash[..20]), 20).Item2,
    };

    private static bool TryParse(string? input, out Parsed parsed)
    {
        parsed = default;
        // Blank input and input over 2048 characters are rejected before trimming.
        if (string.IsNullOrWhiteSpace(input) || input.Length > 2048) return false;
        var value = input.Trim();
        if (value.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
            return TryParseUri(value, out parsed);

        var parts = value.Split('|');
        // A single part is a bare secret with the default settings. Otherwise exactly four parts
        // are needed, and NumberStyles.None refuses signs and spaces, so "-30" fails.
        if (parts.Length == 1) return TrySecret(parts[0], "SHA1", 6, 30, out parsed);
        if (parts.Length != 4 || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var digits) ||
            !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out var period)) return false;
        return TrySecret(parts[0], NormalizeAlgorithm(parts[1]), digits, period, out parsed);
    }

    private static bool TryParseUri(string text, out Parsed parsed)
    {
        parsed = default;
        // Only absolute otpauth URIs whose host is totp are accepted. Query keys other than the
        // four read below are ignored.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals("otpauth", StringComparison.OrdinalIgnoreCase) ||
            !uri.Host.Equals("totp", StringComparison.OrdinalIgnoreCase)) return false;
        var query = Query(uri);
        query.TryGetValue("secret", out var secret);
        query.TryGetValue("algorithm", out var algorithm);
        query.TryGetValue("digits", out var digitsText);
        query.TryGetValue("period", out var periodText);
        // A missing or blank digits or period value keeps its default of 6 or 30. A value that is
        // present but not numeric fails the parse. A missing secret reaches TrySecret as null and
        // is rejected there.
        var digits = 6;
        var period = 30;
        if (!string.IsNullOrWhiteSpace(digitsText) &&
            !int.TryParse(digitsText, NumberStyles.None, CultureInfo.InvariantCulture, out digits)) return false;
        if (!string.IsNullOrWhiteSpace(periodText) &&
            !int.TryParse(periodText, NumberStyles.None, CultureInfo.InvariantCulture, out period)) return false;
        return TrySecret(secret, NormalizeAlgorithm(algorithm), digits, period, out parsed);
    }

    private static bool TrySecret(string? secretText, string algorithm, int digits, int period, out Parsed parsed)
    {
        parsed = default;
        // Settings are checked before decoding, so invalid ones never produce secret bytes. An
        // unknown algorithm comes from NormalizeAlgorithm as a name outside the allowed three and
        // fails here.
        if (algorithm is not ("SHA1" or "SHA256" or "SHA512") || digits is < 6 or > 8 ||
            period is < 1 or > 120) return false;
        var secret = DecodeBase32(secretText);
        if (secret == null || secret.Length == 0) return false;
        parsed = new Parsed(secret, algorithm, digits, period);
        return true;
    }

    private static string NormalizeAlgorithm(string? algorithm) => string.IsNullOrWhiteSpace(algorithm)
        ? "SHA1"
        : algorithm.Trim().ToUpperInvariant() switch
        {
            "SHA1" or "SHA-1" => "SHA1",
            "SHA256" or "SHA-256" => "SHA256",
            "SHA512" or "SHA-512" => "SHA512",
            _ => "",
        };

    private static byte[]? DecodeBase32(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var clean = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Spaces, hyphens and '=' are skipped wherever they appear, and letters are
            // upper-cased, so grouped or lowercase secrets still decode.
            if (ch == ' ' || ch == '-' || ch == '=') continue;
            clean.Append(char.ToUpperInvariant(ch));
        }
        if (clean.Length == 0) return null;
        // The byte count is floor(chars*5/8). For example, 16 characters give 10 bytes, and 13
        // characters give 8 bytes with 1 bit left over.
        var output = new byte[clean.Length * 5 / 8];
        int buffer = 0, bits = 0, index = 0;
        foreach (var ch in clean.ToString())
        {
            var value = Alphabet.IndexOf(ch);
            if (value < 0)
            {
                CryptographicOperations.ZeroMemory(output);
                return null;
            }
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                if (index >= output.Length)
                {
                    CryptographicOperations.ZeroMemory(output);
                    return null;
                }
                output[index++] = (byte)((buffer >> bits) & 0xFF);
            }
        }
        // Leftover bits must be zero padding. A trailing character with set bits past the last
        // whole byte, such as a set final bit in a 13-character secret, is rejected.
        if (bits > 0 && ((buffer & ((1 << bits) - 1)) != 0 || index != output.Length))
        {
            CryptographicOperations.ZeroMemory(output);
            return null;
        }
        if (bits == 0 && index != output.Length)
        {
            CryptographicOperations.ZeroMemory(output);
            return null;
        }
        return output;
    }

    /// <summary>
    /// Keys match case-insensitively, and a later duplicate replaces an earlier one. A part with no
    /// '=' gets a blank value, which the callers treat as missing.
    /// </summary>
    private static Dictionary<string, string> Query(Uri uri)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var query = uri.Query;
        if (query.StartsWith('?')) query = query[1..];
        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = part.IndexOf('=');
            var key = Uri.UnescapeDataString(equals < 0 ? part : part[..equals]);
            var value = equals < 0 ? "" : Uri.UnescapeDataString(part[(equals + 1)..]);
            result[key] = value;
        }
        return result;
    }
}
