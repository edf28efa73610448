using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Melrera.Passwords.Shared;

/// <summary>
/// The self-describing integration help served by a server. An AI agent reads this
/// instead of the human-oriented client --help text.
/// </summary>
public sealed class IntegrationHelpDocument
{
    /// <summary>
    /// Title, Product and Version carry no JsonPropertyName, so the shared context's snake_case
    /// policy names them on the wire; renaming a property changes the JSON key clients read.
    /// </summary>
    public required string Title { get; init; }
    public required string Product { get; init; }
    /// <summary>
    /// Version is a plain string, so nothing here parses or compares it.
    /// </summary>
    public required string Version { get; init; }

    /// <summary>Base server URL a caller should use as --server.</summary>
    public required string ServerUrl { get; init; }
    /// <summary>WebSocket URL of the server.</summary>
    public required string WebsocketUrl { get; init; }

    /// <summary>How registration works on this server.</summary>
    public required string RegistrationMode { get; init; }
    /// <summary>One-line hint for registering.</summary>
    public required string RegistrationHint { get; init; }

    /// <summary>Microsoft Entra tenant id, or null when Entra is not configured.</summary>
    public string? EntraTenantId { get; init; }
    /// <summary>Entra application (client) id, or null when Entra is not configured.</summary>
    public string? EntraClientId { get; init; }
    /// <summary>Whether the Entra-gated unlock is enabled.</summary>
    public bool AllowEntraUnlock { get; init; }

    /// <summary>
    /// The server-side recovery (escrow) public key, written as base64.
    /// </summary>
    [JsonPropertyName("escrow_public_key_b64")]
    public byte[]? EscrowPublicKey { get; init; }
    /// <summary>Functional integration topics.</summary>
    public required List<HelpTopic> Topics { get; init; }
}
