/*
 * Pins the identity helpers to exact outputs. AppFingerprint is HMAC-SHA256, with account keys
 * separated by a prefix. Canonical forms cover web origins, unsigned and signed Win32 programs and
 * UWP packages. Further checks cover the UUIDv7 layout with its big-endian raw bytes and the
 * order-independent hash over staged rotation versions. Expected values are rebuilt with SHA256
 * directly, so each string format is checked byte for byte.
 */
using System.Security.Cryptography;
using System.Text;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Tests.Shared;

public class IdentityTests
{
    [Fact]
    public void AppFingerprintIsHmacSha256WithDomainSeparatedAccountKey()
    {
        // RFC 4231 test case 2.
        var fp = AppFingerprint.Compute("Jefe"u8, "what do ya want for nothing?");
        Assert.Equal("5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843", Convert.ToHexStringLower(fp));
        // ComputeAccountKey(k, "alice") equals Compute(k, "user|alice"), so account-key inputs
        // carry their own "user|" prefix. An empty message throws.
        Assert.Equal(AppFingerprint.Compute("k"u8, "user|alice"), AppFingerprint.ComputeAccountKey("k"u8, "alice"));
        Assert.Throws<ArgumentException>(() => AppFingerprint.Compute("k"u8, ""));
    }

    /// <summary>
    /// Scheme and host are lowercased, and the default port 443 and any path or query are dropped.
    /// A non-default port stays, an internationalized host becomes its punycode form and an IPv6
    /// literal keeps its brackets, all under a "web:" prefix.
    /// </summary>
    [Theory]
    [InlineData("HTTPS://Example.COM:443/login?x=1", "web:https://example.com")]
    [InlineData("http://Example.com:8443/", "web:http://example.com:8443")]
    [InlineData("https://bücher.example", "web:https://xn--bcher-kva.example")]
    [InlineData("http://[::1]:8080/", "web:http://[::1]:8080")]
    public void CanonicalizeWeb(string origin, string expected)
        => Assert.Equal(expected, ApplicationIdentity.CanonicalizeWeb(origin));

    [Fact]
    public void CanonicalizeWebRefusesRelativeOrigins()
        => Assert.Throws<ArgumentException>(() => ApplicationIdentity.CanonicalizeWeb("example.com/login"));

    [Fact]
    public void CanonicalizeWindowsAndUwp()
    {
        var unsigned = ApplicationIdentity.CanonicalizeWin32Unsigned("C:/Program Files/App/X.exe");
        // Slash style and letter case don't matter. The path is lowercased with backslashes before
        // its UTF-8 bytes are hashed with SHA-256 into lowercase hex.
        Assert.Equal(unsigned, ApplicationIdentity.CanonicalizeWin32Unsigned(@"c:\program files\app\x.exe"));
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(@"c:\program files\app\x.exe")));
        Assert.Equal("win:path:" + hash, unsigned);

        // The signed form is the lowercase hex SHA-256 of the publisher bytes, then the lowercased
        // product and file names, joined by colons. Empty publisher bytes throw.
        var signed = ApplicationIdentity.CanonicalizeWin32Signed([1, 2, 3], "Prod", "App.EXE");
        Assert.Equal("win:pub:" + Convert.ToHexStringLower(SHA256.HashData(new byte[] { 1, 2, 3 })) + ":prod:app.exe", signed);
        Assert.Throws<ArgumentException>(() => ApplicationIdentity.CanonicalizeWin32Signed([], "p", "e"));
        Assert.Equal("uwp:contoso.app_8wekyb3d8bbwe", ApplicationIdentity.CanonicalizeUwp("Contoso.App_8wekyb3d8bbwe"));
    }

    [Fact]
    public void NewUuidV7CarriesTheTimeAndRawBytesAreBigEndian()
    {
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var id = Ids.NewUuidV7();
        var raw = Ids.GetRaw(id);
        long ms = 0;
        // Folds raw bytes 0 to 5 into a 48-bit Unix millisecond count, which must fall between the
        // times read before and after creation.
        for (var i = 0; i < 6; i++) ms = (ms << 8) | raw[i];
        Assert.InRange(ms, before, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.True(Ids.IsUuidV7(id));
        // The version nibble in this value is 4, not 7, so it is refused.
        Assert.False(Ids.IsUuidV7(Guid.Parse("00112233-4455-4677-8899-aabbccddeeff")));
        Assert.Equal(id, Ids.FromRaw(raw));
        // GetRaw returns the bytes in the order they appear in the text form, unlike
        // Guid.ToByteArray.
        Assert.Equal(Convert.FromHexString("00112233445566778899aabbccddeeff"), Ids.GetRaw(Guid.Parse("00112233-4455-6677-8899-aabbccddeeff")));
        Assert.Throws<ArgumentException>(() => Ids.FromRaw(new byte[15]));
    }

    [Fact]
    public void RotationStagedHashIsOrderFreeOverIdAndEnvelopeDigest()
    {
        // Little-endian (Guid.ToByteArray) bytes would sort these the other way round.
        var a = Guid.Parse("00000001-0000-7000-8000-000000000000");
        var b = Guid.Parse("00000100-0000-7000-8000-000000000000");
        byte[] ea = [1], eb = [2, 3];
        // The expected input takes the pairs sorted by raw id bytes, a before b. Each pair
        // contributes its raw id followed by the SHA-256 of its envelope, and the whole run is
        // hashed once more.
        var expected = SHA256.HashData([.. Ids.GetRaw(a), .. SHA256.HashData(ea), .. Ids.GetRaw(b), .. SHA256.HashData(eb)]);
        Assert.Equal(expected, RotationStagedHash.Compute([(b, eb), (a, ea)]));
        // Empty input hashes to SHA-256 of no bytes, and MaxVersionId of an empty list is null.
        // With entries, MaxVersionId picks the id that sorts last by raw bytes, which is b here.
        Assert.Equal(SHA256.HashData([]), RotationStagedHash.Compute([]));
        Assert.Equal(b, RotationStagedHash.MaxVersionId([b, a]));
        Assert.Null(RotationStagedHash.MaxVersionId([]));
    }
}
