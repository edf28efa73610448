/*
 * Backs the unlock screen: it chooses which unlock methods to show from what the unlock service
 * reports, runs one unlock attempt at a time, and raises Unlocked once the service reaches the
 * Unlocked state. Every attempt (password, Hello, Entra, silent Entra and recovery key) goes
 * through RunUnlockAsync, which sets IsBusy, clears ErrorMessage and turns exceptions into
 * messages. Password and recovery attempts work on a buffer this class owns, and run the service
 * call off the UI thread. After a recovery-key unlock, it also tries to upload the recovery escrow
 * to the configured server.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Melrera.Passwords.Client.App.Services;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Client.App.ViewModels;

/// <summary>View model for the unlock screen.</summary>
public sealed class UnlockViewModel : ViewModelBase
{
    private readonly IUnlockService _unlock;
    /// <summary>
    /// Read once from settings at construction; it drives ShowRecoveryHint only.
    /// </summary>
    private readonly bool _entraConfigured;
    /// <summary>
    /// Set by the shell; false after any lock, which blocks TryAutoUnlockWithEntraAsync.
    /// </summary>
    private readonly bool _allowSilentEntra;
    private bool _isBusy;
    private bool _showEntra;
    private bool _showHello;
    private bool _showOtherOptions;
    private string? _errorMessage;

    public UnlockViewModel(IUnlockService unlock, bool allowSilentEntra = true)
    {
        ArgumentNullException.ThrowIfNull(unlock);
        _unlock = unlock;
        _allowSilentEntra = allowSilentEntra;
        _showHello = unlock.CanUnlockWithHello;
        _showEntra = unlock.CanUnlockWithEntra;
        // With neither Entra nor Hello available, the other options start expanded, so the
        // password and recovery form is the only method shown.
        _showOtherOptions = !_showEntra && !_showHello;
        _entraConfigured = ClientSettings.ToEntraOptions(ClientSettings.Load()) is not null;
        HelpCommand = new DelegateCommand(RequestHelp);
        // The command is enabled only while ShowMoreOptions is true, and the setters below refresh
        // that state.
        MoreOptionsCommand = new DelegateCommand(() => { ShowOtherOptions = true; }, () => ShowMoreOptions);
    }

    public ICommand HelpCommand { get; }

    public ICommand MoreOptionsCommand { get; }

    public event EventHandler? HelpRequested;

    public void RequestHelp() => HelpRequested?.Invoke(this, EventArgs.Empty);

    public bool ShowHello
    {
        get => _showHello;
        private set
        {
            // Dependent properties are raised only when the value actually changes.
            if (SetField(ref _showHello, value))
            {
                Raise(nameof(ShowPasswordMethods));
                Raise(nameof(Subtitle));
            }
        }
    }

    /// <summary>Microsoft Entra account on this device.</summary>
    public bool ShowEntra
    {
        get => _showEntra;
        private set
        {
            if (SetField(ref _showEntra, value))
            {
                Raise(nameof(ShowPasswordMethods));
                Raise(nameof(ShowMoreOptions));
                Raise(nameof(Subtitle));
                Raise(nameof(ShowRecoveryHint));
                ((DelegateCommand)MoreOptionsCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public bool ShowOtherOptions
    {
        get => _showOtherOptions;
        private set
        {
            if (SetField(ref _showOtherOptions, value))
            {
                Raise(nameof(ShowPasswordMethods));
                Raise(nameof(ShowMoreOptions));
                ((DelegateCommand)MoreOptionsCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>Master password and recovery key form.</summary>
    public bool ShowPasswordMethods => ShowOtherOptions || (!ShowEntra && !ShowHello);

    public bool ShowMoreOptions => (ShowEntra || ShowHello) && !ShowOtherOptions;

    /// <summary>
    /// Shown when the org has Entra configured but Entra unlock is not usable on this device.
    /// </summary>
    public bool ShowRecoveryHint => _entraConfigured && !ShowEntra;

    public string Subtitle => ShowEntra
        ? "Sign in with Microsoft to open your vault."
        : ShowHello
            ? "Unlock with Windows Hello."
            : "Unlock with your master password or recovery key.";

    /// <summary>
    /// Set before the silent attempt runs, so silent Entra is tried at most once per view model.
    /// </summary>
    public bool AutoEntraAttempted { get; private set; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetField(ref _isBusy, value))
                Raise(nameof(CanInteract));
        }
    }

    public bool CanInteract => !IsBusy;

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    public bool IsUnlocked => _unlock.State == UnlockState.Unlocked;

    public event EventHandler? Unlocked;

    /// <summary>
    /// Unlocks with the master password. The buffer is not disposed; the caller owns it and should
    /// zero it as soon as possible (the password box can pass its transient buffer directly).
    /// </summary>
    public async Task UnlockWithPasswordAsync(SecureBuffer password, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(password);
        // An empty buffer only sets a prompt and never reaches the service.
        if (password.Length == 0)
        {
            ErrorMessage = "Enter your master password.";
            return;
        }

        // The copy lets the caller zero its own buffer as soon as this call starts; the copy is
        // disposed only after the unlock task finishes.
        using var copy = SecureBuffer.CopyFrom(password.ReadOnlySpan);
        // The password unlock runs on a thread-pool thread, off the UI thread.
        await RunUnlockAsync(() => Task.Run(() => _unlock.UnlockWithPasswordAsync(copy, ct), ct), ct)
            .ConfigureAwait(true);
    }

    public Task UnlockWithHelloAsync(CancellationToken ct = default) =>
        RunUnlockAsync(() => _unlock.UnlockWithHelloAsync(ct), ct);

    public Task UnlockWithEntraAsync(CancellationToken ct = default) =>
        RunUnlockAsync(() => _unlock.UnlockWithEntraAsync(ct), ct);

    public async Task TryAutoUnlockWithEntraAsync(CancellationToken ct = default)
    {
        // Silent sign-in needs the shell's permission, a visible Entra option, no earlier attempt
        // and no attempt in progress.
        if (!_allowSilentEntra || !ShowEntra || AutoEntraAttempted || IsBusy)
            return;

        AutoEntraAttempted = true;
        await RunUnlockAsync(() => _unlock.UnlockWithEntraSilentAsync(ct), ct).ConfigureAwait(true);
        // A failed silent attempt leaves no error on screen, since the user did not start it.
        if (!IsUnlocked)
            ErrorMessage = null;
    }

    /// <summary>
    /// Unlocks with the recovery key. Accepts the key with or without the canonical group spacing.
    /// On success, best-effort uploads the recovery escrow so another device can enroll.
    /// </summary>
    public async Task UnlockWithRecoveryAsync(SecureBuffer recoveryKey, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(recoveryKey);
        if (recoveryKey.Length == 0)
        {
            ErrorMessage = "Paste your recovery key.";
            return;
        }

        // Parsing accepts the key with or without spacing; a key that fails to parse never reaches
        // the service.
        if (!RecoveryKeyFormat.TryParseUtf8(recoveryKey.ReadOnlySpan, out var parsed))
        {
            ErrorMessage = "Paste the recovery key from setup (64 hex characters; spaces are OK).";
            return;
        }

        // The parsed key stays alive through both the unlock and the escrow upload, and is
        // disposed afterwards.
        using (parsed)
        {
            await RunUnlockAsync(() => Task.Run(() => _unlock.UnlockWithRecoveryAsync(parsed, ct), ct), ct)
                .ConfigureAwait(true);

            // The escrow upload is attempted only after a successful unlock.
            if (_unlock.State == UnlockState.Unlocked)
                await TryUploadEscrowAsync(parsed, ct).ConfigureAwait(true);
        }
    }

    private async Task TryUploadEscrowAsync(SecureBuffer recoveryKey, CancellationToken ct)
    {
        try
        {
            var settings = ClientSettings.Load();
            // With no server URL configured, there is nowhere to upload to.
            if (string.IsNullOrWhiteSpace(settings.ServerUrl))
                return;

            await RecoveryEscrowClient.TryUploadAsync(
                settings.ServerUrl,
                _unlock.UserId,
                recoveryKey,
                settings.EscrowPublicKey,
                cancellationToken: ct).ConfigureAwait(true);
        }
        catch
        {
            // Ignore network failures.
        }
    }

    private async Task RunUnlockAsync(Func<Task> action, CancellationToken ct)
    {
        // A second attempt while one is running is dropped without any message.
        if (IsBusy)
            return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            ct.ThrowIfCancellationRequested();
            await action().ConfigureAwait(true);
            // An action can finish without throwing yet leave the vault locked, so the state is
            // checked before Unlocked is raised.
            if (_unlock.State == UnlockState.Unlocked)
                Unlocked?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            ErrorMessage = "Unlock cancelled.";
        }
        catch (UnlockException ex)
        {
            ErrorMessage = ex.Message;
            // A message containing "no longer valid" re-reads which methods are usable and expands
            // the other options, so the password and recovery form becomes visible.
            if (ex.Message.Contains("no longer valid", StringComparison.OrdinalIgnoreCase))
            {
                ShowEntra = _unlock.CanUnlockWithEntra;
                ShowHello = _unlock.CanUnlockWithHello;
                ShowOtherOptions = true;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Busy is cleared on every path, including errors and cancellation.
            IsBusy = false;
        }
    }
}
