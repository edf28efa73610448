/*
 * Tracks vault unlock states, with a separate in-progress state for each unlock method.
 */
namespace Melrera.Passwords.Client.Core;

public enum UnlockState
{
    Locked,
    UnlockingPassword,
    UnlockingHello,
    UnlockingEntra,
    UnlockingRecovery,
    Unlocked,
    LoggedOut,
}
