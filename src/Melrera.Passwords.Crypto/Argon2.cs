namespace Melrera.Passwords.Crypto;

/// <summary>Argon2id master-key derivation (wire spec §4.1).</summary>
public static class Argon2
{
    /// <summary>Argon2id <c>opslimit</c>.</summary>
    public const ulong OpsLimit = 3;

    /// <summary>Argon2id <c>memlimit</c> (bytes).</summary>
    public const int MemLimit = 134_217_728;

    /// <summary>Per-user KDF salt length in bytes.</summary>
    public const int SaltLength = 16;

    /// <summary>Master-key length in bytes (feeds HKDF only).</summary>
    public const int MkLength = 32;

    /// <summary>Derives the master key from the account password (<c>PBE_PASS</c>).</summary>
    public static SecureBuffer DeriveMk(SecureBuffer password, ReadOnlySpan<byte> salt)
    {
        ArgumentNullException.ThrowIfNull(password);
        return DeriveMk(password.ReadOnlySpan, salt);
    }

    /// <summary>Derives the master key from UTF-8 password bytes (caller keeps plaintext ephemeral).</summary>
    public static SecureBuffer DeriveMk(ReadOnlySpan<byte> passwordUtf8, ReadOnlySpan<byte> salt)
    {
        // The key is allocated before hashing so a failed derivation can dispose it instead of
        // leaking protected memory.
        SecureBuffer mk = SecureBuffer.Allocate(MkLength);
        try
        {
            // OpsLimit 3 with 128 MiB memory is part of the stored derivation; changing either
            // yields a different master key and locks out existing accounts.
            SodiumInterop.PasswordHash(passwordUtf8, salt, OpsLimit, (nuint)MemLimit, mk.Span);
            return mk;
        }
        catch
        {
            // The partially written key is released before rethrowing; the caller only owns the
            // buffer on success.
            mk.Dispose();
            throw;
        }
    }
}
