using System;
using System.Threading;
using System.Threading.Tasks;
using Melrera.Passwords.Client.Autofill;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Desktop stand-in for the shared overlay presenter: the autofill overlay picker is a follow-up,
/// so a credential match is chosen for the user (resolve already ranks exact URI matches first)
/// and the overlay itself never shows.
/// </summary>
public sealed class OverlayPresenterStub : IOverlayPresenter
{
    /// <summary>
    /// The overlay never shows, so this is always false and Hide has nothing to do.
    /// </summary>
    public bool IsVisible => false;

    public void Hide()
    {
    }

    /// <summary>
    /// Every prompt is confirmed at once, but a null prompt or an already cancelled token still
    /// fails the way a real presenter's would.
    /// </summary>
    public Task<OverlayDecision> ConfirmAsync(FillPrompt prompt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(OverlayDecision.Confirm);
    }
}
