using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Input;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Core.ImportExport;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App.ViewModels;

/// <summary>
/// The unlocked-state screen: every login as a decrypted entry.
/// </summary>
public sealed class ItemListViewModel : ViewModelBase
{
    private VaultItemEntry? _selected;
    private VaultChoice? _selectedVault;
    private IUnlockService? _unlock;
    private VaultImportExport? _io;
    private string? _ioMessage;
    private bool _applyingVault;
    private readonly IClipboard? _clipboardBackend;
    private ClipboardGuard? _clipboard;
    private FolderNode? _selectedFolder;
    private bool _showAdminConsole;
    private string _syncStatusText = "Offline";
    private string _syncStatusToolTip = "Not synced with the org server yet.";
    private string _searchText = "";
    private readonly List<VaultItemEntry> _allItems = new();
    /// <summary>The logins visible under the selected folder and search.</summary>
    public ObservableCollection<VaultItemEntry> Items { get; } = new();

    /// <summary>Personal vault first, then joined team vaults; drives the selector above the list.</summary>
    public ObservableCollection<VaultChoice> Vaults { get; } = new();

    /// <summary>Folder tree rows in the sidebar; "All entries" first, then /-nested paths from vault Group metadata.</summary>
    public ObservableCollection<FolderNode> Folders { get; } = new();

    public ItemListViewModel(IClipboard? clipboard = null)
    {
        _clipboardBackend = clipboard;
        HistoryCommand = new DelegateCommand(() => RequestHistory(), () => CanOpenHistory);
        MembersCommand = new DelegateCommand(RequestMembers, () => CanOpenMembers);
        HelpCommand = new DelegateCommand(RequestHelp);
        InstallExtensionCommand = new DelegateCommand(RequestInstallExtension);
        SettingsCommand = new DelegateCommand(RequestSettings);
        ImportCommand = new DelegateCommand(RequestImport);
        ExportCommand = new DelegateCommand(RequestExport);
        CreateTeamCommand = new DelegateCommand(RequestCreateTeam, () => CanCreateTeam);
        AddEntryCommand = new DelegateCommand(RequestAddEntry, () => CanAddEntry);
        EditEntryCommand = new DelegateCommand(() => RequestEditEntry(), () => CanEditEntry);
        MoveEntryCommand = new DelegateCommand(() => RequestMoveEntry(), () => CanMoveEntry);
        DeleteEntryCommand = new DelegateCommand(() => RequestDeleteEntry(), () => CanDeleteEntry);
        DeleteFolderCommand = new DelegateCommand(RequestDeleteFolder, () => CanDeleteFolder);
        LockCommand = new DelegateCommand(RequestLock);
        CopyUsernameCommand = new DelegateCommand(() => CopyUsername(), () => CanCopySecrets);
        CopyPasswordCommand = new DelegateCommand(() => CopyPassword(), () => CanCopySecrets);
        ClearSearchCommand = new DelegateCommand(ClearSearch);
        SyncStatusCommand = new DelegateCommand(RequestSyncStatus);
        SignInToSyncCommand = new DelegateCommand(RequestSignInToSync);
        AdminConsoleCommand = new DelegateCommand(RequestAdminConsole);
    }

    public bool IsEmpty => Items.Count == 0;

    /// <summary>Show the vault selector only when a second vault exists — a solo user sees no extra chrome.</summary>
    public bool ShowVaultPicker => Vaults.Count > 1;

    public bool ShowFolders => Folders.Count > 1;

    /// <summary>Distinct folder paths across loaded entries (entry metadata Group); used by edit and move.</summary>
    public IReadOnlyList<string> FolderPaths =>
        _allItems.Select(i => i.Group)
            .Where(g => g.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g, StringComparer.OrdinalIgnoreCase)
            .ToList();
    public string EmptyMessage
    {
        get
        {
            if (HasSearch)
            {
                string q = _searchText.Trim();
                FolderNode? folder = SelectedFolder;
                if (folder is not null && !folder.IsAll)
                    return $"No logins match \"{q}\" in \"{folder.Path}\".";
                return $"No logins match \"{q}\".";
            }

            FolderNode? f = SelectedFolder;
            if (f is not null && !f.IsAll)
                return $"No logins in \"{f.Path}\".";

            if (SelectedVault is not null)
                return $"No items in {SelectedVault.Name} yet. Use + New, then Identify on screen and click the username and password boxes.";
            return "No items yet. Use + New, then Identify on screen and click the username and password boxes.";
        }
    }

    /// <summary>Filter across title, username, URL, notes, tags, folder path, and custom fields; space-separated terms all must match.</summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            string next = value ?? "";
            if (SetField(ref _searchText, next))
            {
                RefreshVisibleItems();
                Raise(nameof(HasSearch));
            }
        }
    }

    public bool HasSearch => _searchText.Trim().Length > 0;

    public FolderNode? SelectedFolder
    {
        get => _selectedFolder;
        set
        {
            if (!SetField(ref _selectedFolder, value))
                return;
            RefreshVisibleItems();
            Raise(nameof(EmptyMessage));
            Raise(nameof(CanDeleteFolder));
            ((DelegateCommand)DeleteFolderCommand).RaiseCanExecuteChanged();
        }
    }

    public ICommand HistoryCommand { get; }
    public ICommand MembersCommand { get; }
    public ICommand HelpCommand { get; }
    public ICommand InstallExtensionCommand { get; }
    public ICommand SettingsCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand CreateTeamCommand { get; }
    public ICommand AddEntryCommand { get; }
    public ICommand EditEntryCommand { get; }
    public ICommand MoveEntryCommand { get; }
    public ICommand DeleteEntryCommand { get; }
    public ICommand DeleteFolderCommand { get; }
    public ICommand LockCommand { get; }
    public ICommand CopyUsernameCommand { get; }
    public ICommand CopyPasswordCommand { get; }
    public ICommand ClearSearchCommand { get; }
    public ICommand SyncStatusCommand { get; }
    public ICommand SignInToSyncCommand { get; }
    public ICommand AdminConsoleCommand { get; }

    public bool ShowAdminConsole
    {
        get => _showAdminConsole;
        private set => SetField(ref _showAdminConsole, value);
    }

    /// <summary>Set when sync is on but the session token is gone; the status line becomes a call to action.</summary>
    public bool NeedsSessionSignIn { get; private set; }

    /// <summary>
    /// One-line result of the last copy/import/export.
    /// Null while nothing has happened this session.
    /// </summary>
    public string? IoMessage
    {
        get => _ioMessage;
        private set => SetField(ref _ioMessage, value);
    }

    /// <summary>Replace the footer line (e.g. template import result). Thread-agnostic: callers marshal to the UI thread themselves.</summary>
    public void SetIoMessage(string? message) => IoMessage = message;

    /// <summary>Footer sync line; updated by <see cref="SetSyncStatus"/>.</summary>
    public string SyncStatusText
    {
        get => _syncStatusText;
        private set => SetField(ref _syncStatusText, value);
    }

    public string SyncStatusToolTip
    {
        get => _syncStatusToolTip;
        private set => SetField(ref _syncStatusToolTip, value);
    }

    /// <summary>Raised by the footer sync chip or after a connection refresh.</summary>
    public event EventHandler? SyncStatusRequested;

    public event EventHandler? SignInToSyncRequested;

    /// <summary>
    /// Ask the host to recheck org sync status (footer chip or after connection save).
    /// </summary>
    public void RequestSyncStatus() => SyncStatusRequested?.Invoke(this, EventArgs.Empty);

    public void RequestSignInToSync() => SignInToSyncRequested?.Invoke(this, EventArgs.Empty);

    public event EventHandler? AdminConsoleRequested;

    public void RequestAdminConsole() => AdminConsoleRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Apply the footer sync snapshot.</summary>
    public void SetSyncStatus(SyncStatusSnapshot status)
    {
        ArgumentNullException.ThrowIfNull(status);
        SyncStatusText = status.Text;
        SyncStatusToolTip = status.ToolTip;
        ShowAdminConsole = status.IsOperator;
        // A session sign-in is needed only for an error whose detail mentions "no session",
        // ignoring case; a null detail counts as empty.
        NeedsSessionSignIn = status.State == SyncConnectionState.Error
            && (status.Detail ?? "").Contains("no session", StringComparison.OrdinalIgnoreCase);
        Raise(nameof(NeedsSessionSignIn));

        // An error with detail replaces the footer line, and the method returns before the synced
        // handling.
        if (status.State == SyncConnectionState.Error && !string.IsNullOrWhiteSpace(status.Detail))
        {
            IoMessage = status.Detail;
            return;
        }

        if (status.State == SyncConnectionState.Online)
        {
            // Once synced, the footer line is cleared only if it repeats the tooltip or is an
            // earlier "Cannot sync" error. Results from copy, import or export stay.
            if (string.Equals(IoMessage, SyncStatusToolTip, StringComparison.Ordinal)
                || (IoMessage is not null
                    && IoMessage.StartsWith("Cannot sync", StringComparison.OrdinalIgnoreCase)))
                IoMessage = null;
            // A successful sync may have brought new items, so the catalog is read again. Nothing
            // churns unless it actually changed.
            RefreshCatalogIfChanged();
        }
    }

    /// <summary>
    /// Re-read the catalog after background work without losing the selected vault, folder, or item.
    /// </summary>
    public void RefreshKeepingPlace() => RefreshCatalogIfChanged();

    /// <summary>
    /// Re-read the unlocked store only when the catalog actually changed (sync,
    /// login ingest, seed). Avoids clearing <see cref="SelectedItem"/> and
    /// rebuilding the list on every background thread — that was resetting the
    /// user back to All and firing refresh animations.
    /// </summary>
    private void RefreshCatalogIfChanged() => RefreshCatalogIfChanged(allowReopen: true);

    /// <summary>
    /// The first call may reopen the store once; the nested call passes false, so a second
    /// closed-store failure returns quietly instead of looping.
    /// </summary>
    private void RefreshCatalogIfChanged(bool allowReopen)
    {
        var unlock = _unlock;
        if (unlock is null || unlock.State != UnlockState.Unlocked || _io is null)
            return;
        try
        {
            ReadCatalog(unlock);
        }
        catch (Exception ex) when (IsClosedVault(ex))
        {
            // Reopen once; the retry passes allowReopen: false.
            if (!allowReopen || _unlock?.State != UnlockState.Unlocked) return;
            VaultImportExport newIo;
            try
            {
                // The old handle is disposed before a new one is made, so at most one
                // import/export handle is live at a time; if creation fails, the disposed handle
                // stays in _io and the next read hits the closed-vault path again.
                _io.Dispose();
                newIo = _unlock.CreateImportExport();
            }
            catch (Exception reopenError) when (IsClosedVault(reopenError))
            {
                return;
            }
            // Only a successfully created handle replaces _io, so a failed reopen leaves the field
            // as it was.
            _io = newIo;
            RefreshCatalogIfChanged(allowReopen: false);
        }
    }

    private void ReadCatalog(IUnlockService unlock)
    {
        if (_io is null) return;
        IReadOnlyList<(Guid VaultId, string Name, string Kind, string Role)> visible =
            _io.ListVaultsForUi();
        // The vault lists count as unchanged only when the count matches and every position has
        // the same id, name, kind and role. Order matters: the same vaults in a different order
        // rebuild the selector.
        bool vaultsSame = visible.Count == Vaults.Count;
        if (vaultsSame)
        {
            for (int i = 0; i < visible.Count; i++)
            {
                VaultChoice had = Vaults[i];
                (Guid id, string name, string kind, string role) = visible[i];
                // Names compare case-sensitively so a rename that only changes case still
                // refreshes the selector. Kind and role ignore case.
                if (had.VaultId != id || !string.Equals(had.Name, name, StringComparison.Ordinal)
                    || !string.Equals(had.Kind, kind, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(had.Role, role, StringComparison.OrdinalIgnoreCase))
                {
                    vaultsSame = false;
                    break;
                }
            }
        }

        if (!vaultsSame)
        {
            Guid? keep = _selectedVault?.VaultId;
            // The flag stops the SelectedVault setter from reloading items while the collection is
            // rebuilt; this method loads the items itself just below.
            _applyingVault = true;
            try
            {
                Vaults.Clear();
                foreach ((Guid id, string name, string kind, string role) in visible)
                    Vaults.Add(new VaultChoice(id, name, kind, role));
                // Selection falls back in this order: the vault that was selected before, then the
                // first personal vault, then the first vault. With no vaults it is null and no
                // items load.
                _selectedVault = Vaults.FirstOrDefault(v => keep is { } k && v.VaultId == k)
                    ?? Vaults.FirstOrDefault(v => v.Kind == "personal")
                    ?? Vaults.FirstOrDefault();
                Raise(nameof(SelectedVault));
                Raise(nameof(ShowVaultPicker));
            }
            finally
            {
                _applyingVault = false;
            }
        }

        if (_selectedVault is null) return;
        IReadOnlyList<ItemRow> rows = unlock.Vault.ListItems(_selectedVault.VaultId);
        // The items are reloaded only when the vaults changed or the live item set differs. A
        // background refresh that finds nothing new therefore keeps the list, folder and selection
        // untouched.
        if (vaultsSame && SameLiveItems(rows)) return;

        // An empty role is treated as owner, the same default ApplySelectedVault uses.
        string itemRole = string.IsNullOrEmpty(_selectedVault.Role) ? "owner" : _selectedVault.Role;
        // The id is captured before AddItems because rebuilding the list replaces the entry
        // objects; the selection is found again by id.
        Guid? selectedId = SelectedItem?.ItemId;
        AddItems(rows, itemRole, _selectedVault.Kind);
        if (selectedId is { } itemId)
            SelectedItem = Items.FirstOrDefault(item => item.ItemId == itemId);
    }

    /// <summary>True when the store closed under us: a disposed vault, or an operation refused because the vault is locked.</summary>
    private static bool IsClosedVault(Exception ex)
        => ex is ObjectDisposedException
            || (ex is InvalidOperationException && ex.Message.Contains("locked", StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a fresh catalog read matches the live (non-deleted) items — no change means no churn for the UI.</summary>
    private bool SameLiveItems(IReadOnlyList<ItemRow> rows)
    {
        // Each live item is keyed by item id plus version id. An edit gives a new version id, so
        // the sets differ even when the item count is the same. For example, two items where one
        // was edited give two keys, but one key no longer matches the loaded list.
        var signatures = new HashSet<string>();
        foreach (ItemRow row in rows)
        {
            // Deleted rows are skipped here because AddItems never loads them into _allItems
            // either; counting them would report a change every time.
            if (!row.Deleted)
                signatures.Add(row.ItemId.ToString("N") + row.VersionId.ToString("N"));
        }

        // A different count means an item was added or deleted. Matching counts still need the
        // per-key check below.
        if (signatures.Count != _allItems.Count)
            return false;
        foreach (VaultItemEntry item in _allItems)
        {
            if (!signatures.Contains(item.ItemId.ToString("N") + item.VersionId.ToString("N")))
                return false;
        }
        return true;
    }

    /// <summary>The vault the item list shows; switching reloads that vault without leaving the unlocked screen.</summary>
    public VaultChoice? SelectedVault
    {
        get => _selectedVault;
        set
        {
            if (!SetField(ref _selectedVault, value))
                return;
            // While ReadCatalog or Reload rebuild the vault list, the setter only stores the
            // value; a change from the user reloads that vault's items.
            if (!_applyingVault)
                ApplySelectedVault();
        }
    }

    public VaultItemEntry? SelectedItem
    {
        get => _selected;
        set
        {
            if (SetField(ref _selected, value))
            {
                Raise(nameof(CanOpenHistory));
                Raise(nameof(CanOpenMembers));
                Raise(nameof(CanCopySecrets));
                Raise(nameof(CanEditEntry));
                Raise(nameof(CanMoveEntry));
                Raise(nameof(CanDeleteEntry));
                ((DelegateCommand)HistoryCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)MembersCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)EditEntryCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)MoveEntryCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)DeleteEntryCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)CopyUsernameCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)CopyPasswordCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public bool CanOpenHistory => SelectedItem is not null;

    /// <summary>Members menu is on the header (not only the right-click context menu) so admins can find it without a second hidden gesture; a personal selection simply has no target.</summary>
    public bool CanOpenMembers => MembersTarget is not null;

    public bool CanCreateTeam => _unlock is { State: UnlockState.Unlocked };

    public bool CanAddEntry => _unlock is { State: UnlockState.Unlocked } && _io is not null;

    public bool CanEditEntry => CanAddEntry && SelectedItem is not null;

    public bool CanMoveEntry => CanAddEntry && SelectedItem is { CanDelete: true };

    public bool CanDeleteEntry => CanAddEntry && SelectedItem is { CanDelete: true };

    /// <summary>Delete folder only for a real path folder (not root "All entries") when the vault is writable.</summary>
    public bool CanDeleteFolder =>
        _io is not null
        && SelectedFolder is { IsAll: false } f
        && ItemMetadata.NormalizeGroup(f.Path).Length > 0
        && CanWriteSelected();

    public bool CanCopySecrets => SelectedItem is not null && _unlock is { State: UnlockState.Unlocked };

    /// <summary>The window listens for this and asks program-level code to lock.</summary>
    public event EventHandler? LockRequested;

    public event EventHandler<VaultItemEntry>? HistoryRequested;

    public event EventHandler<TeamVaultTarget>? MembersRequested;

    public event EventHandler? HelpRequested;

    /// <summary>Ask the host to show how to install the browser extension.</summary>
    public event EventHandler? InstallExtensionRequested;

    /// <summary>Ask the host to open the settings.</summary>
    public event EventHandler? SettingsRequested;

    /// <summary>Pick a decrypted file to import; MainWindow owns the native picker.</summary>
    public event EventHandler? ImportRequested;

    /// <summary>Ask MainWindow for an encrypted export target and passphrase.</summary>
    public event EventHandler? ExportRequested;

    public event EventHandler? CreateTeamRequested;

    public event EventHandler? AddEntryRequested;

    /// <summary>Bind to the unlock service and rebuild the vault list and items; an unlocked service gets a fresh import/export handle.</summary>
    public void Reload(IUnlockService unlock)
    {
        ArgumentNullException.ThrowIfNull(unlock);
        _unlock = unlock;
        // The previous handle is disposed before it is replaced, including when the service is now
        // locked and _io becomes null.
        _io?.Dispose();
        _io = unlock.State == UnlockState.Unlocked ? unlock.CreateImportExport() : null;
        if (unlock.State != UnlockState.Unlocked)
        {
            // A locked service shows an empty list through Load, which also clears the selection.
            Load(Array.Empty<ItemRow>());
            return;
        }

        // The selected vault id is kept across the rebuild so editing, moving or importing does
        // not jump back to the personal vault.
        Guid? keep = _selectedVault?.VaultId;
        _applyingVault = true;
        try
        {
            Vaults.Clear();
            if (_io is not null)
            {
                foreach ((Guid id, string name, string kind, string role) in _io.ListVaultsForUi())
                    Vaults.Add(new VaultChoice(id, name, kind, role));
            }
            _selectedVault = Vaults.FirstOrDefault(v => keep is { } k && v.VaultId == k)
                ?? Vaults.FirstOrDefault(v => v.Kind == "personal")
                ?? Vaults.FirstOrDefault();
            Raise(nameof(SelectedVault));
            Raise(nameof(ShowVaultPicker));
        }
        finally
        {
            _applyingVault = false;
        }

        // Items load only after _applyingVault is reset; ApplySelectedVault runs once here rather
        // than from the setter.
        ApplySelectedVault();
        Raise(nameof(CanCreateTeam));
        ((DelegateCommand)CreateTeamCommand).RaiseCanExecuteChanged();
        Raise(nameof(CanAddEntry));
        Raise(nameof(CanEditEntry));
        Raise(nameof(CanMoveEntry));
        Raise(nameof(CanDeleteEntry));
        Raise(nameof(CanDeleteFolder));
        Raise(nameof(CanCopySecrets));
        ((DelegateCommand)AddEntryCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)EditEntryCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)MoveEntryCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)DeleteEntryCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)DeleteFolderCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)CopyUsernameCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)CopyPasswordCommand).RaiseCanExecuteChanged();
    }

    /// <summary>Load the selected vault's items; clears the list while locked or when no vault is selected.</summary>
    private void ApplySelectedVault()
    {
        // The selection is cleared first so commands tied to it are disabled while the list is
        // rebuilt.
        SelectedItem = null;
        if (_unlock is not { State: UnlockState.Unlocked } || _selectedVault is null)
        {
            ReplaceItems(Array.Empty<VaultItemEntry>());
            Raise(nameof(CanOpenMembers));
            ((DelegateCommand)MembersCommand).RaiseCanExecuteChanged();
            return;
        }

        string role = string.IsNullOrEmpty(_selectedVault.Role) ? "owner" : _selectedVault.Role;
        try
        {
            AddItems(_unlock.Vault.ListItems(_selectedVault.VaultId), role, _selectedVault.Kind);
        }
        catch (Exception ex) when (IsClosedVault(ex))
        {
            return;
        }
        Raise(nameof(CanOpenMembers));
        ((DelegateCommand)MembersCommand).RaiseCanExecuteChanged();
    }

    public void Load(IEnumerable<ItemRow> items) => Load(items, "owner");

    public void Load(IEnumerable<ItemRow> items, string role)
    {
        ArgumentNullException.ThrowIfNull(items);
        SelectedItem = null;
        // Items loaded through Load are always treated as a personal vault, so Members has no
        // target for them.
        AddItems(items, role, "personal");
    }

    private void AddItems(IEnumerable<ItemRow> items, string role, string vaultKind)
    {
        var entries = new List<VaultItemEntry>();
        foreach (ItemRow row in items)
        {
            if (!row.Deleted)
                entries.Add(VaultItemEntry.FromRow(row, role, vaultKind, _io));
        }
        ReplaceItems(entries);
    }

    private void ReplaceItems(IReadOnlyList<VaultItemEntry> entries)
    {
        _allItems.Clear();
        _allItems.AddRange(entries);
        RebuildFolders();
        RefreshVisibleItems();
        Raise(nameof(IsEmpty));
        Raise(nameof(EmptyMessage));
        Raise(nameof(ShowFolders));
    }

    /// <summary>Rebuild the folder tree from entry groups, keeping the selected folder when it still exists.</summary>
    private void RebuildFolders()
    {
        FolderNode? previous = _selectedFolder;
        // Only the path is remembered, because the folder nodes are rebuilt; the match is
        // case-insensitive. An "All entries" selection, or none, falls back to the root.
        string keepPath = previous is not null && !previous.IsAll ? ItemMetadata.NormalizeGroup(previous.Path) : "";
        Folders.Clear();
        var all = new FolderNode("All entries", "", true);
        Folders.Add(all);

        var byPath = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase);
        // A sorted, case-insensitive set merges groups that differ only in case, and parents are
        // created before their children are reached. For example, "Work/Mail" and "work/mail"
        // become one folder.
        var groups = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (VaultItemEntry item in _allItems)
        {
            if (item.Group.Length > 0)
                groups.Add(item.Group);
        }

        foreach (string group in groups)
        {
            FolderNode? parent = null;
            string path = "";
            // Empty and padded segments are dropped, so "Work//Mail " builds the path "Work/Mail".
            foreach (string segment in group.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                path = path.Length == 0 ? segment : path + "/" + segment;
                if (!byPath.TryGetValue(path, out FolderNode? node))
                {
                    node = new FolderNode(segment, path, false);
                    byPath[path] = node;
                    if (parent is null)
                        Folders.Add(node);
                    else
                        parent.Children.Add(node);
                }
                parent = node;
            }
        }

        FolderNode? match = null;
        if (keepPath.Length > 0)
            byPath.TryGetValue(keepPath, out match);
        // The field is set directly, not through the setter, so the list is not filtered a second
        // time; ReplaceItems calls RefreshVisibleItems right after this.
        _selectedFolder = match ?? all;
        Raise(nameof(SelectedFolder));
        Raise(nameof(CanDeleteFolder));
        ((DelegateCommand)DeleteFolderCommand).RaiseCanExecuteChanged();
    }

    /// <summary>Apply folder and search filters to the loaded entries, keeping the selection when it stays visible.</summary>
    private void RefreshVisibleItems()
    {
        // The selection survives filtering only while the entry is still visible; otherwise it
        // becomes null and the selection commands are disabled.
        Guid? selectedId = SelectedItem?.ItemId;
        Items.Clear();
        FolderNode? folder = _selectedFolder;
        foreach (VaultItemEntry item in _allItems)
        {
            // A null or root folder shows every entry; otherwise the entry's group must sit in
            // that folder or below it.
            if ((folder is null || folder.IsAll || InFolder(item.Group, folder.Path))
                && MatchesSearch(item, _searchText))
                Items.Add(item);
        }
        SelectedItem = selectedId is { } id ? Items.FirstOrDefault(i => i.ItemId == id) : null;
        Raise(nameof(IsEmpty));
        Raise(nameof(EmptyMessage));
    }

    private static bool InFolder(string group, string folderPath) => ItemMetadata.GroupInFolder(group, folderPath);

    public void ClearSearch() => SearchText = "";

    private static bool MatchesSearch(VaultItemEntry item, string query)
    {
        // Splitting on a null separator splits on any whitespace. For example, "mail  work" gives
        // two terms, and every term must match some field.
        string[] terms = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0)
            return true;
        foreach (string term in terms)
        {
            if (!FieldContains(item, term))
                return false;
        }
        return true;
    }

    private static bool FieldContains(VaultItemEntry item, string term)
    {
        if (Contains(item.Title, term) || Contains(item.Username, term) || Contains(item.Url, term)
            || Contains(item.Notes, term) || Contains(item.Tags, term) || Contains(item.Group, term))
            return true;
        foreach (KeyValuePair<string, string> field in item.Custom)
        {
            if (Contains(field.Key, term) || Contains(field.Value, term))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The match ignores case and looks for a substring anywhere in the field.
    /// </summary>
    private static bool Contains(string value, string term) => value.Contains(term, StringComparison.OrdinalIgnoreCase);

    public void RequestLock() => LockRequested?.Invoke(this, EventArgs.Empty);

    public void RequestHelp() => HelpRequested?.Invoke(this, EventArgs.Empty);

    public void RequestInstallExtension() => InstallExtensionRequested?.Invoke(this, EventArgs.Empty);

    public void RequestSettings() => SettingsRequested?.Invoke(this, EventArgs.Empty);

    public void RequestImport() => ImportRequested?.Invoke(this, EventArgs.Empty);

    public void RequestExport() => ExportRequested?.Invoke(this, EventArgs.Empty);

    public void RequestCreateTeam()
    {
        if (!CanCreateTeam) return;
        CreateTeamRequested?.Invoke(this, EventArgs.Empty);
    }

    public void RequestAddEntry()
    {
        if (!CanAddEntry) return;
        AddEntryRequested?.Invoke(this, EventArgs.Empty);
    }

    public void RequestEditEntry(VaultItemEntry? item = null)
    {
        VaultItemEntry? target = item ?? SelectedItem;
        if (!CanAddEntry || target is null) return;
        SelectedItem = target;
        EditEntryRequested?.Invoke(this, target);
    }

    public void RequestMoveEntry(VaultItemEntry? item = null)
    {
        VaultItemEntry? target = item ?? SelectedItem;
        if (!CanAddEntry || target is null || !target.CanDelete) return;
        SelectedItem = target;
        MoveEntryRequested?.Invoke(this, target);
    }

    /// <summary>Folder paths of another vault, for the move dialog's destination picker.</summary>
    public IReadOnlyList<string> FolderPathsFor(Guid vaultId)
    {
        if (_io is not null)
            return _io.ListFolderPaths(vaultId);
        return Array.Empty<string>();
    }

    /// <summary>Move an entry to another vault and/or folder, then follow it there.</summary>
    public void MoveEntry(VaultItemEntry item, Guid destinationVaultId, string folder)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (_io is null)
            throw new InvalidOperationException("Unlock the vault before moving an entry.");
        MoveEntryResult result = _io.Move(item.ItemId, destinationVaultId, folder);
        // The label is taken before Reload, which replaces the entry objects; a blank title shows
        // as "entry".
        string label = string.IsNullOrWhiteSpace(item.Title) ? "entry" : item.Title.Trim();
        // Reload runs before the result checks, so even an unchanged move shows fresh data.
        if (_unlock is not null)
            Reload(_unlock);

        if (!result.Changed)
        {
            IoMessage = $"\"{label}\" is already in that folder.";
            return;
        }

        // Switching the vault through the setter loads the destination vault's items, so the
        // folder lookup below searches that vault's tree.
        if (result.VaultId != SelectedVault?.VaultId)
        {
            VaultChoice? vault = Vaults.FirstOrDefault(v => v.VaultId == result.VaultId);
            if (vault is not null)
                SelectedVault = vault;
        }

        // An empty group means the entry now sits at the root, so "All entries" is selected.
        if (result.Group.Length == 0)
        {
            SelectedFolder = Folders.FirstOrDefault(node => node.IsAll);
        }
        else
        {
            FolderNode? target = FindFolder(Folders, result.Group);
            if (target is not null)
                SelectedFolder = target;
        }

        // This is null when the moved entry is filtered out by the current search.
        SelectedItem = Items.FirstOrDefault(row => row.ItemId == result.ItemId);
        IoMessage = $"Moved \"{label}\".";
    }

    private static FolderNode? FindFolder(IEnumerable<FolderNode> nodes, string path)
    {
        foreach (FolderNode node in nodes)
        {
            // The root node is skipped because its empty path is not a folder.
            if (!node.IsAll && string.Equals(node.Path, path, StringComparison.OrdinalIgnoreCase))
                return node;
            FolderNode? child = FindFolder(node.Children, path);
            if (child is not null)
                return child;
        }
        return null;
    }

    public void RequestDeleteEntry(VaultItemEntry? item = null)
    {
        VaultItemEntry? target = item ?? SelectedItem;
        if (!CanAddEntry || target is null || !target.CanDelete) return;
        SelectedItem = target;
        DeleteEntryRequested?.Invoke(this, target);
    }

    public void RequestDeleteFolder()
    {
        if (CanDeleteFolder && SelectedFolder is { IsAll: false } folder)
            DeleteFolderRequested?.Invoke(this, folder);
    }

    /// <summary>How many loaded entries sit in the folder or its subfolders; used to confirm a folder delete.</summary>
    public int CountEntriesInFolder(FolderNode folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        // The root counts every loaded entry in the selected vault.
        if (folder.IsAll)
            return _allItems.Count;
        return _allItems.Count(item => ItemMetadata.GroupInFolder(item.Group, folder.Path));
    }

    public void DeleteEntry(VaultItemEntry item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (_io is null)
            throw new InvalidOperationException("Unlock the vault before deleting an entry.");
        _io.Delete(item.ItemId);
        // The label is taken before Reload, which replaces the entry objects.
        string label = string.IsNullOrWhiteSpace(item.Title) ? "entry" : item.Title.Trim();
        if (_unlock is not null)
            Reload(_unlock);
        IoMessage = $"Deleted \"{label}\".";
    }

    /// <summary>Delete every entry in the folder (and its subfolders) of the selected vault.</summary>
    public void DeleteFolder(FolderNode folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        if (folder.IsAll || ItemMetadata.NormalizeGroup(folder.Path).Length == 0)
            throw new InvalidOperationException("Choose a folder to delete.");
        if (_io is null || _selectedVault is null)
            throw new InvalidOperationException("Unlock the vault before deleting a folder.");
        int deleted = _io.DeleteInFolder(_selectedVault.VaultId, folder.Path);
        // The path is copied before Reload rebuilds the folder nodes.
        string path = folder.Path;
        if (_unlock is not null)
            Reload(_unlock);
        // The message uses the singular only for exactly one entry; zero reads "Deleted 0
        // entries".
        IoMessage = deleted == 1
            ? $"Deleted 1 entry in \"{path}\"."
            : $"Deleted {deleted} entries in \"{path}\".";
    }

    /// <summary>Whether the selected vault's role (or the first entry's, when the vault has none) allows writing.</summary>
    private bool CanWriteSelected()
    {
        string? role = _selectedVault?.Role;
        // When the vault has no role, the first loaded entry's role is used instead. An empty
        // vault with no role, or a role that does not parse, cannot be written.
        if (string.IsNullOrEmpty(role) && _allItems.Count > 0)
            role = _allItems[0].Role;
        return Permissions.TryParse(role, out VaultRole parsed) && Permissions.CanWrite(parsed);
    }

    /// <summary>New login from the page forms.</summary>
    public void AddEntry(ExternalCredential credential, Guid? vaultId = null)
    {
        ArgumentNullException.ThrowIfNull(credential);
        if (_io is null)
            throw new InvalidOperationException("Unlock the vault before adding an entry.");
        _io.Add(credential, vaultId);
        if (_unlock is not null)
            Reload(_unlock);
        // A blank title falls back to the username in the message.
        IoMessage = $"Saved \"{(string.IsNullOrWhiteSpace(credential.Title) ? credential.Username : credential.Title.Trim())}\".";
    }

    /// <summary>
    /// Read a stored login so the edit form can be pre-filled.
    /// </summary>
    public ExternalCredential ReadCredential(Guid itemId)
    {
        if (_io is null)
            throw new InvalidOperationException("Unlock the vault before editing an entry.");
        return _io.ReadCredential(itemId);
    }

    public event EventHandler<VaultItemEntry>? EditEntryRequested;

    public event EventHandler<VaultItemEntry>? MoveEntryRequested;

    public event EventHandler<VaultItemEntry>? DeleteEntryRequested;

    public event EventHandler<FolderNode>? DeleteFolderRequested;

    /// <summary>Update the entry in place.</summary>
    public void EditEntry(Guid itemId, ExternalCredential credential)
    {
        ArgumentNullException.ThrowIfNull(credential);
        if (_io is null)
            throw new InvalidOperationException("Unlock the vault before editing an entry.");
        _io.Update(itemId, credential);
        if (_unlock is not null)
            Reload(_unlock);
        IoMessage = $"Updated \"{(string.IsNullOrWhiteSpace(credential.Title) ? credential.Username : credential.Title.Trim())}\".";
    }

    /// <summary>Writable vaults for the add-entry vault picker; each is offered with the owner role.</summary>
    public IReadOnlyList<VaultChoice> ListWritableVaults()
    {
        if (_io is null)
            return Array.Empty<VaultChoice>();
        return _io.ListWritableVaults()
            .Select(v => new VaultChoice(v.VaultId, v.Name, v.Kind, "owner"))
            .ToList();
    }

    /// <summary>Create a team vault and select it.</summary>
    public void CreateTeamVault(string name)
        => CreateVault(name, team: true);

    public void CreatePersonalVault(string name)
        => CreateVault(name, team: false);

    public void CreateVault(string name, bool team)
    {
        if (_unlock is not { State: UnlockState.Unlocked })
            throw new InvalidOperationException(team
                ? "Unlock the vault before creating a team vault."
                : "Unlock the vault before creating a personal vault.");
        // The new vault is matched by the returned id. If it is not in the list, the first vault
        // of the same kind whose name matches exactly is used instead.
        Guid created = team ? _unlock.CreateTeamVault(name) : _unlock.CreatePersonalVault(name);
        // The label is trimmed so it matches the name as shown in the list.
        string label = name.Trim();
        Reload(_unlock);
        VaultChoice? match = Vaults.FirstOrDefault(v => v.VaultId == created)
            ?? Vaults.FirstOrDefault(v => string.Equals(v.Kind, team ? "team" : "personal", StringComparison.OrdinalIgnoreCase)
                && string.Equals(v.Name, label, StringComparison.Ordinal));
        if (match is not null) SelectedVault = match;
        IoMessage = team
            ? $"Created team vault \"{label}\". It is selected below. Click Members to share it with coworkers. They must already have a SecurePassword account on this server."
            : $"Created personal vault \"{label}\". It is selected below. Only you can open it.";
    }

    /// <summary>Absorb decrypted bytes the user picked; wrap passphrase only for encrypted migrator files.</summary>
    public ImportResult ImportBytes(byte[] content, SecureBuffer? wrapPassphrase = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (_io is null)
            throw new InvalidOperationException("Unlock the vault before importing.");
        // The import goes into the selected vault; with none selected, a null id is passed to the
        // store.
        ImportResult result = _io.Import(content, SelectedVault?.VaultId, wrapPassphrase);
        IoMessage = $"{result.Imported} imported{
            (result.Skipped == 0 ? "" : $", {result.Skipped} skipped")}.";
        // IoMessage is set before Reload, so the import count stays shown after the list is
        // refreshed.
        if (_unlock is not null) Reload(_unlock);
        return result;
    }

    /// <summary>Produce an encrypted migrator file; caller writes bytes to disk.</summary>
    public byte[] ExportWrapped(ExternalVaultKind kind, SecureBuffer passphrase)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        if (_io is null)
            throw new InvalidOperationException("Unlock the vault before exporting.");
        byte[] bytes = _io.ExportWrapped(kind, passphrase);
        IoMessage = $"Exported encrypted {kind}.";
        return bytes;
    }

    /// <summary>
    /// Put the username on the clipboard, auto-clearing after 30 seconds. No
    /// item argument → the selected entry (the toolbar path); a grid row can
    /// pass its own. The clear is an invariant of the copy function, not a
    /// per-call-site decision someone can forget.
    /// </summary>
    public void CopyUsername(VaultItemEntry? item = null)
    {
        VaultItemEntry? target = item ?? SelectedItem;
        // Each early exit leaves a reason in the footer instead of touching the clipboard.
        if (target is null) { IoMessage = "Select a login first."; return; }
        if (string.IsNullOrWhiteSpace(target.Username)) { IoMessage = "That login has no username."; return; }
        // The 30-second clear is part of the clipboard call, so no caller can copy a value without
        // the timed clear.
        Clipboard.Copy(target.Username, TimeSpan.FromSeconds(30));
        IoMessage = "Username copied. Clipboard clears in 30 seconds.";
    }

    /// <summary>
    /// Open and copy the password; the opened secret is disposed on every exit
    /// and the clipboard clears after 30 seconds.
    /// </summary>
    public void CopyPassword(VaultItemEntry? item = null)
    {
        VaultItemEntry? target = item ?? SelectedItem;
        if (target is null) { IoMessage = "Select a login first."; return; }
        if (_io is null) { IoMessage = "Unlock the vault to copy a password."; return; }

        using FillOpenedSecret? opened = _io.OpenItem(target.ItemId);
        if (opened is null) { IoMessage = "Could not open that password."; return; }
        // The password bytes are decoded as UTF-8 because the clipboard takes text.
        string password = Encoding.UTF8.GetString(opened.PasswordUtf8);
        Clipboard.Copy(password, TimeSpan.FromSeconds(30));
        IoMessage = "Password copied. Clipboard clears in 30 seconds.";
    }

    /// <summary>
    /// The guard is created on the first copy and reused after that, so later copies go through the
    /// same instance and its timed clear.
    /// </summary>
    private ClipboardGuard Clipboard => _clipboard ??= new ClipboardGuard(_clipboardBackend);

    /// <summary>Toolbar History uses selection; explicit item keeps window-opened history independent of grid caret timing.</summary>
    public void RequestHistory(VaultItemEntry? item = null)
    {
        VaultItemEntry? target = item ?? SelectedItem;
        if (target is not null)
        {
            SelectedItem = target;
            HistoryRequested?.Invoke(this, target);
        }
    }

    public void RequestMembers()
    {
        if (MembersTarget is { } target)
            MembersRequested?.Invoke(this, target);
    }

    /// <summary>The vault Members is about: the dropdown selection if it is a team vault, else the selected item's team vault, else nothing (personal vaults have no members).</summary>
    private TeamVaultTarget? MembersTarget =>
        _selectedVault is { Kind: "team" } vault
            ? new TeamVaultTarget { VaultId = vault.VaultId, Role = vault.Role }
            : SelectedItem is { VaultKind: "team" } item
                ? new TeamVaultTarget { VaultId = item.VaultId, Role = item.Role }
                : null;
}
