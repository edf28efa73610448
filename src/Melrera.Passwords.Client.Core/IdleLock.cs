using System;
using System.Threading;

namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Locks an unlocked workstation after no local activity or logon lock/switch events.
/// Idleness follows physical input, not synchronization or background WebSocket messages.
/// </summary>
public sealed class IdleLock : IDisposable
{
    private readonly IUnlockService _unlock;
    private readonly TimeSpan _timeout;
    private readonly TimeProvider _time;
    private readonly IWorkstationSession? _session;
    private readonly ITimer _timer;
    private readonly object _gate = new();
    private DateTimeOffset _lastActivity;
    private bool _disposed;

    public IdleLock(IUnlockService unlock, TimeSpan timeout, IWorkstationSession? session = null, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(unlock);
        if (timeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout));
        _unlock = unlock;
        _timeout = timeout;
        _time = time ?? TimeProvider.System;
        _session = session ?? Win32WorkstationSession.TryCreate();
        // Idle time is measured from construction, so a fresh instance never locks before one full
        // timeout has passed.
        _lastActivity = _time.GetUtcNow();
        if (_session != null)
            _session.SessionLocked += OnSessionLocked;

        // Check frequently enough for responsive short timeouts without introducing a noticeable background wakeup.
        var interval = timeout < TimeSpan.FromSeconds(1) ? timeout : TimeSpan.FromSeconds(1);
        // The static lambda takes the instance through the state argument; the timer fires every
        // interval, which is capped at one second.
        _timer = _time.CreateTimer(static state => ((IdleLock)state!).Check(), this, interval, interval);
    }

    /// <summary>Call from the shell for a user interface-thread input event. Safe from any thread.</summary>
    public void RecordActivity()
    {
        lock (_gate) _lastActivity = _time.GetUtcNow();
    }

    /// <summary>
    /// Only the activity timestamp is read under the lock; Lock is called outside it, so a slow
    /// lock never holds up RecordActivity.
    /// </summary>
    public void Check()
    {
        DateTimeOffset last;
        lock (_gate)
        {
            if (_disposed) return;
            last = _lastActivity;
        }
        if (_unlock.State == UnlockState.Unlocked &&
            _time.GetUtcNow() - last >= _timeout)
        {
            _unlock.Lock(LockReason.Idle);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        // The disposed flag is set first, so a timer tick that is still running returns early from
        // Check instead of locking after disposal.
        _timer.Dispose();
        if (_session != null)
        {
            _session.SessionLocked -= OnSessionLocked;
            _session.Dispose();
        }
    }

    /// <summary>
    /// Raised from the session object's event, which may arrive on a thread other than the timer's;
    /// an already locked vault is left alone.
    /// </summary>
    private void OnSessionLocked(object? sender, EventArgs e)
    {
        if (_unlock.State == UnlockState.Unlocked)
            _unlock.Lock(LockReason.SessionSwitch);
    }
}
