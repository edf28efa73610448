using System.Text.Json.Serialization;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// The client's settings file: the org server, the org policy from its help document, and the
/// user's startup and autofill choices. Unset choices read through the <c>…Enabled</c> properties.
/// </summary>
public sealed class ClientSettingsDocument
{
    public string? ServerUrl { get; set; }
    public string? AccountEmail { get; set; }
    public string? RegistrationMode { get; set; }
    public string? EntraTenantId { get; set; }
    public string? EntraClientId { get; set; }
    public bool? AllowEntraUnlock { get; set; }
    public byte[]? EscrowPublicKey { get; set; }
    public bool? StartWithWindows { get; set; }
    public bool? WatchLoginFields { get; set; }

    /// <summary>Launch at sign-in is never on unless chosen.</summary>
    [JsonIgnore]
    public bool StartWithWindowsEnabled => StartWithWindows ?? false;

    /// <summary>Watching native login fields is never on unless chosen.</summary>
    [JsonIgnore]
    public bool WatchLoginFieldsEnabled => WatchLoginFields ?? false;

    /// <summary>As in the help document, Entra unlock is allowed unless the org says otherwise.</summary>
    [JsonIgnore]
    public bool AllowEntraUnlockEnabled => AllowEntraUnlock ?? true;
}
