using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Melrera.Passwords.Protocol.Messages;

public sealed class DirectoryResponse
{
    public List<DirectoryUserResponse> Users { get; set; } = new();
}

public sealed class DirectoryUserResponse
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
}

public sealed class HealthResponse
{
    public string Status { get; set; } = "";
    public string Service { get; set; } = "";
    public DateTimeOffset Time { get; set; }
    /// <summary>
    /// Empty string, never null, when no client update hash is set, so the member is always
    /// written.
    /// </summary>
    public string ClientUpdateSha256 { get; set; } = "";
    public bool Admin { get; set; }
    /// <summary>Hub client-type policy: <c>any</c>, <c>windows</c>, <c>macos</c>, or <c>none</c>.</summary>
    public string HubClientAccess { get; set; } = Melrera.Passwords.Shared.HubClientAccessParser.Any;
    /// <summary>True when the browser transport is disabled (native-only) or allow-listed.</summary>
    public bool HubBrowserAccess { get; set; } = true;
}

public sealed class SessionProfileResponse
{
    public string Email { get; set; } = "";
}

public sealed class Jwk
{
    /// <summary>
    /// Defaults describe an Ed25519 signing key (OKP/Ed25519/EdDSA). Only Kid and X vary per key.
    /// </summary>
    public string Kty { get; set; } = "OKP";
    public string Crv { get; set; } = "Ed25519";
    public string Alg { get; set; } = "EdDSA";
    public string Use { get; set; } = "sig";
    public string Kid { get; set; } = "";
    /// <summary>
    /// Public key bytes as a string, not byte[], so no base64 conversion happens here.
    /// </summary>
    public string X { get; set; } = "";
}

public sealed class JwksResponse
{
    public List<Jwk> Keys { get; set; } = new();
}

/// <summary>
/// Companion to <c>ClientExportAudit</c> on the client side. The client
/// measures how long an explicit Export / Print / Print-Masked action
/// actually took on its local clock, then asks the server to log the
/// row via <c>POST /v1/audit/export-log</c> so the wire format
/// stays the same as the original embedded prototype.
/// </summary>
public sealed class ClientExportAuditRequest
{
    public string? TransformHash { get; set; }
    public string? RecordHash { get; set; }
    public string? RevealMode { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// Milliseconds as an int, which caps a single duration near 24.8 days.
    /// </summary>
    public int DurationMs { get; set; }
    public bool ApprovalRequired { get; set; }
    public string? ApprovalMethod { get; set; }
    public string? TemplateId { get; set; }
    public string? ExportTarget { get; set; }
}
