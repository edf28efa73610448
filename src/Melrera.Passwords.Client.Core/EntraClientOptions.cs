namespace Melrera.Passwords.Client.Core;

/// <summary>
/// The org's Entra app registration as the client signs in against it.
/// </summary>
public sealed class EntraClientOptions
{
    /// <summary>
    /// Used when no scopes are configured; MSAL adds openid, profile and offline_access itself.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultScopes = new[] { "User.Read" };

    public string ClientId { get; init; } = "";

    public Guid TenantId { get; init; }

    public IReadOnlyList<string>? Scopes { get; init; }

    /// <summary>Returns the window handle the sign-in prompt is parented to; zero for none.</summary>
    public Func<nint>? ParentWindow { get; init; }

    /// <summary>Whether org policy allows unlocking the vault with an Entra sign-in.</summary>
    public bool AllowUnlock { get; init; }
}
