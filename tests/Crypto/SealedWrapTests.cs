/*
 * Tests VaultDek wraps and recovery escrow. Every wrap starts with a header that SealedWrap.Parse
 * reads without a key. Member wraps are sealed to an X25519 public key and personal wraps under a
 * symmetric key. Both bind the epoch and vault id, so opening with any other value fails.
 * RecoveryEscrow seals a recovery key to the org key pair's public key for one user.
 */
using System.Security.Cryptography;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Tests.Crypto;

public class SealedWrapTests
{
    private static readonly Guid Vault = Guid.NewGuid();
    private static readonly Guid User = Guid.NewGuid();

    [Fact]
    public void MemberWrapOpensWithTheMemberKeyAndHeaderNamesTheRecipient()
    {
        using var member = IdentityKeys.GenerateX25519();
        using var dek = VaultDek.Generate();
        var wrap = VaultDek.WrapForMember(dek, member.PublicKey, 3, Vault, User);

        var header = SealedWrap.Parse(wrap, out var body);
        // Parse needs no key, so the kind, epoch, vault id and recipient user id are readable
        // before opening.
        Assert.Equal((SealedWrapKind.BoxSeal, 3u, Vault, User), (header.Kind, header.Epoch, header.VaultId, header.RecipientUserId));
        Assert.Equal(80, body.Length);
        // Unwrapping takes the member's public and secret keys plus the expected epoch and vault.
        // The next three lines show a wrong key pair, epoch 4 and another vault each failing.
        using var opened = VaultDek.UnwrapForMember(wrap, member.PublicKey, member.SecretKey, 3, Vault);
        Assert.Equal(dek.ReadOnlySpan.ToArray(), opened.ReadOnlySpan.ToArray());

        using var stranger = IdentityKeys.GenerateX25519();
        Assert.Throws<CryptographicException>(() => VaultDek.UnwrapForMember(wrap, stranger.PublicKey, stranger.SecretKey, 3, Vault));
        Assert.Throws<CryptographicException>(() => VaultDek.UnwrapForMember(wrap, member.PublicKey, member.SecretKey, 4, Vault));
        Assert.Throws<CryptographicException>(() => VaultDek.UnwrapForMember(wrap, member.PublicKey, member.SecretKey, 3, Guid.NewGuid()));
    }

    [Fact]
    public void PersonalWrapIsBoundToUserEpochAndVault()
    {
        using var wk = SecureBuffer.Random(32);
        using var dek = VaultDek.Generate();
        var wrap = VaultDek.WrapPersonal(dek, wk, 1, Vault, User);
        Assert.Equal(SealedWrapKind.Symmetric, SealedWrap.Parse(wrap, out _).Kind);
        using (var opened = VaultDek.UnwrapPersonal(wrap, wk, 1, Vault, User))
            Assert.Equal(dek.ReadOnlySpan.ToArray(), opened.ReadOnlySpan.ToArray());

        Assert.Throws<CryptographicException>(() => VaultDek.UnwrapPersonal(wrap, wk, 1, Vault, Guid.NewGuid()));
        // A header rewritten to another epoch still fails: the epoch is in the AAD too.
        var moved = (byte[])wrap.Clone();
        moved[2] = 2;
        Assert.Throws<CryptographicException>(() => VaultDek.UnwrapPersonal(moved, wk, 2, Vault, User));
        using var x = IdentityKeys.GenerateX25519();
        // A symmetric wrap is not accepted on the member path, even though Parse reads it without
        // error.
        Assert.Throws<CryptographicException>(() => VaultDek.UnwrapForMember(wrap, x.PublicKey, x.SecretKey, 1, Vault));
    }

    /// <summary>
    /// Rows: 37 bytes is too short for a header even with version and kind 1, version 2 is unknown,
    /// and kind 3 is not a defined kind.
    /// </summary>
    [Theory]
    [InlineData(37, 1, 1)]
    [InlineData(38, 2, 1)]
    [InlineData(38, 1, 3)]
    public void ParseRefusesBadHeaders(int length, byte version, byte kind)
    {
        var blob = new byte[length];
        blob[0] = version;
        blob[1] = kind;
        Assert.Throws<CryptographicException>(() => SealedWrap.Parse(blob, out _));
    }

    [Fact]
    public void RecoveryEscrowOpensOnlyForTheSameUser()
    {
        using var org = IdentityKeys.GenerateX25519();
        using var rk = SecureBuffer.Random(32);
        var wrap = RecoveryEscrow.Seal(rk.ReadOnlySpan, org.PublicKey, User);
        Assert.Equal(RecoveryEscrow.WrapLength, wrap.Length);
        using (var opened = RecoveryEscrow.Open(wrap, org.PublicKey, org.SecretKey, User))
            Assert.Equal(rk.ReadOnlySpan.ToArray(), opened.ReadOnlySpan.ToArray());

        Assert.Throws<CryptographicException>(() => RecoveryEscrow.Open(wrap, org.PublicKey, org.SecretKey, Guid.NewGuid()));
        // An escrow one byte short of WrapLength is refused with CryptographicException.
        Assert.Throws<CryptographicException>(() => RecoveryEscrow.Open(wrap[..^1], org.PublicKey, org.SecretKey, User));
        // Seal treats an empty user id and a recovery key shorter than 32 bytes as argument
        // errors.
        Assert.Throws<ArgumentException>(() => RecoveryEscrow.Seal(rk.ReadOnlySpan, org.PublicKey, Guid.Empty));
        Assert.Throws<ArgumentException>(() => RecoveryEscrow.Seal(rk.ReadOnlySpan[..31], org.PublicKey, User));
    }
}
