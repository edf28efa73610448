using System;
using System.Threading;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Single-instance handshake for the desktop app: the first process owns a named mutex
/// and an auto-reset event; a second launch request can't open another window, so it pokes the
/// event and exits, and the owner raises <see cref="ShowRequested"/>.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    public const string DefaultMutexName = @"Local\MelreraPasswords.Client";
    public const string DefaultShowName = @"Local\MelreraPasswords.Client.Show";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;
    private readonly Thread _watch;
    private volatile bool _disposed;

    private SingleInstanceGuard(Mutex mutex, EventWaitHandle show)
    {
        _mutex = mutex;
        _show = show;
        _watch = new Thread(Watch) { IsBackground = true, Name = "MelreraPasswords.SingleInstance" };
        _watch.Start();
    }

    /// <summary>Raised on a background thread when another launch asks this instance to show itself.</summary>
    public event EventHandler? ShowRequested;

    /// <summary>
    /// Acquires the per-user mutex. Returns null when another instance already owns it — the caller
    /// should <see cref="RequestShowExisting"/> and exit.
    /// </summary>
    public static SingleInstanceGuard? TryCreate(string? mutexName = null, string? showName = null)
    {
        // initiallyOwned together with createdNew decides the owner; when the mutex already exists
        // this process doesn't own it, so the handle is dropped and null returned.
        var mutex = new Mutex(initiallyOwned: true, mutexName ?? DefaultMutexName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            return null;
        }

        // The show event is created only by the owner; a later launch opens the same name to
        // signal it.
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, showName ?? DefaultShowName);
        return new SingleInstanceGuard(mutex, show);
    }

    /// <summary>Used by a launch that arrived while another instance owns the mutex.</summary>
    public static void RequestShowExisting(string? showName = null)
    {
        // Auto-reset means one Set wakes the watcher once; if no owner exists, this just creates
        // and drops an unsignalled event.
        using var existingShow = new EventWaitHandle(false, EventResetMode.AutoReset, showName ?? DefaultShowName);
        existingShow.Set();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Setting the event wakes the watcher early; with _disposed already true it exits without
        // raising ShowRequested.
        try { _show.Set(); } catch (ObjectDisposedException) { }
        try
        {
            // Wait up to 2 s for the watcher, then interrupt it, so the handle isn't disposed
            // while a wait may still use it.
            if (!_watch.Join(TimeSpan.FromSeconds(2)))
                _watch.Interrupt();
        }
        catch (ThreadStateException) { }

        _show.Dispose();
        // ReleaseMutex throws ApplicationException when the calling thread doesn't own the mutex,
        // for example when disposed from a different thread than the one that created it.
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { /* not owned on disposal races */ }
        _mutex.Dispose();
    }

    private void Watch()
    {
        while (!_disposed)
        {
            try
            {
                // The 500 ms wait bounds how long the loop takes to notice disposal; the second
                // _disposed check stops an event raised during shutdown.
                if (_show.WaitOne(TimeSpan.FromMilliseconds(500)) && !_disposed)
                    ShowRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (ObjectDisposedException) { break; }
            catch (AbandonedMutexException) { /* owner crashed; keep watching */ }
            catch (ThreadInterruptedException) { break; }
        }
    }
}
