/*
 * Checks how a 32-byte recovery key is shown as grouped hex. It also checks how the key is read
 * back from entered UTF-8, which may be hex with loose separators or the 32 raw key bytes.
 */
using System.Text;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Tests.Crypto;

public class RecoveryKeyFormatTests
{
    private static readonly byte[] Key = Convert.FromHexString("00112233445566778899AABBCCDDEEFF0123456789ABCDEFFEDCBA9876543210");

    [Fact]
    public void GroupedHexParsesBack()
    {
        var shown = RecoveryKeyFormat.ToGroupedHex(Key);
        // Sixteen groups of four uppercase hex digits, separated by single spaces.
        Assert.Equal("0011 2233 4455 6677 8899 AABB CCDD EEFF 0123 4567 89AB CDEF FEDC BA98 7654 3210", shown);
        Assert.True(RecoveryKeyFormat.TryParseUtf8(Encoding.UTF8.GetBytes(shown), out var parsed));
        using (parsed)
            Assert.Equal(Key, parsed!.ReadOnlySpan.ToArray());
        Assert.Throws<ArgumentException>(() => RecoveryKeyFormat.ToGroupedHex(Key[..31]));
    }

    /// <summary>
    /// Dashes, spaces, tabs and CR LF are skipped and lowercase is accepted. Input with 63 or 65
    /// digits, or with a non-hex character, fails.
    /// </summary>
    [Theory]
    [InlineData("00112233-44556677-8899aabb-ccddeeff\r\n0123456789abcdef fedcba98\t76543210", true)]
    [InlineData("", false)]
    [InlineData("00112233445566778899AABBCCDDEEFF0123456789ABCDEFFEDCBA987654321", false)]
    [InlineData("00112233445566778899AABBCCDDEEFF0123456789ABCDEFFEDCBA98765432100", false)]
    [InlineData("00112233445566778899AABBCCDDEEFF0123456789ABCDEFFEDCBA987654321G", false)]
    [InlineData("00112233445566778899AABBCCDDEEFF", false)] // 32 hex characters are not a raw key
    public void TryParseUtf8(string text, bool ok)
    {
        Assert.Equal(ok, RecoveryKeyFormat.TryParseUtf8(Encoding.UTF8.GetBytes(text), out var parsed));
        // On failure parsed comes back null, so the expected value is null too.
        using (parsed)
            Assert.Equal(ok ? Key : null, parsed?.ReadOnlySpan.ToArray());
    }

    [Fact]
    public void ThirtyTwoRawBytesAreTheKeyItself()
    {
        var raw = Enumerable.Range(200, 32).Select(i => (byte)i).ToArray();
        // Unlike the 32 hex characters above, these 32 bytes are not hex text, and they are taken
        // unchanged as the key.
        Assert.True(RecoveryKeyFormat.TryParseUtf8(raw, out var parsed));
        using (parsed)
            Assert.Equal(raw, parsed!.ReadOnlySpan.ToArray());
    }
}
