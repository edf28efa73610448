/*
 * Lets a user view and change who can use one vault. The constructor uses Permissions to decide
 * from the caller's role whether management is allowed. Member data arrives through Load, either
 * from the host or from RefreshAsync, ShareAsync and RevokeAsync through the optional
 * ITeamMemberAdmin. Load replaces the member list, selects its first entry, and rebuilds the
 * account picker from the known accounts that are not yet members. The Busy setter is the single
 * place that re-evaluates the Share, Revoke and Refresh commands. A last-owner rule stops the
 * current user from revoking themselves while they are the only owner.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App.ViewModels;

public sealed class TeamMembersViewModel : ViewModelBase
{
    private readonly ITeamMemberAdmin? _admin;
    private TeamMemberEntry? _selected;
    private string _email = "";
    /// <summary>
    /// This is the default role for new shares. It must pass Permissions.TryParse before CanShare
    /// allows sharing.
    /// </summary>
    private string _newRole = "write";
    private bool _busy;
    /// <summary>
    /// This flag separates "no account list was ever given" from "an empty list was given". Only
    /// the second case shows ShowNoAccounts and clears an unmatched typed email.
    /// </summary>
    private bool _accountsLoaded;
    /// <summary>
    /// Holds the trimmed, deduplicated emails from the last account list. The list survives Load
    /// calls that pass no accounts.
    /// </summary>
    private readonly List<string> _knownAccounts = [];
    private string? _errorMessage;
    private string? _statusMessage;

    public TeamMembersViewModel(
        Guid vaultId,
        string role,
        Guid currentUserId,
        ITeamMemberAdmin? admin = null)
    {
        // An empty role throws here. An unrecognised role string does not throw; it only leaves
        // CanManage false.
        ArgumentException.ThrowIfNullOrEmpty(role);
        VaultId = vaultId;
        Role = role;
        CurrentUserId = currentUserId;
        _admin = admin;
        CanManage = Permissions.TryParse(role, out var parsed) && Permissions.CanManageMembers(parsed);
        ShareCommand = new DelegateCommand(async () => await ShareAsync(), () => CanShare);
        RevokeCommand = new DelegateCommand(async () => await RevokeAsync(), () => CanRevokeSelected);
        CloseCommand = new DelegateCommand(RequestClose);
        RefreshCommand = new DelegateCommand(
            async () => await RefreshAsync(),
            () => !Busy && _admin is not null);
    }

    public Guid VaultId { get; }
    public string Role { get; }
    public Guid CurrentUserId { get; }
    public bool CanManage { get; }
    /// <summary>
    /// True once an account list has been loaded and every known account is already a member, or
    /// the list was empty.
    /// </summary>
    public bool ShowNoAccounts => CanManage && _accountsLoaded && AccountChoices.Count == 0;
    public ICommand ShareCommand { get; }
    public ICommand RevokeCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand RefreshCommand { get; }
    public ObservableCollection<TeamMemberEntry> Members { get; } = new();
    public ObservableCollection<string> AccountChoices { get; } = new();
    /// <summary>
    /// NewRole is not limited to this list; CanShare checks it with Permissions.TryParse instead.
    /// </summary>
    public IReadOnlyList<string> RoleChoices { get; } = ["read", "write", "admin", "owner"];
    public string EmptyMessage => "No members loaded.";

    public bool IsEmpty => Members.Count == 0;

    public TeamMemberEntry? Selected
    {
        get => _selected;
        set
        {
            // Dependent state is refreshed only when SetField reports a change.
            if (SetField(ref _selected, value))
            {
                Raise(nameof(CanRevokeSelected));
                ((DelegateCommand)RevokeCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public string Email
    {
        get => _email;
        set
        {
            // Null is stored as "", so CanShare and the Trim call in ShareAsync never see null.
            var normalized = string.IsNullOrEmpty(value) ? "" : value;
            if (SetField(ref _email, normalized))
            {
                Raise(nameof(CanShare));
                ((DelegateCommand)ShareCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public string NewRole
    {
        get => _newRole;
        set
        {
            if (SetField(ref _newRole, value))
            {
                Raise(nameof(CanShare));
                ((DelegateCommand)ShareCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public bool Busy
    {
        get => _busy;
        private set
        {
            // Every command whose predicate reads Busy is refreshed here, so the async methods
            // only need to set Busy.
            if (SetField(ref _busy, value))
            {
                Raise(nameof(CanShare));
                Raise(nameof(CanRevokeSelected));
                ((DelegateCommand)ShareCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)RevokeCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)RefreshCommand).RaiseCanExecuteChanged();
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

    public bool CanShare =>
        CanManage &&
        !Busy &&
        _admin is not null &&
        !string.IsNullOrWhiteSpace(Email) &&
        Permissions.TryParse(NewRole, out _);

    /// <summary>
    /// Besides the management and busy checks, this blocks the current user from removing
    /// themselves as the sole owner.
    /// </summary>
    public bool CanRevokeSelected =>
        CanManage &&
        !Busy &&
        _admin is not null &&
        Selected is not null &&
        !IsLastOwnerSelf(Selected);

    public event EventHandler? CloseRequested;

    public void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);

    public void Load(
        IEnumerable<TeamMemberEntry> members,
        IEnumerable<string>? accounts = null)
    {
        ArgumentNullException.ThrowIfNull(members);
        if (accounts is not null)
        {
            ReplaceKnownAccounts(accounts);
        }

        Members.Clear();
        foreach (var member in members)
        {
            Members.Add(member);
        }

        // Setting Selected goes through its setter, so the revoke state refreshes. Selected is
        // null when the list is empty.
        Selected = Members.Count > 0 ? Members[0] : null;
        // The choices are rebuilt after Members is filled, so current members' emails are
        // excluded.
        RebuildAccountChoices();
        Raise(nameof(IsEmpty));
        Raise(nameof(CanRevokeSelected));
        ((DelegateCommand)RevokeCommand).RaiseCanExecuteChanged();
    }

    public async Task RefreshAsync()
    {
        if (_admin is null)
        {
            ErrorMessage = "Connect to the server to manage members.";
            return;
        }

        Busy = true;
        ErrorMessage = null;
        try
        {
            // The two calls run one after the other. If either throws, Load is not called and both
            // lists keep their previous contents.
            var members = await _admin.ListAsync(VaultId);
            var accounts = await _admin.ListAccountsAsync();
            Load(members, accounts);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    public async Task ShareAsync()
    {
        if (!CanShare || _admin is null)
        {
            return;
        }

        Busy = true;
        ErrorMessage = null;
        StatusMessage = null;
        try
        {
            // The admin service's reply becomes the status text. Email is cleared before the
            // reload, so no typed value carries over.
            StatusMessage = await _admin.ShareAsync(VaultId, Email.Trim(), NewRole);
            Email = "";
            // The reload passes no accounts, so _knownAccounts is kept and the newly shared email
            // drops out of the choices as taken.
            await LoadFromAdminAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    public async Task RevokeAsync()
    {
        if (!CanRevokeSelected || _admin is null || Selected is null)
        {
            return;
        }

        Busy = true;
        ErrorMessage = null;
        try
        {
            // Selected.UserId is read before the await, and the selection resets to the first
            // member once the list reloads.
            await _admin.RevokeAsync(VaultId, Selected.UserId);
            await LoadFromAdminAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    private async Task LoadFromAdminAsync()
    {
        if (_admin is null)
        {
            return;
        }

        var members = await _admin.ListAsync(VaultId);
        Load(members);
    }

    private void ReplaceKnownAccounts(IEnumerable<string> accounts)
    {
        _knownAccounts.Clear();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var email in accounts)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                continue;
            }

            var trimmed = email.Trim();
            if (seen.Add(trimmed))
            {
                _knownAccounts.Add(trimmed);
            }
        }

        _accountsLoaded = true;
    }

    private void RebuildAccountChoices()
    {
        // The email is captured before the choices are cleared, so a typed or selected value can
        // be restored afterwards.
        var keep = _email;
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in Members)
        {
            if (!string.IsNullOrWhiteSpace(member.Email))
            {
                taken.Add(member.Email);
            }
        }

        AccountChoices.Clear();
        if (_accountsLoaded)
        {
            foreach (var email in _knownAccounts
                         .Where(email => !taken.Contains(email))
                         .OrderBy(email => email, StringComparer.OrdinalIgnoreCase))
            {
                AccountChoices.Add(email);
            }
        }

        var match = AccountChoices.FirstOrDefault(
            email => string.Equals(email, keep, StringComparison.OrdinalIgnoreCase));
        // When a match exists, Email takes the list's casing. With accounts loaded and "b@x" typed
        // but not offered, Email becomes "". With no accounts ever loaded, the typed value is
        // kept.
        Email = match ?? (_accountsLoaded ? "" : keep);
        Raise(nameof(ShowNoAccounts));
    }

    private bool IsLastOwnerSelf(TeamMemberEntry member)
    {
        // Roles are compared case-sensitively with "owner".
        if (member.UserId != CurrentUserId || member.Role != "owner")
        {
            return false;
        }

        var ownerCount = 0;
        foreach (var m in Members)
        {
            if (m.Role == "owner")
            {
                ownerCount++;
            }
        }

        // If the current user is the only owner, the count is 1 and revoke is blocked. With two
        // owners the count is 2, so this returns false.
        return ownerCount <= 1;
    }
}
