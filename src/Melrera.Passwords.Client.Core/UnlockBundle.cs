using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Fixed-size 64-byte block combining the Account Unlock Secret (AUS,
/// 32 bytes) and the 32-byte device seed (<c>ds</c>). All sensitive
/// material is carried in <see cref="SecureBuffer"/> instances
/// so the bytes cannot accidentally leak through managed-heap
/// strings or byte-array slices.
/// </summary>
internal static class UnlockBundle
{
    public const int Size = 64;
    public const int AusLength = 32;
    public const int DeviceSeedLength = 32;

    public static SecureBuffer Pack(SecureBuffer aus, SecureBuffer deviceSeed)
    {
        ArgumentNullException.ThrowIfNull(aus);
        ArgumentNullException.ThrowIfNull(deviceSeed);

        if (aus.Length != AusLength)
            throw new ArgumentException("AUS must be 32 bytes.", nameof(aus));
        if (deviceSeed.Length < DeviceSeedLength)
            throw new ArgumentException("Device seed must be at least 32 bytes.", nameof(deviceSeed));

        // Layout is the AUS at offsets 0–31 followed by the seed at 32–63; Unpack relies on this
        // order.
        var bundle = SecureBuffer.Allocate(Size);
        aus.ReadOnlySpan.CopyTo(bundle.Span);
        // Only the first 32 bytes of a longer seed are kept, so a 40-byte seed fills bytes 32–63
        // and its last 8 bytes are dropped.
        deviceSeed.ReadOnlySpan[..DeviceSeedLength].CopyTo(bundle.Span[AusLength..]);
        return bundle;
    }

    public static void Unpack(SecureBuffer bundle, out SecureBuffer aus, out SecureBuffer deviceSeed)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        if (bundle.Length != Size)
            throw new UnlockException("UnlockBundle must be 64 bytes.");

        aus = SecureBuffer.CopyFrom(bundle.ReadOnlySpan[..AusLength]);
        // Both outputs are new copies, so the caller still owns the bundle and each returned
        // buffer.
        deviceSeed = SecureBuffer.CopyFrom(bundle.ReadOnlySpan[AusLength..]);
    }

    /// <summary>
    /// Extracts the 32-byte device seed from a device-wrap plaintext.
    /// Plaintexts of exactly 32 bytes are the seed itself; longer ones
    /// carry a suffix that is ignored here.
    /// </summary>
    public static SecureBuffer SeedFromDeviceWrap(SecureBuffer opened)
    {
        ArgumentNullException.ThrowIfNull(opened);
        if (opened.Length == DeviceSeedLength)
            return SecureBuffer.CopyFrom(opened.ReadOnlySpan);
        if (opened.Length >= DeviceSeedLength)
            return SecureBuffer.CopyFrom(opened.ReadOnlySpan[..DeviceSeedLength]);
        // Any plaintext shorter than 32 bytes, including an empty one, ends here.
        throw new UnlockException("device.wrap plaintext is truncated.");
    }
}
