namespace Melrera.Passwords.Client.Autofill;

/// <summary>
/// The vault side of a fill. Web calls are bound to the origin from the bridge frame; native calls to the
/// focused process (<see cref="FocusSnapshot"/>). Queries return metadata only; a secret leaves the vault only
/// through <see cref="OpenWebSecret"/> / <see cref="OpenNativeSecret"/>, owned and disposed by the caller.
/// </summary>
public interface IFillHandler
{
    /// <summary>False while the vault is locked; every other call then yields nothing.</summary>
    bool IsUnlocked { get; }

    IReadOnlyList<FillMatchItem> QueryWeb(string origin);

    FillSecret? OpenWebSecret(Guid itemId, string origin);

    IReadOnlyList<FillMatchItem> QueryNative(FocusSnapshot snapshot);

    FillSecret? OpenNativeSecret(Guid itemId, FocusSnapshot snapshot);

    /// <summary>The current one-time code for a TOTP seed, or <see langword="null"/> for none.</summary>
    string? TotpCode(ReadOnlySpan<byte> seedUtf8, DateTimeOffset now);

    /// <summary>Saves or updates the login for <paramref name="origin"/>; false when refused or declined.</summary>
    bool TrySaveWebLogin(string origin, string username, string password);

    /// <summary>
    /// Generates a password, saves it as the login for <paramref name="origin"/> and returns it as UTF-8 bytes
    /// owned by the caller; <see langword="null"/> when refused or declined.
    /// </summary>
    byte[]? CreateWebPassword(string origin, string username);
}

/// <summary>
/// The process owning the focused native login field: full executable path and image name.
/// </summary>
public sealed class FocusSnapshot
{
    public string ExePath { get; init; } = "";
    public string ImageName { get; init; } = "";
}
