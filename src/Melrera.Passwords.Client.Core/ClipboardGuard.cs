namespace Melrera.Passwords.Client.Core;

/// <summary>
/// Puts a secret on the clipboard and clears it after a delay, unless a later copy through this
/// guard has replaced it; releasing the guard leaves that clear to run. Without a clipboard every
/// call does nothing.
/// </summary>
public sealed class ClipboardGuard : IDisposable
{
    private readonly IClipboard? _clipboard;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private ITimer? _timer;
    private bool _holdsCopy;
    private bool _disposed;

    public ClipboardGuard(IClipboard? clipboard)
        : this(clipboard, null)
    {
    }

    public ClipboardGuard(IClipboard? clipboard, TimeProvider? time)
    {
        _clipboard = clipboard;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Copies <paramref name="text"/> and clears it once <paramref name="clearAfter"/> has passed.</summary>
    public void Copy(string text, TimeSpan clearAfter)
    {
        ArgumentNullException.ThrowIfNull(text);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_clipboard is null)
            {
                return;
            }

            _clipboard.SetText(text);
            _holdsCopy = true;
            // The earlier timer is dropped, so only the newest copy's clear runs.
            _timer?.Dispose();
            _timer = _time.CreateTimer(static state => ((ClipboardGuard)state!).Clear(), this, clearAfter, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Clears the clipboard now if it still holds a copy made through this guard.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            if (!_holdsCopy)
            {
                return;
            }

            _holdsCopy = false;
            _clipboard?.Clear();
        }
    }

    /// <summary>Refuses further copies; a copy already made is still cleared on time.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }
    }
}
