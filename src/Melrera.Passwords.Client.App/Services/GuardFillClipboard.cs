using System;
using Melrera.Passwords.Client.Autofill;
using Melrera.Passwords.Client.Core;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Bridges the autofill routing layer's clipboard port onto the desktop app's
/// <see cref="ClipboardGuard"/>, which writes via the STA dispatcher and clears only when the
/// clipboard still holds the value we put there.
/// </summary>
internal sealed class GuardFillClipboard : IFillClipboard, IDisposable
{
    /// <summary>
    /// The guard is owned here and released only through Dispose, so this adapter must be disposed
    /// with the app.
    /// </summary>
    private readonly ClipboardGuard _guard = new(new WpfClipboard());

    /// <summary>
    /// Pass-through: the clear timing and the check that the value is unchanged both live in the
    /// guard.
    /// </summary>
    public void Copy(string text, TimeSpan clearAfter) => _guard.Copy(text, clearAfter);

    public void Dispose() => _guard.Dispose();
}
