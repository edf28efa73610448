/*
 * Zeroes a caller's span through libsodium's memzero; empty spans are left untouched.
 */
namespace Melrera.Passwords.Crypto;

public static class Wipe
{
    public static void Clear(Span<byte> data) => SodiumInterop.MemZero(data);
}
