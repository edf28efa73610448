/*
 * Drives the first-run setup screen. It loads saved client settings, lets the user save and probe
 * an org server URL, and adopts that server's registration mode from the returned help document.
 * When Entra is required or configured, it signs the user in with Microsoft. It then registers a
 * vault through the registrar, shows the recovery key once, and finally raises AccountReady with
 * the new layout and a copy of the wrap secret. The current Help document and the Entra ID token
 * are the shared state behind every derived visibility flag, so each setter raises its dependent
 * properties and command states by hand.
 */
using System.Windows.Input;
using Melrera.Passwords.Client.App.Services;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App.ViewModels;

/// <summary>
/// Callers are expected to run the steps in order: save or test the server, sign in with Entra when
/// required, create the account, then continue after the recovery key is shown.
/// </summary>
public sealed class FirstRunViewModel : ViewModelBase
{
    private readonly string? _settingsRoot;
    private readonly IOrgServerProbe _probe;
    private readonly IWindowsStartup _startup;
    private readonly IAccountRegistrar _registrar;
    private readonly IEntraAuth _entraAuth;
    private string _serverUrl = "";
    private string _email = "";
    private string _inviteToken = "";
    private string? _errorMessage;
    private string? _statusMessage;
    private string? _entraAccount;
    private string? _idToken;
    private EntraAuthResult? _entraIdentity;
    private string? _recoveryKeyDisplay;
    private bool _busy;
    private bool _startWithWindows;
    private bool _watchLoginFields;
    private SecureBuffer? _pendingPassword;
    private UserStoreLayout? _pendingLayout;

    /// <summary>
    /// Each dependency left null falls back to its production implementation, so tests can
    /// substitute only the services they need.
    /// </summary>
    public FirstRunViewModel(
        string? settingsRoot = null,
        IOrgServerProbe? probe = null,
        IWindowsStartup? startup = null,
        IAccountRegistrar? registrar = null,
        IEntraAuth? entraAuth = null)
    {
        _settingsRoot = settingsRoot;
        _probe = probe ?? HttpOrgServerProbe.Instance;
        _startup = startup ?? RegistryWindowsStartup.Instance;
        _registrar = registrar ?? AccountRegistrar.Instance;
        _entraAuth = entraAuth ?? new EntraUnlock();

        var doc = ClientSettings.Load(settingsRoot);
        // A blank saved URL is replaced with a placeholder origin so that the field and the
        // initial help document always have a value.
        _serverUrl = string.IsNullOrWhiteSpace(doc.ServerUrl) ? "https://vault.example" : doc.ServerUrl;
        _startWithWindows = doc.StartWithWindowsEnabled;
        _watchLoginFields = doc.WatchLoginFieldsEnabled;
        // The initial Help comes from saved settings only; no network call happens until Save or
        // Test runs.
        Help = IntegrationHelp.Create(_serverUrl, doc.RegistrationMode);

        // Commands gated on CanInteract are disabled while IsBusy is true, which prevents
        // overlapping probes, sign-ins or registrations.
        SaveCommand = new DelegateCommand(() => SaveAndProbeAsync(), () => CanInteract);
        TestCommand = new DelegateCommand(() => TestAsync(), () => CanInteract);
        HelpCommand = new DelegateCommand(() => RequestHelp());
        SignInEntraCommand = new DelegateCommand(() => SignInEntraAsync(), () => CanInteract && ShowEntraSignIn);
        CreateVaultCommand = new DelegateCommand(() => CreateVaultAsync(), () => CanCreateVault);
        ContinueCommand = new DelegateCommand(() => ContinueAfterRecovery(), () => ShowRecoveryKey);
        CopyRecoveryCommand = new DelegateCommand(() => CopyRecoveryKey(), () => ShowRecoveryKey);
    }

    public IntegrationHelpDocument Help { get; private set; }

    public ICommand SaveCommand { get; }
    public ICommand TestCommand { get; }
    public ICommand HelpCommand { get; }
    public ICommand SignInEntraCommand { get; }
    public ICommand CreateVaultCommand { get; }
    public ICommand ContinueCommand { get; }
    public ICommand CopyRecoveryCommand { get; }

    public event EventHandler? HelpRequested;
    public event EventHandler<AccountReadyEventArgs>? AccountReady;

    public string ServerUrl
    {
        get => _serverUrl;
        set => SetField(ref _serverUrl, value);
    }

    public string Email
    {
        get => _email;
        set => SetField(ref _email, value);
    }

    public string InviteToken
    {
        get => _inviteToken;
        set
        {
            // Refresh runs only on a real change, because CanCreateVault in invite-only mode
            // depends on whether the token is blank.
            if (SetField(ref _inviteToken, value))
            {
                Raise(nameof(CanCreateVault));
                ((DelegateCommand)CreateVaultCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public string? EntraAccount
    {
        get => _entraAccount;
        private set
        {
            if (SetField(ref _entraAccount, value))
            {
                RaiseEntraUi();
            }
        }
    }

    public string EntraButtonLabel =>
        IsEntraSignedIn ? "Use a different account" : "Sign in with Microsoft";

    /// <summary>
    /// The progress text appears only on the Entra path, where no password step precedes creation.
    /// </summary>
    public string CreateVaultLabel =>
        IsBusy && SkipMasterPassword ? "Creating your vault…" : "Create vault";

    public string? RecoveryKeyDisplay
    {
        get => _recoveryKeyDisplay;
        private set
        {
            // Setting a key hides the master password fields and enables Continue and Copy;
            // clearing it in ContinueAfterRecovery reverses both.
            if (SetField(ref _recoveryKeyDisplay, value))
            {
                Raise(nameof(ShowRecoveryKey));
                Raise(nameof(ShowMasterPassword));
                ((DelegateCommand)ContinueCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)CopyRecoveryCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public bool IsBusy
    {
        get => _busy;
        // Every member that reads CanInteract must be refreshed here, or buttons stay enabled or
        // disabled after an operation finishes.
        private set
        {
            if (SetField(ref _busy, value))
            {
                Raise(nameof(CanInteract));
                Raise(nameof(CanCreateVault));
                Raise(nameof(CreateVaultLabel));
                ((DelegateCommand)SaveCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)TestCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)SignInEntraCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)CreateVaultCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public bool CanInteract => !IsBusy;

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

    /// <summary>
    /// The mode is normalized on each read, so comparisons such as "closed" below see the canonical
    /// form.
    /// </summary>
    public string RegistrationMode => IntegrationHelp.NormalizeMode(Help.RegistrationMode);

    public bool ShowCreateAccount => RegistrationMode != "closed";

    public bool RequiresEntra => IntegrationHelp.RequiresMicrosoft(RegistrationMode);

    /// <summary>
    /// Settings are reloaded from disk on every evaluation, so this flag reflects the Entra options
    /// that the last Test or Save wrote.
    /// </summary>
    public bool ShowEntraSignIn =>
        RequiresEntra || ClientSettings.ToEntraOptions(ClientSettings.Load(_settingsRoot)) != null;

    public bool ShowInviteToken => IntegrationHelp.RequiresInvite(RegistrationMode);

    public bool ShowEmail => !RequiresEntra;

    /// <summary>
    /// Sign-in state depends on the stored ID token, not on EntraAccount, which can be blank even
    /// after a successful sign-in.
    /// </summary>
    public bool IsEntraSignedIn => !string.IsNullOrWhiteSpace(_idToken);

    /// <summary>
    /// After Entra sign-in, CreateAccountAsync wraps the vault with a generated random secret
    /// instead of a master password.
    /// </summary>
    public bool SkipMasterPassword => IsEntraSignedIn;

    public bool ShowMasterPassword => ShowCreateAccount && !SkipMasterPassword && !ShowRecoveryKey;

    /// <summary>
    /// For example, in an invite-only mode with a blank InviteToken this is false, even when the
    /// user is signed in and nothing is busy.
    /// </summary>
    public bool CanCreateVault =>
        ShowCreateAccount &&
        !ShowRecoveryKey &&
        CanInteract &&
        (!IntegrationHelp.RequiresInvite(RegistrationMode) || !string.IsNullOrWhiteSpace(InviteToken)) &&
        (!RequiresEntra || IsEntraSignedIn);

    public bool ShowRecoveryKey => !string.IsNullOrWhiteSpace(RecoveryKeyDisplay);

    /// <summary>
    /// Validates and normalizes the URL, persists it with the startup and login-watch toggles,
    /// applies the startup choice, then rebuilds Help for the normalized origin; it returns false
    /// and sets ErrorMessage only when the URL is invalid.
    /// </summary>
    public bool Save()
    {
        ErrorMessage = null;
        StatusMessage = null;
        if (!OrgServerUrl.TryNormalize(ServerUrl, out var normalized, out var error))
        {
            ErrorMessage = error;
            return false;
        }

        var doc = ClientSettings.Load(_settingsRoot);
        doc.ServerUrl = normalized;
        doc.StartWithWindows = StartWithWindows;
        doc.WatchLoginFields = WatchLoginFields;
        // The ??= keeps a registration mode already stored in the settings and fills it only when
        // none is stored.
        doc.RegistrationMode ??= Help.RegistrationMode;
        ClientSettings.Save(doc, _settingsRoot);
        _startup.Apply(StartWithWindows);
        ServerUrl = normalized;
        // The current Help is passed as the probe argument, so Entra and escrow values learned
        // from an earlier probe survive while the baseline is rebuilt for the new URL.
        ApplyHelpDocument(MergeHelp(normalized, doc.RegistrationMode ?? Help.RegistrationMode, Help));
        StatusMessage = "Saved. The client will use this URL for updates and sync. Restart is not required to keep the URL.";
        return true;
    }

    public async Task SaveAndProbeAsync()
    {
        // The probe runs only after a successful save, so an invalid URL never reaches the
        // network.
        if (!Save())
        {
            return;
        }

        await TestAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Returns true only when the server was reached. Exceptions thrown by the probe are not caught
    /// here and reach the caller, while finally still clears IsBusy.
    /// </summary>
    public async Task<bool> TestAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;
        if (!OrgServerUrl.TryNormalize(ServerUrl, out var origin, out var error))
        {
            ErrorMessage = error;
            return false;
        }

        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, which the following
            // property-change notifications rely on.
            var result = await _probe.ProbeAsync(origin).ConfigureAwait(true);
            if (!result.Reachable)
            {
                ErrorMessage = result.Error ?? "Could not reach the org server.";
                return false;
            }

            // When the server returns no help document, the current mode is kept.
            var mode = result.Help?.RegistrationMode ?? Help.RegistrationMode;
            ServerUrl = origin;
            ApplyHelpDocument(MergeHelp(origin, mode, result.Help));
            var doc = ClientSettings.Load(_settingsRoot);
            doc.ServerUrl = origin;
            doc.StartWithWindows = StartWithWindows;
            doc.WatchLoginFields = WatchLoginFields;
            // A returned help document is written into the settings through ApplyHelp; without
            // one, only the normalized mode is persisted.
            if (result.Help != null)
            {
                ClientSettings.ApplyHelp(doc, result.Help);
            }
            else
            {
                doc.RegistrationMode = IntegrationHelp.NormalizeMode(mode);
            }
            ClientSettings.Save(doc, _settingsRoot);
            var hint = Help.RegistrationHint;
            // For example, hint "Invite required." with a tenant ID gives "Reached <origin>.
            // Invite required. Entra sign-in is configured for this org."
            if (result.Help?.EntraTenantId is { Length: > 0 })
            {
                hint = string.IsNullOrWhiteSpace(hint)
                    ? "Entra sign-in is configured for this org."
                    : $"{hint} Entra sign-in is configured for this org.";
            }

            StatusMessage = string.IsNullOrWhiteSpace(hint)
                ? $"Reached {origin}."
                : $"Reached {origin}. {hint}";
            return true;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task SignInEntraAsync()
    {
        ErrorMessage = null;
        // Entra options come from saved settings, so a Test or Save that stored the org's Entra
        // configuration must come first.
        var entraOptions = ClientSettings.ToEntraOptions(ClientSettings.Load(_settingsRoot));
        if (entraOptions == null)
        {
            ErrorMessage = "This org has not configured Microsoft Entra for the Windows client yet.";
            return;
        }

        IsBusy = true;
        try
        {
            var identity = await _entraAuth
                .AcquireTokenInteractiveAsync(entraOptions, CancellationToken.None)
                .ConfigureAwait(true);
            // A missing ID token leaves any earlier sign-in state untouched.
            if (string.IsNullOrWhiteSpace(identity.IdToken))
            {
                ErrorMessage = "Microsoft sign-in did not return an ID token.";
                return;
            }

            _idToken = identity.IdToken;
            _entraIdentity = identity;
            EntraAccount = identity.PreferredUsername;
            if (!string.IsNullOrWhiteSpace(identity.PreferredUsername))
            {
                // The Entra username becomes the account email, because ShowEmail hides the email
                // field when Entra is required.
                Email = identity.PreferredUsername;
            }

            StatusMessage = null;
            // This raise is needed even when the EntraAccount setter did not fire (same account as
            // before), because _idToken changed and the derived flags depend on it.
            RaiseEntraUi();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// This passes no passwords, so it succeeds only on the Entra path; otherwise the null check
    /// below reports "Enter and confirm a master password."
    /// </summary>
    public Task CreateVaultAsync() => CreateAccountAsync(null, null);

    /// <summary>
    /// The checks run in this order: registration open, Entra sign-in, invite token, secret, email,
    /// then Save. Each failure sets ErrorMessage and returns before anything is registered.
    /// </summary>
    public async Task CreateAccountAsync(SecureBuffer? password, SecureBuffer? confirm)
    {
        ErrorMessage = null;
        if (!ShowCreateAccount)
        {
            ErrorMessage = "Registration is closed on this server.";
            return;
        }

        if (RequiresEntra && string.IsNullOrWhiteSpace(_idToken))
        {
            ErrorMessage = "Sign in with Microsoft first.";
            return;
        }

        if (IntegrationHelp.RequiresInvite(RegistrationMode) && string.IsNullOrWhiteSpace(InviteToken))
        {
            ErrorMessage = "This org is invite-only. Paste the invite token your administrator sent you.";
            return;
        }

        SecureBuffer? generated = null;
        SecureBuffer wrapSecret;
        if (SkipMasterPassword)
        {
            // The 32 random bytes are owned by this method, so each exit path after this point
            // disposes them.
            generated = SecureBuffer.Random(32);
            wrapSecret = generated;
        }
        else
        {
            if (password is null || confirm is null)
            {
                ErrorMessage = "Enter and confirm a master password.";
                return;
            }

            // The passwords are compared byte for byte on the buffers, with no conversion to
            // string.
            if (!password.ReadOnlySpan.SequenceEqual(confirm.ReadOnlySpan))
            {
                ErrorMessage = "The two passwords do not match.";
                return;
            }

            if (!PasswordPolicy.TryValidate(password.ReadOnlySpan, out var policyError))
            {
                ErrorMessage = policyError;
                return;
            }

            wrapSecret = password;
        }

        if (ShowEmail)
        {
            // The email check is minimal: any non-blank value that contains '@' passes.
            if (string.IsNullOrWhiteSpace(Email) || !Email.Contains('@', StringComparison.Ordinal))
            {
                ErrorMessage = "Enter your work email.";
                generated?.Dispose();
                return;
            }
        }

        // The server URL is persisted before registering, so the registrar and saved settings
        // agree on the origin.
        if (!Save())
        {
            generated?.Dispose();
            return;
        }

        IsBusy = true;
        try
        {
            // The registrar receives its own copy, which is disposed when the try block ends, so
            // neither the caller's password nor the generated secret is handed over.
            using var wrapCopy = SecureBuffer.CopyFrom(wrapSecret.ReadOnlySpan);
            var result = await _registrar
                .RegisterAsync(new AccountRegistrationRequest
                {
                    Origin = ServerUrl,
                    Password = wrapCopy,
                    Email = string.IsNullOrWhiteSpace(Email) ? null : Email.Trim(),
                    InviteToken = string.IsNullOrWhiteSpace(InviteToken) ? null : InviteToken.Trim(),
                    IdToken = _idToken,
                    SettingsRoot = _settingsRoot,
                    EscrowPublicKey = Help.EscrowPublicKey,
                })
                .ConfigureAwait(true);

            var doc = ClientSettings.Load(_settingsRoot);
            if (!string.IsNullOrWhiteSpace(Email))
            {
                doc.AccountEmail = Email.Trim();
                ClientSettings.Save(doc, _settingsRoot);
            }

            // Any earlier pending secret is released before the new copy replaces it. A copy is
            // kept because the generated secret is disposed in finally and the password buffer
            // belongs to the caller.
            _pendingPassword?.Dispose();
            _pendingPassword = SecureBuffer.CopyFrom(wrapSecret.ReadOnlySpan);
            _pendingLayout = result.Layout;
            // Only the formatted display string is kept; the raw recovery key buffer is disposed
            // right after formatting.
            RecoveryKeyDisplay = RecoveryKeyFormat.ToGroupedHex(result.RecoveryKey.ReadOnlySpan);
            result.RecoveryKey.Dispose();
            StatusMessage = SkipMasterPassword
                ? "Vault created. Save this recovery key. IT can also reveal an escrowed copy from Admin → Users if this PC is lost."
                : "Account created. Save this recovery key now — it is shown once. IT can also recover it from Admin → Users.";
        }
        catch (Exception ex)
        {
            // Any registration failure is shown as a message, and no recovery key or pending state
            // is set.
            ErrorMessage = ex.Message;
        }
        finally
        {
            generated?.Dispose();
            IsBusy = false;
        }
    }

    /// <summary>
    /// AccountReady handlers must take what they need from Password during the synchronous Invoke,
    /// because the buffer is disposed as soon as Invoke returns.
    /// </summary>
    public void ContinueAfterRecovery()
    {
        if (_pendingLayout == null || _pendingPassword == null)
        {
            ErrorMessage = "Create the account first.";
            return;
        }

        AccountReady?.Invoke(this, new AccountReadyEventArgs
        {
            Layout = _pendingLayout,
            Password = _pendingPassword,
            EntraIdentity = _entraIdentity,
        });
        _pendingPassword.Dispose();
        _pendingPassword = null;
        // Clearing the key hides the recovery panel and disables Continue and Copy through the
        // RecoveryKeyDisplay setter.
        RecoveryKeyDisplay = null;
    }

    public void CopyRecoveryKey()
    {
        if (string.IsNullOrWhiteSpace(RecoveryKeyDisplay))
        {
            return;
        }

        try
        {
            using var guard = new ClipboardGuard(new WpfClipboard());
            // Spaces from the grouped display are removed before copying, so the clipboard holds
            // the bare hex string, with a one-minute lifetime.
            guard.Copy(RecoveryKeyDisplay.Replace(" ", "", StringComparison.Ordinal), TimeSpan.FromMinutes(1));
            StatusMessage = "Recovery key copied. It will clear from the clipboard in one minute.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    public void RequestHelp()
    {
        HelpRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises every property that depends on _idToken or on the registration mode, and refreshes
    /// the command states that read them.
    /// </summary>
    private void RaiseEntraUi()
    {
        Raise(nameof(IsEntraSignedIn));
        Raise(nameof(SkipMasterPassword));
        Raise(nameof(ShowMasterPassword));
        Raise(nameof(ShowInviteToken));
        Raise(nameof(CanCreateVault));
        Raise(nameof(EntraButtonLabel));
        ((DelegateCommand)CreateVaultCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)SignInEntraCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Swaps Help and raises each flag derived from its registration mode, then the Entra-dependent
    /// flags, since CanCreateVault and ShowMasterPassword read both.
    /// </summary>
    private void ApplyHelpDocument(IntegrationHelpDocument help)
    {
        Help = help;
        Raise(nameof(Help));
        Raise(nameof(RegistrationMode));
        Raise(nameof(ShowCreateAccount));
        Raise(nameof(RequiresEntra));
        Raise(nameof(ShowEntraSignIn));
        Raise(nameof(ShowInviteToken));
        Raise(nameof(ShowEmail));
        RaiseEntraUi();
    }

    /// <summary>
    /// The baseline built from origin and mode supplies the title, URLs, mode, hint and topics; the
    /// probe document contributes only its Entra settings and escrow public key. With a null probe,
    /// the baseline is returned as it is.
    /// </summary>
    private static IntegrationHelpDocument MergeHelp(string origin, string mode, IntegrationHelpDocument? probe)
    {
        var baseline = IntegrationHelp.Create(origin, mode);
        if (probe == null)
        {
            return baseline;
        }

        return new IntegrationHelpDocument
        {
            Title = baseline.Title,
            Product = baseline.Product,
            Version = baseline.Version,
            ServerUrl = baseline.ServerUrl,
            WebsocketUrl = baseline.WebsocketUrl,
            RegistrationMode = baseline.RegistrationMode,
            RegistrationHint = baseline.RegistrationHint,
            EntraTenantId = probe.EntraTenantId,
            EntraClientId = probe.EntraClientId,
            AllowEntraUnlock = probe.AllowEntraUnlock,
            EscrowPublicKey = probe.EscrowPublicKey,
            Topics = baseline.Topics,
        };
    }
}
