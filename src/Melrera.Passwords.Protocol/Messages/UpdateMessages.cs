namespace Melrera.Passwords.Protocol.Messages;

/// <summary>
/// AUTH 2026-06: the "a newer client is available" hint. <c>LatestVersion</c> + <c>Urgent</c> are
/// UNSIGNED steering (a relay can only cause a spurious/suppressed prompt; updates are advisory). The
/// install is only ever driven by the device-signed <see cref="ClientReleaseManifest"/> fetched
/// separately via the existing client_releases.* endpoints, verified against the TOFU max_client_version.
/// </summary>
public sealed class ClientUpdateAvailableMessage
{
    /// <summary>
    /// Required. It is a free-form version string, not parsed here.
    /// </summary>
    public required string LatestVersion { get; init; }
    public bool Urgent { get; set; }
    public string? SecurityReason { get; set; }
    /// <summary>
    /// Nullable and omitted when absent.
    /// </summary>
    public byte[]? UpdateMac { get; set; }   // routing hint; NOT over the manifest - see protocol spec
}

/// <summary>
/// One device-privileged (AUTH 2026-05: device-scope) client-release manifest: same bytes the public
/// release endpoint serves; <c>ManifestSig</c> is the ECDSA-P256 signature by the vendor-attestation key
/// over the canonical bytes verified against the SERVER-PINNED <c>expected_signer_fingerprint</c> (wrapper:
/// <c>SignedClientReleaseManifest</c> = <c>{manifestSig}</c> + these flattened fields).
/// </summary>
public sealed class ClientReleaseManifest
{
    /// <summary>
    /// Every descriptive field is required, so a manifest missing any of them fails to deserialise.
    /// Only DownloadUrl and ManifestSig may be absent.
    /// </summary>
    public required string Component { get; init; }
    public required string Channel { get; init; }
    public required string Version { get; init; }
    public required string Kind { get; init; }
    public required string Os { get; init; }
    public required string Arch { get; init; }
    public required string Filename { get; init; }
    /// <summary>
    /// The payload size as a long, so sizes above 2 GiB fit.
    /// </summary>
    public required long Size { get; init; }
    public required string Sha256Hex { get; init; }
    public string? DownloadUrl { get; init; }
    public byte[]? ManifestSig { get; set; }
}

/// <summary>The server's accept/reject verdict on a published client-release manifest.</summary>
public sealed class PublishClientReleaseResponse
{
    /// <summary>
    /// Outcome is a plain string, not an enum. The comment lists the values in use, and clients
    /// compare against those literals.
    /// </summary>
    public required string Outcome { get; init; } // accepted | release_conflict | signature_invalid | signer_pin_mismatch | signer_unset
    public required string Detail { get; init; }
    /// <summary>
    /// Required on every outcome, rejections included.
    /// </summary>
    public required Guid UploadId { get; init; }
}
