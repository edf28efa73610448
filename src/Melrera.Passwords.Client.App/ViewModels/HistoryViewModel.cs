using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Input;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Store;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Protocol.Messages;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App.ViewModels;

/// <summary>
/// The read-only history strip for an item: the item's past versions, newest first.
/// <see cref="EmptyMessage"/> and <see cref="IsEmpty"/> cover an item with no versions yet,
/// rather than rendering a blank list. Both paths below — a live server page and the
/// locally held versions — fill the same list. Restore is not offered when
/// <c>Permissions.CanWrite(Role)</c> is false: a read-only share can read history but not
/// create one.
/// </summary>
public sealed class HistoryViewModel : ViewModelBase
{
    private const int HistoryPageLimit = 50;
    private const string PasswordHiddenMask = "••••••••";

    private readonly IHistoryRestoreSink? _restore;
    private readonly HistoryVersionEntry.EnvelopeOpener? _open;
    private readonly byte[] _appFingerprint;
    private HistoryVersionEntry? _selected;
    private bool _passwordRevealed;
    private bool _busy;
    private string? _errorMessage;
    private Guid? _currentHeadVersionId;
    private string _passwordDisplay = string.Empty;

    public string EmptyMessage { get; } = "This login has no earlier versions yet. Edit it to start a change history, like KeePass.";
    public HistoryViewModel(
        string role,
        Guid vaultId,
        Guid itemId,
        byte[] appFingerprint,
        byte[]? accountKey = null,
        Guid? currentHeadVersionId = null,
        int epoch = 1,
        IHistoryRestoreSink? restore = null,
        HistoryVersionEntry.EnvelopeOpener? open = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(role);
        ArgumentNullException.ThrowIfNull(appFingerprint);

        Role = role;
        VaultId = vaultId;
        ItemId = itemId;
        _appFingerprint = appFingerprint;
        AccountKey = accountKey;
        _currentHeadVersionId = currentHeadVersionId;
        Epoch = epoch;
        _restore = restore;
        _open = open;
        // A role that does not parse gives CanWrite false, so restore stays disabled.
        CanWrite = Permissions.TryParse(role, out var vaultRole) && Permissions.CanWrite(vaultRole);

        RestoreCommand = new DelegateCommand(
            () => RestoreAsync(),
            () => CanRestore);
        RevealCommand = new DelegateCommand(
            () => RevealPassword(),
            () => Selected is not null);
        CloseCommand = new DelegateCommand(() => RequestClose());
    }

    public string Role { get; }
    public Guid VaultId { get; }
    public Guid ItemId { get; }
    public byte[]? AccountKey { get; }
    public int Epoch { get; }

    /// <summary>True when the caller's role may create a restore version.</summary>
    public bool CanWrite { get; }

    public ObservableCollection<HistoryVersionEntry> Versions { get; } = new();

    public ICommand RestoreCommand { get; }
    public ICommand RevealCommand { get; }
    public ICommand CloseCommand { get; }

    public bool IsEmpty => Versions.Count == 0;

    /// <summary>Heading shown above the list.</summary>
    public string Heading => "History";

    public HistoryVersionEntry? Selected
    {
        get => _selected;
        set
        {
            if (!SetField(ref _selected, value)) return;
            // Changing selection hides the previous version's password, so it never shows under
            // another version.
            PasswordRevealed = false;
            PasswordDisplay = string.Empty;
            // CanRestore and CanReveal are computed, so their changes must be raised here.
            Raise(nameof(CanRestore));
            Raise(nameof(CanReveal));
            ((DelegateCommand)RestoreCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)RevealCommand).RaiseCanExecuteChanged();
        }
    }

    public bool CanRestore => CanWrite && Selected is not null && !Busy && _restore is not null;

    public bool CanReveal => Selected is not null;

    public bool PasswordRevealed
    {
        get => _passwordRevealed;
        private set => SetField(ref _passwordRevealed, value);
    }

    public string PasswordDisplay
    {
        get => _passwordDisplay;
        private set => SetField(ref _passwordDisplay, value);
    }

    public bool Busy
    {
        get => _busy;
        private set
        {
            // Busy is part of CanRestore, so a restore cannot be started while a load or restore
            // is in flight.
            if (!SetField(ref _busy, value)) return;
            Raise(nameof(CanRestore));
            ((DelegateCommand)RestoreCommand).RaiseCanExecuteChanged();
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetField(ref _errorMessage, value);
    }

    // ---- close request ---------------------------------------------------------------

    public event EventHandler? CloseRequested;

    public void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);

    // ---- server path ----------------------------------------------------------------

    /// <summary>Load one page of versions from the server.</summary>
    public void LoadPage(ItemHistoryPageMessage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        Versions.Clear();
        foreach (var v in page.Versions)
        {
            Versions.Add(HistoryVersionEntry.FromProtocol(v, _open));
        }
        // Selecting the newest entry also resets any revealed password through the Selected
        // setter.
        Selected = Versions.Count > 0 ? Versions[0] : null;
        Raise(nameof(IsEmpty));
    }

    /// <summary>Offline shape: every version already held locally.</summary>
    public void LoadLocal(VaultDb db)
    {
        ArgumentNullException.ThrowIfNull(db);
        Versions.Clear();
        // Sorted by ServerTs descending, so the local path also puts the newest version first.
        foreach (var v in db.ListItemVersions(ItemId).OrderByDescending(v => v.ServerTs))
        {
            Versions.Add(HistoryVersionEntry.FromLocal(v, _open));
        }
        Selected = Versions.Count > 0 ? Versions[0] : null;
        Raise(nameof(IsEmpty));
    }

    public async Task LoadAsync(HistoryClient client, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        Busy = true;
        ErrorMessage = null;
        try
        {
            var page = await client
                .QueryAsync(VaultId, _appFingerprint, AccountKey, beforeVersionId: null, limit: HistoryPageLimit, cancellationToken)
                .ConfigureAwait(true);
            LoadPage(page);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on every outcome, including cancellation, so restore is enabled again.
            Busy = false;
        }
    }

    public async Task RestoreAsync()
    {
        // Re-checks the command's guard, because RestoreAsync is public and can be called without
        // going through RestoreCommand.
        if (!CanRestore || Selected is null || _restore is null) return;
        Busy = true;
        ErrorMessage = null;
        try
        {
            var target = Selected.ToProtocol();
            // The restore is based on the known head when there is one; otherwise it falls back to
            // the selected version's own id.
            var op = HistoryClient.CreateRestoreOp(VaultId, target, _currentHeadVersionId ?? Selected.VersionId, null);
            await _restore.RestoreAsync(op).ConfigureAwait(true);

            // A restore is itself a version and becomes the item's new head,
            // so an immediate second restore chains off it.
            _currentHeadVersionId = op.VersionId;
            var appended = HistoryVersionEntry.FromOp(op, _open);
            // Inserting at index 0 keeps the list newest first.
            Versions.Insert(0, appended);
            Selected = appended;
            Raise(nameof(IsEmpty));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    public void RevealPassword()
    {
        if (Selected is null) return;
        PasswordDisplay = TryReadPassword(Selected.Envelope, _open?.Invoke(Selected.ItemId, Selected.Epoch, Selected.Envelope));
        PasswordRevealed = true;
    }

    private static string TryReadPassword(byte[] envelope, ItemPlaintext? opened)
    {
        // A version opened under its vault key shows its own password.
        if (opened is not null)
        {
            using (opened)
                return Encoding.UTF8.GetString(opened.Password.ReadOnlySpan);
        }

        // Otherwise only a plain v2 item envelope can be read; any other (v1 envelope, no
        // envelope, or one the vault key did not open) stays masked.
        if (envelope.Length == 0 || envelope[0] != ItemPlaintext.Version)
        {
            return PasswordHiddenMask;
        }
        try
        {
            // The plaintext is disposed once the password string has been copied out.
            using var plain = ItemPlaintext.Open(envelope);
            return Encoding.UTF8.GetString(plain.Password.ReadOnlySpan);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return PasswordHiddenMask;
        }
    }
}
