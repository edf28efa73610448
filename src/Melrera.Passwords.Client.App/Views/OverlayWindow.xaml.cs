using System.ComponentModel;
using System.Windows;
using Melrera.Passwords.Client.Autofill;

namespace Melrera.Passwords.Client.App.Views;

/// <summary>
/// The desktop confirmation before a fill, save or generate leaves the vault. Autofill asks from
/// worker threads, so every member crosses to this window's dispatcher. One prompt shows at a time;
/// a newer one declines the one still open.
/// </summary>
public partial class OverlayWindow : Window, IOverlayPresenter
{
    private TaskCompletionSource<OverlayDecision>? _pending;

    public OverlayWindow()
    {
        InitializeComponent();
    }

    bool IOverlayPresenter.IsVisible => Dispatcher.Invoke(() => IsVisible);

    /// <summary>Hiding answers an open prompt with Decline.</summary>
    void IOverlayPresenter.Hide() => Dispatcher.Invoke(() => Answer(OverlayDecision.Decline));

    public Task<OverlayDecision> ConfirmAsync(FillPrompt prompt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        return Dispatcher.InvokeAsync(() => Ask(prompt.Message), System.Windows.Threading.DispatcherPriority.Normal, cancellationToken)
            .Task.Unwrap();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The window is reused for every prompt: closing it declines and hides it.
        e.Cancel = true;
        Answer(OverlayDecision.Decline);
    }

    private Task<OverlayDecision> Ask(string message)
    {
        Answer(OverlayDecision.Decline);
        var pending = new TaskCompletionSource<OverlayDecision>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending = pending;
        MessageText.Text = message;
        Show();
        Activate();
        return pending.Task;
    }

    private void Answer(OverlayDecision decision)
    {
        var pending = _pending;
        _pending = null;
        if (IsVisible)
            Hide();
        pending?.TrySetResult(decision);
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => Answer(OverlayDecision.Confirm);

    private void Decline_Click(object sender, RoutedEventArgs e) => Answer(OverlayDecision.Decline);
}
