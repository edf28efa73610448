namespace Melrera.Passwords.Shared;

/// <summary>
/// A single integration help entry, authored per feature.
/// </summary>
public sealed class HelpTopic
{
    /// <summary>Stable key, e.g. "rp-ssms-executeasync".</summary>
    public required string Key { get; init; }
    /// <summary>Human title, e.g. "Unlock a secret over SSMS query mode".</summary>
    public required string Title { get; init; }
    /// <summary>Functional area it belongs to, e.g. "SSMS plugin @query mode".</summary>
    public required string Area { get; init; }
    /// <summary>Platforms this applies to: windows, linux, any.</summary>
    public required string[] Platform { get; init; }
    /// <summary>One-sentence summary an AI can lead with.</summary>
    public required string Summary { get; init; }
    /// <summary>What this does in terms of effect.</summary>
    public required string Effect { get; init; }
    /// <summary>Exact caller-side shapes (SQL PRINT, OPENJSON, diag statements).</summary>
    public required string[] CallerShape { get; init; }
    /// <summary>The pitfalls this feature must warn about.</summary>
    public required string[] Pitfalls { get; init; }
    /// <summary>Distinctive text a failure message may carry, so a reader can match a
    /// verbatim error string to this topic.</summary>
    public string[] ErrorMarkers { get; init; } = [];
    /// <summary>Optional hint for regenerating a key after a failure.</summary>
    public string? RegenerateKeyHint { get; init; }
}
