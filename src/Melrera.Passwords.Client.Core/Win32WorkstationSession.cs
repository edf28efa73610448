using System;
using System.Reflection;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Windows logon-session switch observer. It is intentionally reflection-bound so this portable
/// core does not import a Windows-only assembly; desktop shells that reference
/// Microsoft.Win32.SystemEvents get notifications for lock and logoff switches.
/// </summary>
public sealed class Win32WorkstationSession : IWorkstationSession
{
    private EventInfo? _event;
    private Delegate? _handler;
    private bool _disposed;

    /// <summary>Raised on a session switch that represents a workstation lock or logoff.</summary>
    public event EventHandler? SessionLocked;

    /// <summary>
    /// Returns null off Windows, when SystemEvents cannot be resolved, or when binding fails;
    /// IdleLock then falls back to idle checks only.
    /// </summary>
    public static Win32WorkstationSession? TryCreate()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The standalone assembly name is tried first, then the older System assembly
            // location; throwOnError false turns a missing type into null.
            var type = Type.GetType("Microsoft.Win32.SystemEvents, Microsoft.Win32.SystemEvents", false) ??
                       Type.GetType("Microsoft.Win32.SystemEvents, System", false);
            var eventInfo = type?.GetEvent("SessionSwitch", BindingFlags.Public | BindingFlags.Static);
            if (type == null || eventInfo?.EventHandlerType == null) return null;
            var session = new Win32WorkstationSession();
            var method = typeof(Win32WorkstationSession)
                .GetMethod(nameof(OnSessionSwitch), BindingFlags.Instance | BindingFlags.NonPublic);
            if (method is null) return null;
            // The delegate is built for the event's own handler type, which works because
            // OnSessionSwitch takes a base EventArgs.
            var handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, session, method!);
            eventInfo.AddEventHandler(null, handler);
            session._event = eventInfo;
            session._handler = handler;
            return session;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_event != null && _handler != null)
        {
            // Removal can fail while the process or session is ending; that failure is swallowed
            // so Dispose never throws.
            try { _event.RemoveEventHandler(null, _handler); } catch { /* session ends */ }
        }
    }

    // Microsoft.Win32.SessionSwitchReason.SessionLock; avoids a desktop-only type reference in this core.
    private void OnSessionSwitch(object? sender, EventArgs e)
    {
        // The enum value is compared by name through reflection, so no compile-time reference to
        // SessionSwitchReason is needed.
        var reason = e.GetType().GetProperty("Reason")?.GetValue(e)?.ToString();
        if (reason is "SessionLock" or "SessionLogoff")
            SessionLocked?.Invoke(this, EventArgs.Empty);
    }
}
