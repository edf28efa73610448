using System.Security.Cryptography;

namespace Melrera.Passwords.Crypto;

/// <summary>
/// Per-user recovery-key escrow to an org public key using sealed boxes.
/// </summary>
public static class RecoveryEscrow
{
    /// <summary>Recovery escrow wrap epoch.</summary>
    public const uint Epoch = 0;

    /// <summary>Zero GUID scope for user-level escrow wraps.</summary>
    public static readonly Guid ScopeId = Guid.Empty;

    /// <summary>Wrap length in bytes.</summary>
    public const int WrapLength = 118;

    /// <summary>Seals a recovery key to the org escrow public key.</summary>
    public static byte[] Seal(ReadOnlySpan<byte> recoveryKey, ReadOnlySpan<byte> orgEscrowPublicKey, Guid userId)
    {
        if (recoveryKey.Length != KeyHierarchy.KeySize)
            throw new ArgumentException("Recovery key must be 32 bytes.", nameof(recoveryKey));
        if (orgEscrowPublicKey.Length != SodiumInterop.CryptoBoxPublicKeyBytes)
            throw new ArgumentException("Org escrow public key must be 32 bytes.", nameof(orgEscrowPublicKey));
        if (userId == Guid.Empty)
            throw new ArgumentException("User id is required.", nameof(userId));

        // Epoch 0 and the empty scope are bound into the wrap, so Open must pass the same values.
        return SealedWrap.SealBox(recoveryKey, orgEscrowPublicKey, Epoch, ScopeId, userId);
    }

    /// <summary>Opens an escrow wrap with the org escrow keypair.</summary>
    public static SecureBuffer Open(
        ReadOnlySpan<byte> wrap,
        ReadOnlySpan<byte> orgEscrowPublicKey,
        SecureBuffer orgEscrowSecretKey,
        Guid userId)
    {
        ArgumentNullException.ThrowIfNull(orgEscrowSecretKey);
        if (wrap.Length != WrapLength)
            throw new CryptographicException("Recovery escrow wrap has unexpected length.");

        // The recipient in the header is checked before decryption, so a wrap for another user
        // fails without using the secret key.
        SealedWrapHeader header = SealedWrap.Parse(wrap, out _);
        if (header.RecipientUserId != userId)
            throw new CryptographicException("Recovery escrow wrap is for a different user.");

        return SealedWrap.OpenBox(wrap, orgEscrowPublicKey, orgEscrowSecretKey, Epoch, ScopeId);
    }
}
