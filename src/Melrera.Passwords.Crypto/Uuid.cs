/*
 * Converts between Guid and the 16-byte big-endian RFC 4122 layout used in wrap headers, which
 * differs from Guid's default mixed-endian byte order.
 */
namespace Melrera.Passwords.Crypto;

public static class Uuid
{
    public const int Size = 16;

    public static byte[] ToRfc4122(Guid guid) => guid.ToByteArray(bigEndian: true);

    public static void WriteRfc4122(Guid guid, Span<byte> destination)
    {
        if (destination.Length < Size)
            throw new ArgumentException("Destination must be at least 16 bytes.", nameof(destination));
        if (!guid.TryWriteBytes(destination, bigEndian: true, out _))
            throw new InvalidOperationException("Failed to write RFC 4122 UUID.");
    }

    public static Guid FromRfc4122(ReadOnlySpan<byte> bytes)
    {
        // Longer input is accepted; only the first 16 bytes are read.
        if (bytes.Length < Size)
            throw new ArgumentException("UUID must be 16 bytes.", nameof(bytes));
        return new Guid(bytes[..Size], bigEndian: true);
    }
}
