using System.Text.Json.Serialization;

namespace Melrera.Passwords.Client.Autofill;

/// <summary>
/// Pinned browser extension IDs. <see cref="Ids"/> holds the IDs that ship compiled into this binary
/// (<see cref="ChromeExtensionOrigin"/> / <see cref="ChromePlaceholderId"/> / <see cref="FirefoxId"/>).
/// </summary>
public static class ExtensionAllowlist
{
    /// <summary>
    /// The production Chrome extension origin.
    /// </summary>
    public const string ChromeExtensionOrigin = "chrome-extension://fcpfblnfdkcbejahpgpkjenlnjbbghhd/";

    /// <summary>
    /// Build placeholder Chrome extension origin, also part of <see cref="Ids"/>.
    /// </summary>
    public const string ChromePlaceholderId = "chrome-extension://EXTENSION_ID_PLACEHOLDER/";

    /// <summary>
    /// Firefox gecko extension ID, pinned from the extension manifest.
    /// </summary>
    public const string FirefoxId = "melrera-passwords@example.com";

    /// <summary>
    /// Name Chrome / Edge must register under in
    /// <c>HKCU\Software\Google|Microsoft\...\NativeMessagingHosts</c>.
    /// </summary>
    public const string NativeMessagingHostName = "com.melrera.passwords";

    /// <summary>
    /// IDs that ship compiled into this binary, as a read-only set.
    /// </summary>
    public static readonly IReadOnlySet<string> Ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ChromeExtensionOrigin,
        ChromePlaceholderId,
        FirefoxId,
    };

    /// <summary>
    /// Checks the compiled-in pinned set only, case-insensitively and after normalization. Null, whitespace, or any
    /// unpinned ID returns <see langword="false"/>.
    /// </summary>
    public static bool IsAllowed(string? extensionId)
    {
        // This guard runs before Normalize, which throws on blank input, so null or blank input
        // returns false instead of throwing.
        if (string.IsNullOrWhiteSpace(extensionId))
            return false;
        return Ids.Contains(Normalize(extensionId));
    }

    /// <summary>
    /// The pinned default set OR <paramref name="extra"/>. <paramref name="extra"/> must already be normalized
    /// (<see cref="Normalize"/>) by its producer — this method still normalizes the incoming ID, since it can be
    /// called with any caller-supplied string.
    /// </summary>
    public static bool IsAllowed(string? extensionId, IReadOnlySet<string> extra)
    {
        if (IsAllowed(extensionId))
            return true;
        // This check is repeated so Normalize below never receives blank input and never throws.
        if (string.IsNullOrWhiteSpace(extensionId))
            return false;
        // The lookup uses the extra set's own comparer, so its entries must already be in
        // normalized form or they will not match.
        return extra.Contains(Normalize(extensionId));
    }

    /// <summary>
    /// Returns a stable normalized comparison key. Chromium IDs get a trailing slash appended when it is missing;
    /// other IDs (for example Firefox gecko IDs) are returned as-is apart from trimming. Blank input is rejected.
    /// </summary>
    public static string Normalize(string extensionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(extensionId);
        var id = extensionId.Trim();
        if (id.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase) && !id.EndsWith('/'))
            id += "/";
        return id;
    }

    // Chromium-family IDs use a `chrome-extension://` origin; a Firefox gecko ID is an `@`-shaped name.
    private static readonly string[] ChromiumImages = { "chrome.exe", "msedge.exe", "brave.exe", "opera.exe", "chromium.exe" };
    private static readonly string[] FirefoxImages = { "firefox.exe" };

    /// <summary>
    /// The browser image(s) <paramref name="extensionId"/> may be launched from, keyed by its own shape (see
    /// <see cref="ChromeExtensionOrigin"/>/<see cref="FirefoxId"/>). Empty for an ID of neither known shape.
    /// </summary>
    public static IReadOnlyList<string> BrowserImagesFor(string extensionId)
    {
        // Unlike IsAllowed, blank input throws here, because Normalize throws on it.
        var normalized = Normalize(extensionId);
        if (normalized.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase))
            return ChromiumImages;
        // Any ID containing '@', such as the Firefox ID, maps to the Firefox image list.
        if (normalized.Contains('@', StringComparison.Ordinal))
            return FirefoxImages;
        // An ID with neither shape maps to no browser image at all.
        return Array.Empty<string>();
    }
}

/// <summary>
/// Decoded message for a local autofill request. <c>PasswordB64</c> carries the password base64-encoded.
/// </summary>
public sealed class FillEnvelope
{
    [JsonPropertyName("t")]
    public string? T { get; set; }
    public string? ExtensionId { get; set; }
    public int? Pid { get; set; }
    public string? RequestId { get; set; }
    public string? Origin { get; set; }
    public string? TopOrigin { get; set; }
    public int? TabId { get; set; }
    public string? ItemId { get; set; }
    public List<FillMatchDto>? Items { get; set; }
    public string? Username { get; set; }
    public string? PasswordB64 { get; set; }
    public string? TotpCode { get; set; }
    public string? Field { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// Wire shape of one match sent to the extension — metadata only, never a secret. <c>ItemId</c> stays a plain
/// string here.
/// </summary>
public sealed class FillMatchDto
{
    public string? ItemId { get; set; }
    public string? Title { get; set; }
    public string? Username { get; set; }
    public bool HasTotp { get; set; }
}
