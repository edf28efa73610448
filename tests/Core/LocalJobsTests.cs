/*
 * Checks TOTP codes against reference vectors for SHA-1, SHA-256 and SHA-512, and checks the
 * password generator's length and character-class rules.
 */
using Melrera.Passwords.Client.Core;

namespace Melrera.Passwords.Tests.Core;

public sealed class LocalJobsTests
{
    /// <summary>
    /// Each stored form is first normalised and then turned into a code at a fixed Unix time.
    /// </summary>
    private const string Sha1Seed = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";
    private const string Sha256Seed = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZA";
    private const string Sha512Seed = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNA";

    /// <summary>RFC 6238 appendix B.</summary>
    [Theory]
    [InlineData(Sha1Seed + "|SHA1|8|30", 59, "94287082")]
    [InlineData(Sha256Seed + "|SHA256|8|30", 1111111109, "68084774")]
    [InlineData(Sha512Seed + "|SHA512|8|30", 1234567890, "93441116")]
    [InlineData("otpauth://totp/x?secret=" + Sha1Seed + "&digits=8", 20000000000, "65353130")]
    [InlineData(Sha1Seed, 59, "287082")]
    public void TotpMatchesRfc6238(string stored, long unixSeconds, string expected)
    {
        // Stored forms are "seed|ALGORITHM|digits|period", an otpauth URI whose digits parameter
        // sets 8, or a bare seed. The bare seed gives 6 digits: at 59 s it yields "287082", the
        // last six of "94287082".
        Assert.True(LoginTotp.TryNormalize(stored, out var normalized));
        Assert.True(LoginTotp.TryCode(normalized, DateTimeOffset.FromUnixTimeSeconds(unixSeconds), out var code));
        Assert.Equal(expected, code);
    }

    [Theory]
    [InlineData(8, true, false, true, false)]
    [InlineData(128, false, true, false, true)]
    public void GeneratedPasswordsUseEverySelectedClassOnly(int length, bool upper, bool lower, bool digits, bool symbols)
    {
        var password = PasswordGenerator.Generate(length, upper, lower, digits, symbols);
        Assert.Equal(length, password.Length);
        // Each enabled class must appear and each disabled one must be absent. At length 8 with
        // two classes, both still have to show up.
        Assert.Equal(upper, password.Any(char.IsUpper));
        Assert.Equal(lower, password.Any(char.IsLower));
        Assert.Equal(digits, password.Any(char.IsDigit));
        Assert.Equal(symbols, password.Any(c => !char.IsLetterOrDigit(c)));
    }

    [Fact]
    public void GeneratorRefusesAnOutOfRangeLengthOrNoClass()
    {
        // Lengths one outside MinLength or MaxLength give ArgumentOutOfRangeException. A valid
        // length with all four classes off gives ArgumentException instead.
        Assert.Throws<ArgumentOutOfRangeException>(() => PasswordGenerator.Generate(PasswordGenerator.MinLength - 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => PasswordGenerator.Generate(PasswordGenerator.MaxLength + 1));
        Assert.Throws<ArgumentException>(() => PasswordGenerator.Generate(20, false, false, false, false));
    }
}
