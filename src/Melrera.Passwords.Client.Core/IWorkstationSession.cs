namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Injectable seam over workstation session notifications, so a fake can be substituted.
/// </summary>
public interface IWorkstationSession : IDisposable
{
    /// <summary>
    /// Handlers receive plain EventArgs, so no detail about the lock is carried.
    /// </summary>
    event EventHandler SessionLocked;
}
