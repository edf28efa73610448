/*
 * Covers the password length rule, the role permission ladder with its wire names, and the exact
 * bytes signed for a client release manifest.
 */
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Tests.Shared;

public class RulesTests
{
    /// <summary>
    /// The limit is 12 UTF-8 bytes, not characters: eleven ASCII letters fail while six two-byte
    /// letters pass. The error is empty exactly when the value is valid.
    /// </summary>
    [Theory]
    [InlineData("elevenchars", false)]
    [InlineData("twelve chars", true)]
    [InlineData("éééééé", true)] // 6 characters, 12 UTF-8 bytes
    [InlineData("", false)]
    [InlineData(null, false)]
    public void PasswordPolicyCountsUtf8Bytes(string? value, bool ok)
    {
        Assert.Equal(ok, PasswordPolicy.TryValidateUtf8String(value, out var error));
        Assert.Equal(ok, error.Length == 0);
    }

    /// <summary>
    /// Each role adds rights to the one below it, and CanRotateDek matches CanManageMembers in
    /// every row. ToWire followed by Parse gives the role back.
    /// </summary>
    [Theory]
    [InlineData(VaultRole.Read, false, false, false)]
    [InlineData(VaultRole.Write, true, false, false)]
    [InlineData(VaultRole.Admin, true, true, false)]
    [InlineData(VaultRole.Owner, true, true, true)]
    public void PermissionsFollowTheRole(VaultRole role, bool write, bool manage, bool delete)
    {
        Assert.True(Permissions.CanRead(role));
        Assert.Equal(write, Permissions.CanWrite(role));
        Assert.Equal(manage, Permissions.CanManageMembers(role));
        Assert.Equal(manage, Permissions.CanRotateDek(role));
        Assert.Equal(delete, Permissions.CanDeleteVault(role));
        Assert.Equal(role, Permissions.Parse(Permissions.ToWire(role)));
    }

    [Fact]
    public void UnknownWireRoleFails()
    {
        // Wire names are case-sensitive, so "Admin" fails and role is left as Read. Parse throws
        // on unknown names, and ToWire throws on undefined enum values.
        Assert.False(Permissions.TryParse("Admin", out var role));
        Assert.Equal(VaultRole.Read, role);
        Assert.Throws<ArgumentException>(() => Permissions.Parse("root"));
        Assert.Throws<ArgumentOutOfRangeException>(() => Permissions.ToWire((VaultRole)9));
    }

    [Fact]
    public void ManifestBytesAreTheSignedLine()
    {
        // After a fixed prefix, the fields are the trimmed version, the hash as lowercase hex,
        // true written as 1 and the last version, joined by "|" and encoded as UTF-8.
        var bytes = ClientReleaseSigning.ManifestBytes(" 1.2.3 ", [0xAB, 0x01], true, "1.0.0");
        Assert.Equal("melrera/v1/client-release|1.2.3|ab01|1|1.0.0"u8.ToArray(), bytes);
    }
}
