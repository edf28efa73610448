/*
 * Checks that the clipboard copy made through a guard is still cleared when its timeout passes on
 * a fake clock, even after the guard is disposed.
 */
using Melrera.Passwords.Client.Core;
using Microsoft.Extensions.Time.Testing;

namespace Melrera.Passwords.Tests.Core;

public sealed class ClipboardGuardTests
{
    [Fact]
    public void AReleasedGuardStillClearsItsCopyOnTime()
    {
        var clipboard = new Clipboard();
        var time = new FakeTimeProvider();
        using (var guard = new ClipboardGuard(clipboard, time))
        {
            guard.Copy("recovery key", TimeSpan.FromMinutes(1));
        }

        // The text stays until the clock moves. Advancing the fake clock by exactly the one-minute
        // timeout clears it.
        Assert.Equal("recovery key", clipboard.Text);
        time.Advance(TimeSpan.FromMinutes(1));
        Assert.Null(clipboard.Text);
    }

    private sealed class Clipboard : IClipboard
    {
        public string? Text { get; private set; }

        public void SetText(string text) => Text = text;

        public void Clear() => Text = null;
    }
}
