namespace Melrera.Passwords.Client.Core;

/// <summary>
/// The Entra identity a sign-in returned: object and tenant ids, the app it signed in to, and the
/// ID token.
/// </summary>
public sealed class EntraAuthResult
{
    public Guid Oid { get; init; }

    public Guid Tid { get; init; }

    public string ClientId { get; init; } = "";

    public string? PreferredUsername { get; init; }

    public string? IdToken { get; init; }
}
