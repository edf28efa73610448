/*
 * Decides which screen the main window shows (first run, unlock, vault item list, help, settings,
 * history or team members) from the unlock service's state, and starts and stops the services that
 * belong to an unlocked session. Unlocking, from the unlock screen or from first-run account
 * creation, leads to ShowVault, which builds the item list, a fresh idle lock and the autofill
 * host; sync then starts and convenience-unlock enrollment runs in the background. Locking undoes
 * this: autofill, sync and the idle lock are torn down, the cached item list is dropped, and the
 * unlock screen returns with silent Entra sign-in turned off. A one-second dispatcher timer feeds
 * system-wide input into the idle lock while unlocked, and notices when the core has locked by
 * itself.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Melrera.Passwords.Client.App.ViewModels;
using Melrera.Passwords.Client.App.Views;
using Melrera.Passwords.Client.Autofill;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Core.ImportExport;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Shared;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// Ties the unlock service, idle lock, autofill hosting, and main window together. Owns the client
/// app lock state; the core only exposes destructive lock and events.
/// </summary>
internal sealed class AppShell : IDisposable
{
    /// <summary>
    /// Automatic vault lock after keyboard/mouse idle. The vault can also lock when the workstation
    /// locks or the user locks manually.
    /// </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);

    private readonly MainWindow _window;
    private readonly IOverlayPresenter _overlay;
    /// <summary>
    /// Drives Poll once a second; it is stopped only in Dispose.
    /// </summary>
    private readonly DispatcherTimer _poll;
    /// <summary>
    /// Null until a store is opened, and every surface choice falls back to the first-run screen
    /// while it is null.
    /// </summary>
    private IUnlockService? _unlock;
    private IdleLock? _idle;
    /// <summary>
    /// Rebuilt on each StartFill and disposed by StopFill, so at most one autofill host exists at a
    /// time.
    /// </summary>
    private FillSessionHost? _fill;
    private FirstRunViewModel? _firstRun;
    /// <summary>
    /// Set to null whenever the vault locks or another store opens, so ItemListSession.Show does
    /// not receive the previous session's list.
    /// </summary>
    private ItemListViewModel? _items;
    private SyncSessionHost? _sync;
    /// <summary>The open history view's store handle, with its copy of the vault key.</summary>
    private VaultImportExport? _historyIo;
    /// <summary>
    /// Guid.Empty until a store is opened; StartFill does not start autofill while it is empty.
    /// </summary>
    private Guid _userId;
    private bool _disposed;
    /// <summary>
    /// Where help returns when it closes; it is cleared before being invoked, so a repeated close
    /// event does nothing.
    /// </summary>
    private Action? _afterHelp;
    /// <summary>
    /// True only for the first unlock screen after Start; every lock path sets it false so the
    /// unlock screen does not immediately sign back in silently.
    /// </summary>
    private bool _allowSilentEntra = true;

    public AppShell(MainWindow window, IOverlayPresenter? overlay = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        _window = window;
        _overlay = overlay ?? new OverlayWindow();

        // The null-conditional calls matter because _idle is null whenever the vault is locked, so
        // input then is ignored.
        _window.LockRequested += (_, _) => LockVault(LockReason.Explicit);
        _window.PreviewMouseDown += (_, _) => _idle?.RecordActivity();
        _window.PreviewKeyDown += (_, _) => _idle?.RecordActivity();
        // The timer runs from construction, even before Start; Poll returns early until an unlock
        // service exists.
        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _poll.Tick += (_, _) => Poll();
        _poll.Start();

        // One sync host serves the shell's whole lifetime and is stopped and restarted across lock
        // and unlock; status changes go to whatever item list is current.
        _sync = new SyncSessionHost(window.Dispatcher);
        _sync.StatusChanged += (_, _) => ApplySyncStatus();
    }

    /// <summary>The overlay presenter used for fill suggestions.</summary>
    public IOverlayPresenter Overlay => _overlay;

    /// <summary>
    /// Starts the shell with the set of stores in this install: empty means first run, otherwise the
    /// first store opens on the unlock screen.
    /// </summary>
    public void Start(IReadOnlyList<UserStoreLayout> stores)
    {
        ArgumentNullException.ThrowIfNull(stores);
        if (stores.Count == 0)
        {
            ShowFirstRun();
            return;
        }

        // Settings are refreshed from the server before the Entra options are read from them. Only
        // the first store in the list is opened here.
        ClientSettings.TryRefreshFromServer();
        // Drops any item list from a previous session before the new unlock service is created.
        _items = null;
        _unlock = new UnlockService(
            stores[0],
            entraOptions: ClientSettings.ToEntraOptions(ClientSettings.Load()));
        _userId = stores[0].UserId;
        _allowSilentEntra = true;
        ShowUnlock();
    }

    /// <summary>Locks the vault and returns to the unlock screen.</summary>
    public void LockVault(LockReason reason)
    {
        // Tears down autofill, sync and the idle lock before asking the core to lock.
        StopFill();
        _sync?.Stop();
        _idle?.Dispose();
        _idle = null;
        _items = null;
        try
        {
            // Any failure from the core lock is swallowed, so the screen still changes.
            _unlock?.Lock(reason);
        }
        catch
        {
            // Lock is best-effort when identity is already gone; still return to the lock screen.
        }

        if (_unlock is null)
        {
            ShowFirstRun();
            return;
        }

        // After an explicit or idle lock, the unlock screen must wait for the user rather than
        // sign in silently.
        _allowSilentEntra = false;
        ShowUnlock();
    }

    public void ShowIntegrationHelp()
    {
        // Ignored while help is already on screen.
        if (_window.IsShowingHelp)
            return;
        ShowHelp(ResumeSurface());
    }

    public void ShowSettings()
    {
        if (_window.IsShowingSettings)
            return;
        // The return surface is captured before settings replace the current view.
        var resume = ResumeSurface();
        var vm = new SettingsViewModel(unlock: _unlock);
        // After a save, autofill and sync are started again only if the vault is unlocked;
        // StartFill disposes the old autofill host first.
        vm.Saved += (_, _) =>
        {
            if (_unlock?.State == UnlockState.Unlocked)
            {
                StartFill();
                StartSync();
            }
        };
        vm.CloseRequested += (_, _) => resume();
        _window.ShowSettings(vm);
    }

    public void Dispose()
    {
        // The _disposed flag makes a second Dispose a no-op and also stops any timer tick already
        // queued from acting.
        if (_disposed)
            return;
        _disposed = true;
        _poll.Stop();
        StopFill();
        _sync?.Dispose();
        _sync = null;
        _idle?.Dispose();
        _idle = null;
        // The unlock service goes last, after the idle lock and autofill that were built on it.
        _unlock?.Dispose();
        _unlock = null;
        _items = null;
        _overlay.Hide();
    }

    // -- surfaces ------------------------------------------------------------

    private void ShowUnlock()
    {
        // Autofill is stopped on every trip to the unlock screen, whatever led there.
        StopFill();

        if (_unlock is null)
        {
            ShowFirstRun();
            return;
        }

        // The current _allowSilentEntra value is passed to the new view model when it is built.
        var vm = new UnlockViewModel(_unlock, _allowSilentEntra);
        vm.Unlocked += (_, _) => OnUnlocked();
        // Help opened from the unlock screen returns to a fresh unlock screen.
        vm.HelpRequested += (_, _) => ShowHelp(ShowUnlock);
        _window.ShowUnlock(vm);
    }

    private void OnUnlocked()
    {
        ShowVault();
        StartSync();
        // Fire-and-forget: enrollment catches its own errors and shows them on the item list.
        _ = EnrollConvenienceAsync();
    }

    private void ShowFirstRun()
    {
        // The first-run view model is created once and reused; each handler is removed before
        // being added, so repeated visits do not subscribe twice and run OnAccountReady more than
        // once.
        _firstRun ??= new FirstRunViewModel();
        _firstRun.HelpRequested -= FirstRunHelp;
        _firstRun.HelpRequested += FirstRunHelp;
        _firstRun.AccountReady -= OnAccountReady;
        _firstRun.AccountReady += OnAccountReady;
        _window.ShowFirstRun(_firstRun);
    }

    private void FirstRunHelp(object? sender, EventArgs e) => ShowHelp(ShowFirstRun);

    /// <summary>
    /// Async void event handler: the try block below catches any failure from unlocking through
    /// showing the vault.
    /// </summary>
    private async void OnAccountReady(object? sender, AccountReadyEventArgs e)
    {
        // Copies the password into a buffer this method owns and disposes when it returns,
        // separate from the event args' buffer.
        using var password = SecureBuffer.CopyFrom(e.Password.ReadOnlySpan);
        _items = null;
        // Any previous unlock service is disposed and replaced by one for the store layout the
        // first-run flow just created.
        _unlock?.Dispose();
        _unlock = new UnlockService(
            e.Layout,
            entraOptions: ClientSettings.ToEntraOptions(ClientSettings.Load()));
        _userId = e.Layout.UserId;

        try
        {
            // ConfigureAwait(true) keeps the rest of the method on the UI thread, which the window
            // calls below need.
            await _unlock.UnlockWithPasswordAsync(password).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(e.EntraIdentity?.PreferredUsername))
                TryRememberEmail(e.EntraIdentity.PreferredUsername);
            ShowVault();
            StartSync();
            // Hands the identity from account setup to enrollment, unlike the call in OnUnlocked,
            // which passes none.
            _ = EnrollConvenienceAsync(e.EntraIdentity);
        }
        catch (Exception)
        {
            // Account exists; send the user to sign in.
            ShowUnlock();
        }
    }

    /// <summary>The surface to return to when help or settings close: vault when unlocked.</summary>
    private Action ResumeSurface()
    {
        // A lambda is used because ShowVault has an optional parameter, so its method group does
        // not convert to Action.
        if (_unlock?.State == UnlockState.Unlocked)
            return () => ShowVault();
        if (_unlock is not null)
            return ShowUnlock;
        return ShowFirstRun;
    }

    private void ShowHelp(Action after)
    {
        // The target is held in a field and read and cleared on close, so only the first close
        // event navigates.
        _afterHelp = after;
        var vm = new HelpViewModel();
        vm.CloseRequested += (_, _) =>
        {
            var dest = _afterHelp;
            _afterHelp = null;
            dest?.Invoke();
        };
        _window.ShowHelp(vm);
    }

    private void ShowVault(string? status = null)
    {
        // A vault that is no longer unlocked sends the user to the unlock screen instead, with
        // silent sign-in turned off.
        if (_unlock is null || _unlock.State != UnlockState.Unlocked)
        {
            _allowSilentEntra = false;
            ShowUnlock();
            return;
        }

        // Passes the previous list (null after a lock) and the wiring callback to
        // ItemListSession.Show.
        _items = ItemListSession.Show(_items, _unlock, WireItemList, status);
        _window.ShowItems(_items);

        ApplySyncStatus();
        // A new idle lock replaces the old one each time the vault is shown, and it is marked
        // active at once so the five-minute countdown starts now.
        _idle?.Dispose();
        _idle = new IdleLock(_unlock, IdleTimeout);
        _idle.RecordActivity();
        StartFill();
    }

    /// <summary>
    /// Routes every item-list request back to the shell's own navigation and service methods.
    /// </summary>
    private void WireItemList(ItemListViewModel items)
    {
        items.LockRequested += (_, _) => LockVault(LockReason.Explicit);
        items.HistoryRequested += (_, item) => ShowHistory(item);
        items.MembersRequested += (_, vault) => ShowMembers(vault);
        items.HelpRequested += (_, _) => ShowHelp(() => ShowVault());
        items.InstallExtensionRequested += (_, _) => InstallBrowserExtension();
        items.SettingsRequested += (_, _) => ShowSettings();
        items.SyncStatusRequested += (_, _) => ShowSyncStatus();
        items.SignInToSyncRequested += (_, _) => _ = SignInToSyncAsync();
        items.AdminConsoleRequested += (_, _) => OpenAdminConsole();
    }

    private void StartFill()
    {
        // Stops any existing host first so two autofill hosts never run at once.
        StopFill();
        if (_userId == Guid.Empty)
            return;
        try
        {
            // The handler receives lambdas rather than values, so each fill reads the current
            // unlock service and the currently selected vault, even after a later lock or
            // selection change.
            _fill = new FillSessionHost(
                _userId,
                _overlay,
                new VaultFillHandler(
                    () => _unlock,
                    () => _items?.SelectedVault?.VaultId,
                    onSaved: RefreshAfterBrowserSave),
                watchLoginFieldsEnabled: ClientSettings.Load().WatchLoginFieldsEnabled,
                clipboard: new GuardFillClipboard());
        }
        catch
        {
            // Autofill is optional; the vault stays usable without it.
        }
    }

    private void RefreshAfterBrowserSave()
    {
        // Copies the field to a local so a lock that clears _items on the UI thread cannot turn it
        // null between the check and the call.
        var items = _items;
        if (items is null)
            return;
        // Browser saves can report back on a non-UI thread; Invoke blocks until the refresh has
        // run on the dispatcher.
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(items.RefreshKeepingPlace);
            return;
        }

        items.RefreshKeepingPlace();
    }

    private void StopFill()
    {
        _fill?.Dispose();
        _fill = null;
        // Hiding the overlay here means no fill suggestion stays visible after autofill stops.
        _overlay.Hide();
    }

    private void ShowHistory(VaultItemEntry item)
    {
        if (_unlock is null || _unlock.State != UnlockState.Unlocked)
        {
            _allowSilentEntra = false;
            ShowUnlock();
            return;
        }

        // The handle is kept in _historyIo so Poll can dispose it when the vault locks; the local
        // io is what the closures below use.
        var io = _historyIo = _unlock.CreateImportExport();
        var vm = new HistoryViewModel(
            item.Role,
            item.VaultId,
            item.ItemId,
            item.AppFingerprint,
            item.AccountKey,
            item.VersionId,
            item.Epoch,
            new HistoryRestoreSink(_unlock.Vault),
            (itemId, epoch, envelope) => io?.TryOpenVersion(item.VaultId, itemId, epoch, envelope));
        // Versions stored locally are shown first, then server history is loaded through sync if a
        // sync host exists.
        vm.LoadLocal(_unlock.Vault);
        vm.CloseRequested += (_, _) =>
        {
            // Closing disposes the handle, but _historyIo still references it until Poll clears it
            // after a lock.
            io?.Dispose();
            ShowVault();
        };
        _window.ShowHistory(vm);
        _ = _sync?.LoadHistoryAsync(vm);
    }

    private void ShowMembers(TeamVaultTarget vault)
    {
        if (_unlock is null || _unlock.State != UnlockState.Unlocked)
        {
            _allowSilentEntra = false;
            ShowUnlock();
            return;
        }

        var vm = new TeamMembersViewModel(
            vault.VaultId,
            vault.Role,
            _userId,
            new SyncTeamMemberAdmin(_sync, _unlock));
        vm.CloseRequested += (_, _) => ShowVault();
        _window.ShowTeamMembers(vm);
        // The refresh is started without being awaited.
        vm.RefreshAsync();
    }

    private void Poll()
    {
        if (_disposed || _unlock is null)
            return;

        if (_unlock.State == UnlockState.Unlocked)
        {
            // System-wide input, not just input to this window, keeps the vault open; only input
            // since the previous poll resets the countdown, so idle time keeps counting.
            if (TryGetIdleMilliseconds(out var idleMs) && idleMs <= _poll.Interval.TotalMilliseconds)
                _idle?.RecordActivity();
        }
        else
        {
            // While locked, sync is stopped on each tick unless it already reports Offline.
            if (_sync is { Status.State: not SyncConnectionState.Offline })
                _sync.Stop();
            // The open history's copy of the vault key goes with the lock.
            _historyIo?.Dispose();
            _historyIo = null;
            // Only the item list is swapped for the unlock screen; other surfaces stay as they
            // are.
            if (_window.IsShowingItems)
            {
                // The core locked on its own (workstation lock/sign-out).
                _allowSilentEntra = false;
                ShowUnlock();
            }
        }
    }

    // -- native --------------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        /// <summary>
        /// Matches the Win32 LASTINPUTINFO layout: a size field followed by the tick count of the
        /// last input event.
        /// </summary>
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo plii);

    private async Task EnrollConvenienceAsync(EntraAuthResult? identity = null)
    {
        // Captures the current unlock service, so the work below keeps using it even if _unlock is
        // replaced while it runs.
        var unlock = _unlock;
        if (unlock is not { State: UnlockState.Unlocked })
            return;

        string? enrollError = null;
        await Task.Run(async () =>
        {
            try
            {
                // Entra enrollment runs only when Entra unlock is visible and either not yet
                // usable or its stored wrap needs a refresh.
                if (unlock.IsEntraUnlockVisible)
                {
                    if (!unlock.CanUnlockWithEntra || unlock.EntraWrapNeedsRefresh)
                        await unlock.EnrollEntraUnlockAsync(identity).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; it is shown after the await returns to the UI thread.
                enrollError = ex.Message;
            }

            try
            {
                // Turn off Windows Hello unlock when the stored wrap needs a refresh.
                if (unlock.HelloWrapNeedsRefresh)
                    unlock.DisableHelloUnlock();
            }
            catch
            {
                // Best-effort; Entra/password unlock still works.
            }
        }).ConfigureAwait(true);

        // The error goes to the item list current at that moment, if there is one.
        if (!string.IsNullOrWhiteSpace(enrollError))
            _items?.SetIoMessage(enrollError);
    }

    private async Task SignInToSyncAsync()
    {
        if (_unlock is not { State: UnlockState.Unlocked })
            return;

        // Null options mean Entra is not configured for this client, so a warning is shown instead
        // of a sign-in.
        var entraOptions = ClientSettings.ToEntraOptions(ClientSettings.Load());
        if (entraOptions is null)
        {
            MessageBox.Show(
                "This org has not configured Microsoft Entra for the Windows client yet. Open Settings and Test connection to https://vault-server.example so tenant settings download.",
                "SecurePassword",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            var entra = new EntraUnlock();
            // Interactive sign-in; continuing on the UI thread lets the message boxes and status
            // update run safely from here.
            var interactive = await entra.AcquireTokenInteractiveAsync(entraOptions, CancellationToken.None).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(interactive.IdToken))
            {
                MessageBox.Show("Microsoft sign-in did not return an ID token.", "SecurePassword", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!string.IsNullOrWhiteSpace(interactive.PreferredUsername))
                TryRememberEmail(interactive.PreferredUsername);

            // Do not auto-enroll unlock here; the user may be in another team (wrong password) or
            // want to evaluate the org before renaming the install to match Entra.
            _sync?.Start(_unlock, interactive.IdToken);
            ApplySyncStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "SecurePassword", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Opens the org admin console using the configured server URL.
    /// </summary>
    private void OpenAdminConsole()
    {
        // The admin URL is derived from the configured server URL; an empty result means nothing
        // is set yet.
        var adminUrl = OrgServerUrl.ToAdminUrl(ClientSettings.Load().ServerUrl);
        if (string.IsNullOrEmpty(adminUrl))
        {
            MessageBox.Show(
                "Set the org server URL in Settings before opening admin.",
                "SecurePassword",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Shell execute lets the system open the URL in the default browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adminUrl) { UseShellExecute = true });
    }

    private void ShowSyncStatus()
    {
        // Falls back to a fixed hint when sync has no status tooltip.
        var tip = _sync?.Status.ToolTip;
        if (string.IsNullOrWhiteSpace(tip))
            tip = "Not synced with the org server yet. Open Settings and set the org server URL, then Test connection.";
        MessageBox.Show(tip, "SecurePassword sync", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void StartSync()
    {
        if (_unlock is not { State: UnlockState.Unlocked } || _sync is null)
            return;

        // Sync starts with no ID token here.
        _sync.Start(_unlock, null);
        ApplySyncStatus();
    }

    private void ApplySyncStatus()
    {
        var status = _sync?.Status;
        if (status is null)
            return;
        _items?.SetSyncStatus(status);
    }

    private void TryRememberEmail(string email)
    {
        // Values without an '@' are ignored; a valid one is trimmed and saved to settings, and is
        // also written into the vault's metadata only while unlocked.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@', StringComparison.Ordinal))
            return;
        var trimmed = email.Trim();
        var settings = ClientSettings.Load();
        settings.AccountEmail = trimmed;
        ClientSettings.Save(settings);
        try
        {
            if (_unlock?.State == UnlockState.Unlocked)
                _unlock.Vault.SetMeta("account_email", trimmed);
        }
        catch
        {
            // Storing the email in the vault is best-effort.
        }
    }

    /// <summary>
    /// Both counts are milliseconds since boot, and the unchecked int subtraction stays correct
    /// across wraparound; for example, a current tick of 10000 and a last input at 9600 give 400 ms
    /// idle.
    /// </summary>
    private static bool TryGetIdleMilliseconds(out int idleMs)
    {
        idleMs = 0;
        // The size field must be set to the struct size before the call.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info))
            return false;
        idleMs = unchecked(Environment.TickCount - (int)info.Time);
        // A negative difference is clamped to zero.
        if (idleMs < 0)
            idleMs = 0;
        return true;
    }

    private void InstallBrowserExtension()
    {
        // Manual install path: always prompt so the user can choose browsers.
        if (!BrowserExtensionInstall.Prompt(promptWhenAlreadyInstalled: true))
            ShowHelp(() => ShowVault());
    }
}
