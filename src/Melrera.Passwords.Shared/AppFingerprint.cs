using System.Security.Cryptography;
using System.Text;

namespace Melrera.Passwords.Shared;

/// <summary>
/// <c>AppFp = HMAC(vault_hk, canonical)</c>. Holding this without <c>vault_hk</c> is no use — unlink-
/// ability. Zeroize after use.
/// </summary>
public static class AppFingerprint
{
    public const int Size = 32;
    public static byte[] Compute(ReadOnlySpan<byte> vaultHk, string canonical)
    {
        // Empty input is rejected so every fingerprint covers a real identity string; the key span
        // is passed through as given.
        ArgumentException.ThrowIfNullOrEmpty(canonical);
        return HMACSHA256.HashData(vaultHk, Encoding.UTF8.GetBytes(canonical));
    }

    /// <summary>
    /// <c>AcctKeyUser = HMAC(vault_hk, "user|" + normalized_username)</c>. The <c>user|</c> prefix is
    /// domain separation: the two families can't collide.
    /// </summary>
    public static byte[] ComputeAccountKey(ReadOnlySpan<byte> vaultHk, string usernameNormalized)
    {
        ArgumentNullException.ThrowIfNull(usernameNormalized);
        // A null name throws, but an empty one is allowed and hashes the bare prefix "user|".
        return HMACSHA256.HashData(vaultHk, Encoding.UTF8.GetBytes("user|" + usernameNormalized));
    }
}
