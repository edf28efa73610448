using System.Text.Json.Serialization;

namespace Melrera.Passwords.Shared;

/// <summary>
/// What a relying app needs to integrate with a SecurePassword server. The shared library carries the
/// document's shape only. <see cref="Topics"/> is the authored half; the remaining properties carry the
/// server's identifiers and escrow key.
/// </summary>
public sealed class IntegrationHelpDocument
{
    public string Title { get; init; } = "";
    public string Product { get; init; } = "";
    public string Version { get; init; } = "";
    /// <summary>
    /// A null here means the server did not supply that value.
    /// </summary>
    public string? ServerUrl { get; init; }
    public string? WebsocketUrl { get; init; }
    public string? RegistrationMode { get; init; }
    public string? RegistrationHint { get; init; }
    public string? EntraTenantId { get; init; }
    public string? EntraClientId { get; init; }
    /// <summary>
    /// Defaults to true, so a document without this field permits Entra unlock.
    /// </summary>
    public bool AllowEntraUnlock { get; init; } = true;

    /// <summary>The server's escrow public key. Null when the server sends none.</summary>
    [JsonPropertyName("escrow_public_key_b64")]
    public byte[]? EscrowPublicKey { get; init; }

    /// <summary>
    /// Starts empty rather than null, so callers can enumerate it without a null check.
    /// </summary>
    public List<HelpTopic> Topics { get; init; } = [];
}

public sealed class HelpTopic
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public List<string> Steps { get; init; } = [];
}
