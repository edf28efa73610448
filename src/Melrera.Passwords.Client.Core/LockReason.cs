namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Why a vault is being locked.
/// </summary>
public enum LockReason
{
    /// <summary>The user explicitly locked the vault.</summary>
    Explicit,
    /// <summary>
    /// Values are implicit, 0 to 4 in declaration order, so reordering renumbers them.
    /// </summary>
    Idle,
    SessionSwitch,
    /// <summary>"Sign Out" — explicit logout.</summary>
    Logout,
    FailedUnlock,
}
