/*
 * Creates vault data-encryption keys and wraps them two ways. A member wrap is a sealed box to
 * that member's X25519 public key. A personal wrap is a symmetric seal under the key passed as wk,
 * with aad bound to user, epoch and vault. Both go through SealedWrap, which puts epoch and vault
 * in the header and checks them when the key is unwrapped.
 */
using System.Security.Cryptography;

namespace Melrera.Passwords.Crypto;

public static class VaultDek
{
    public const int Size = 32;

    /// <summary>
    /// Returns 32 random bytes in a fresh SecureBuffer that the caller must dispose.
    /// </summary>
    public static SecureBuffer Generate() => SecureBuffer.Random(Size);

    public static byte[] WrapForMember(
        SecureBuffer dek,
        ReadOnlySpan<byte> memberX25519PublicKey,
        uint epoch,
        Guid vaultId,
        Guid memberUserId)
    {
        ArgumentNullException.ThrowIfNull(dek);
        return SealedWrap.SealBox(dek.ReadOnlySpan, memberX25519PublicKey, epoch, vaultId, memberUserId);
    }

    public static SecureBuffer UnwrapForMember(
        ReadOnlySpan<byte> wrap,
        ReadOnlySpan<byte> memberX25519PublicKey,
        SecureBuffer memberX25519SecretKey,
        uint epoch,
        Guid vaultId)
        => SealedWrap.OpenBox(wrap, memberX25519PublicKey, memberX25519SecretKey, epoch, vaultId);

    public static byte[] WrapPersonal(SecureBuffer dek, SecureBuffer wk, uint epoch, Guid vaultId, Guid userId)
    {
        ArgumentNullException.ThrowIfNull(dek);
        // The aad combines the "dek-wrap" label with user id, epoch and vault id. UnwrapPersonal
        // rebuilds it from the same values, so any difference fails authentication.
        var aad = Aad.Build("dek-wrap", userId, epoch, vaultId);
        return SealedWrap.SealSymmetric(wk, dek.ReadOnlySpan, aad, epoch, vaultId, userId);
    }

    public static SecureBuffer UnwrapPersonal(ReadOnlySpan<byte> wrap, SecureBuffer wk, uint epoch, Guid vaultId, Guid userId)
    {
        var aad = Aad.Build("dek-wrap", userId, epoch, vaultId);
        return SealedWrap.OpenSymmetric(wrap, wk, aad, epoch, vaultId);
    }
}
