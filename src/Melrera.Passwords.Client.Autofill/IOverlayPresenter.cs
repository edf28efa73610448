namespace Melrera.Passwords.Client.Autofill;

/// <summary>
/// The desktop confirmation shown before a fill, save or generate leaves the vault.
/// </summary>
public interface IOverlayPresenter
{
    bool IsVisible { get; }

    void Hide();

    Task<OverlayDecision> ConfirmAsync(FillPrompt prompt, CancellationToken cancellationToken = default);
}

/// <summary>
/// What the overlay asks the user, in one sentence.
/// </summary>
public sealed record FillPrompt(string Message);

/// <summary>
/// The user's answer to a <see cref="FillPrompt"/>. Anything but <see cref="Confirm"/> refuses.
/// </summary>
public enum OverlayDecision
{
    Decline,
    Confirm,
}
