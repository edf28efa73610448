namespace Melrera.Passwords.Client.Core;

/// <summary>
/// The sync connection state shown to the user.
/// </summary>
public enum SyncConnectionState
{
    /// <summary>
    /// Offline is zero, so a default or uninitialized value reads as Offline.
    /// </summary>
    Offline,
    Connecting,
    Syncing,
    /// <summary>Currently connected and caught up.</summary>
    Online,
    /// <summary>The last sync failed.</summary>
    Error,
}
