/*
 * Binds the client's settings screen to the stored settings document and to an optional unlock
 * service. The constructor reads the document once to seed the editable fields and the Entra
 * details. Save and TestServerAsync each reload the document, change only their own fields, and
 * write it back. The enroll and disable actions go through the unlock service, and computed CanX
 * properties gate them. A shared _busy flag switches commands off while a server probe or an Entra
 * enrollment is running, and the Saved and CloseRequested events report results to the view.
 */
using System;
using System.Net.Http;
using System.Windows.Input;
using Melrera.Passwords.Client.App.Services;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App.ViewModels;

public sealed class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Every ClientSettings Load and Save call receives this value, so all reads and writes go to
    /// the same location. A null value is passed through unchanged.
    /// </summary>
    private readonly string? _settingsRoot;
    private readonly IWindowsStartup _startup;
    /// <summary>
    /// When this is null, VaultUnlocked and every CanX property are false, and the enroll and
    /// disable methods return at once.
    /// </summary>
    private readonly IUnlockService? _unlock;
    private bool _startWithWindows;
    private bool _watchLoginFields;
    private string? _statusMessage;

    public SettingsViewModel(string? settingsRoot = null, IWindowsStartup? startup = null, IUnlockService? unlock = null, IOrgServerProbe? probe = null)
    {
        _settingsRoot = settingsRoot;
        _startup = startup ?? RegistryWindowsStartup.Instance;
        _unlock = unlock;
        // This document is read only once, to seed the fields. Later saves reload it, so any
        // settings not edited on this screen are taken from the stored document at the time of
        // saving.
        var doc = ClientSettings.Load(settingsRoot);
        _startWithWindows = doc.StartWithWindowsEnabled;
        _watchLoginFields = doc.WatchLoginFieldsEnabled;
        SaveCommand = new DelegateCommand(Save);
        // CanExecute reads _busy, so the test command switches itself off while a probe runs.
        // TestServerAsync raises CanExecuteChanged on both sides of that window.
        TestServerCommand = new DelegateCommand(async () => await TestServerAsync(), () => !_busy);
        CloseCommand = new DelegateCommand(RequestClose);
        EntraTenantId = doc.EntraTenantId ?? "";
        EntraClientId = doc.EntraClientId ?? "";
        AllowEntraUnlock = doc.AllowEntraUnlockEnabled;
        // The tenant ID must parse as a GUID and the client ID must not be blank. For example, a
        // tenant of "contoso" with a client ID gives false. This value is computed only here, so
        // it does not follow later changes to the settings.
        EntraConfigured = Guid.TryParse(doc.EntraTenantId, out _) && !string.IsNullOrWhiteSpace(doc.EntraClientId);
        _serverUrl = doc.ServerUrl ?? "";
        _accountEmail = doc.AccountEmail ?? "";
        _probe = probe ?? HttpOrgServerProbe.Instance;
        EnrollEntraCommand = new DelegateCommand(
            async () => await EnrollEntraAsync(),
            () => CanEnrollEntra);
        DisableEntraCommand = new DelegateCommand(DisableEntra, () => CanDisableEntra);
        DisableHelloCommand = new DelegateCommand(DisableHello, () => CanDisableHello);
    }

    public ICommand SaveCommand { get; }
    public ICommand TestServerCommand { get; }
    private readonly IOrgServerProbe _probe;
    private string _serverUrl = "";
    private string _accountEmail = "";
    /// <summary>
    /// This is a plain field with no change notification. Each method that flips it raises
    /// CanExecuteChanged on the commands whose predicates read it.
    /// </summary>
    private bool _busy;

    /// <summary>The org server URL the client connects to.</summary>
    public string ServerUrl
    {
        get => _serverUrl;
        set => SetField(ref _serverUrl, value);
    }

    /// <summary>Your organization-chosen account email.</summary>
    public string AccountEmail
    {
        get => _accountEmail;
        set => SetField(ref _accountEmail, value);
    }
    public ICommand CloseCommand { get; }
    public ICommand EnrollEntraCommand { get; }
    public ICommand DisableEntraCommand { get; }
    public ICommand DisableHelloCommand { get; }

    public string EntraTenantId { get; }
    public string EntraClientId { get; }
    public bool AllowEntraUnlock { get; }
    public bool EntraConfigured { get; }
    public bool VaultUnlocked => _unlock?.State == UnlockState.Unlocked;
    /// <summary>
    /// Enrollment is offered only when Entra unlock is visible but not yet usable. The property
    /// pattern is also false when _unlock is null.
    /// </summary>
    public bool CanEnrollEntra => !_busy && VaultUnlocked && EntraConfigured && AllowEntraUnlock &&
        _unlock is { CanUnlockWithEntra: false, IsEntraUnlockVisible: true };

    public bool CanDisableEntra => !_busy && VaultUnlocked &&
        _unlock is { CanUnlockWithEntra: true };
    public bool CanDisableHello => !_busy && VaultUnlocked &&
        _unlock is { CanUnlockWithHello: true };

    public event EventHandler? CloseRequested;
    public event EventHandler? Saved;

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set => SetField(ref _startWithWindows, value);
    }

    public bool WatchLoginFields
    {
        get => _watchLoginFields;
        set => SetField(ref _watchLoginFields, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public void Save()
    {
        // Validation runs before any load or write, so an invalid URL leaves the stored document
        // untouched. A blank URL skips validation and keeps the stored URL as it was.
        if (!string.IsNullOrWhiteSpace(ServerUrl) &&
            !OrgServerUrl.TryNormalize(ServerUrl, out _, out var err))
        {
            StatusMessage = err;
            return;
        }

        var doc = ClientSettings.Load(_settingsRoot);
        // The URL is normalized a second time to get the origin. Writing it back into ServerUrl
        // shows the canonical form in the bound field.
        if (!string.IsNullOrWhiteSpace(ServerUrl) &&
            OrgServerUrl.TryNormalize(ServerUrl, out var serverOrigin, out _))
        {
            doc.ServerUrl = serverOrigin;
            ServerUrl = serverOrigin;
        }
        // A blank entry leaves the stored email as it is; it is not cleared.
        if (!string.IsNullOrWhiteSpace(AccountEmail))
        {
            doc.AccountEmail = AccountEmail.Trim();
        }

        doc.StartWithWindows = StartWithWindows;
        doc.WatchLoginFields = WatchLoginFields;
        ClientSettings.Save(doc, _settingsRoot);
        // Startup registration is applied only after the document has been saved.
        _startup.Apply(StartWithWindows);
        StatusMessage = "Saved.";
        Saved?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Probes the server URL and, if reachable, applies its org policy.</summary>
    public async System.Threading.Tasks.Task TestServerAsync()
    {
        // A blank URL also fails here. If err is null, the fallback message is shown instead.
        if (!OrgServerUrl.TryNormalize(ServerUrl, out var origin, out var err))
        {
            StatusMessage = err ?? "Set the org server URL (https://vault.example).";
            return;
        }

        _busy = true;
        ((DelegateCommand)TestServerCommand).RaiseCanExecuteChanged();
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property setters and
            // events below run there.
            var result = await _probe.ProbeAsync(origin).ConfigureAwait(true);
            // When the server is unreachable, neither ServerUrl nor the stored document changes.
            // The finally block still clears _busy.
            if (!result.Reachable)
            {
                StatusMessage = result.Error ?? "Could not reach the org server.";
                return;
            }

            ServerUrl = origin;
            var doc = ClientSettings.Load(_settingsRoot);
            doc.ServerUrl = origin;
            // Any policy the server returns is merged into the document before the single save, so
            // the URL and the policy are written together.
            if (result.Help is not null)
            {
                ClientSettings.ApplyHelp(doc, result.Help);
            }
            ClientSettings.Save(doc, _settingsRoot);
            StatusMessage = $"Reached {origin}.";
            Saved?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _busy = false;
            ((DelegateCommand)TestServerCommand).RaiseCanExecuteChanged();
        }
    }

    public async System.Threading.Tasks.Task EnrollEntraAsync()
    {
        // The gate is re-checked so that direct calls obey the same rule as the command.
        if (_unlock is null || !CanEnrollEntra) return;

        // Both the enroll and disable predicates read _busy, so both commands are refreshed.
        _busy = true;
        ((DelegateCommand)EnrollEntraCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)DisableEntraCommand).RaiseCanExecuteChanged();
        try
        {
            await _unlock.EnrollEntraUnlockAsync(interactive: true).ConfigureAwait(true);
            StatusMessage = "Entra unlock enrolled on this PC.";
            Raise(nameof(CanEnrollEntra));
            Raise(nameof(CanDisableEntra));
        }
        catch (Exception ex)
        {
            // Any exception becomes status text. The CanX properties are not re-raised on this
            // path.
            StatusMessage = ex.Message;
        }
        finally
        {
            _busy = false;
            ((DelegateCommand)EnrollEntraCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)DisableEntraCommand).RaiseCanExecuteChanged();
        }
    }

    public void DisableEntra()
    {
        if (_unlock is null || !CanDisableEntra) return;
        // Only the unlock service changes here; the settings document is not written.
        _unlock.DisableEntraUnlock();
        StatusMessage = "Entra unlock removed from this PC. Org policy is unchanged.";
        Raise(nameof(CanEnrollEntra));
        Raise(nameof(CanDisableEntra));
        ((DelegateCommand)EnrollEntraCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)DisableEntraCommand).RaiseCanExecuteChanged();
    }

    public void DisableHello()
    {
        if (_unlock is null || !CanDisableHello) return;
        // Only the Hello state is refreshed; the Entra properties are not re-raised here.
        _unlock.DisableHelloUnlock();
        StatusMessage = "Windows Hello unlock removed from this PC. Microsoft unlock is unchanged.";
        Raise(nameof(CanDisableHello));
        ((DelegateCommand)DisableHelloCommand).RaiseCanExecuteChanged();
    }

    public void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
