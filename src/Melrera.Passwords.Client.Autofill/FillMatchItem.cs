namespace Melrera.Passwords.Client.Autofill;

/// <summary>
/// One client-side match: display metadata plus whether the item has a TOTP seed.
/// </summary>
public sealed class FillMatchItem
{
    /// <summary>
    /// The ID is a Guid here, while FillMatchDto carries it as a plain string.
    /// </summary>
    public Guid ItemId { get; init; }
    public string Title { get; init; } = "";
    public string Username { get; init; } = "";
    public bool HasTotp { get; init; }
}

/// <summary>
/// Result of a local autofill selection. Owns a password copy and an optional TOTP seed copy;
/// <see cref="Dispose"/> zeroes both.
/// </summary>
public sealed class FillSecret : IDisposable
{
    public required string Username { get; init; }
    public required byte[] PasswordUtf8 { get; init; }

    /// <summary>
    /// The seed defaults to an empty array so Dispose can zero it even when there is no TOTP.
    /// </summary>
    public byte[] TotpSeedUtf8 { get; init; } = Array.Empty<byte>();

    public void Dispose()
    {
        // The arrays are cleared in place, so any reference held elsewhere also sees zeros.
        // Username is a string and is not wiped.
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(PasswordUtf8);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(TotpSeedUtf8);
    }
}
