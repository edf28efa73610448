/*
 * Answers autofill requests from the unlocked vault and saves or generates web logins. Every vault
 * read or write goes through TryIo, which creates an import/export object only while the current
 * unlock service reports Unlocked and disposes it when that call ends. A locked vault therefore
 * yields empty lists, null or false rather than an exception. Web requests are first reduced to a
 * canonical origin. Native requests try the executable path, then the image name. Saving and
 * generating share one sequence: prepare the login, ask the user, save to the preferred vault,
 * then raise the saved callback.
 */
using Melrera.Passwords.Client.Autofill;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Core.ImportExport;
using Melrera.Passwords.Shared;
using ApplicationIdentity = Melrera.Passwords.Shared.ApplicationIdentity;

namespace Melrera.Passwords.Client.App.Services;

/// <summary>
/// App side of the autofill service: it answers bridge fills out of the unlocked vault and saves or
/// generates web logins after the user confirms. Web fills are bound to the canonical origin from
/// the browser's bridge frame; native fills to the focused process's executable path, then its
/// image name.
/// </summary>
internal sealed class VaultFillHandler : IFillHandler
{
    /// <summary>
    /// Evaluated on every call rather than captured once, so the handler always uses whichever
    /// unlock service is current; a null result counts as locked.
    /// </summary>
    private readonly Func<IUnlockService?> _unlock;
    private readonly Func<Guid?>? _preferredVaultId;
    private readonly Action? _onSaved;
    /// <summary>
    /// When supplied, this replaces the message-box prompt; it receives the full question text and
    /// returns whether to proceed.
    /// </summary>
    private readonly Func<string, bool>? _confirm;

    public VaultFillHandler(
        Func<IUnlockService?> unlock,
        Func<Guid?>? preferredVaultId = null,
        Action? onSaved = null,
        Func<string, bool>? confirm = null)
    {
        _unlock = unlock ?? throw new ArgumentNullException(nameof(unlock));
        _preferredVaultId = preferredVaultId;
        _onSaved = onSaved;
        _confirm = confirm;
    }

    public bool IsUnlocked
    {
        get
        {
            var unlock = _unlock();
            return unlock != null && unlock.State == UnlockState.Unlocked;
        }
    }

    /// <summary>
    /// An origin that is blank or fails canonicalization returns an empty list, not an error.
    /// </summary>
    public IReadOnlyList<FillMatchItem> QueryWeb(string origin)
    {
        if (!TryCanonicalWeb(origin, out var canonical))
            return Array.Empty<FillMatchItem>();
        return Query(canonical);
    }

    public FillSecret? OpenWebSecret(Guid itemId, string origin)
    {
        if (!TryCanonicalWeb(origin, out var canonical))
            return null;
        return Open(itemId, canonical);
    }

    /// <summary>
    /// Stops at the first canonical that has matches. For example, if the executable path finds
    /// nothing, the image name is queried next.
    /// </summary>
    public IReadOnlyList<FillMatchItem> QueryNative(FocusSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The executable path is tried first; the image name is the fallback.
        foreach (var canonical in NativeCanonicals(snapshot))
        {
            var hits = Query(canonical);
            if (hits.Count > 0)
                return hits;
        }
        return Array.Empty<FillMatchItem>();
    }

    public FillSecret? OpenNativeSecret(Guid itemId, FocusSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Uses the same order as QueryNative and returns the first non-null secret, so the item
        // resolves through the identity that listed it.
        foreach (var canonical in NativeCanonicals(snapshot))
        {
            var secret = Open(itemId, canonical);
            if (secret != null)
                return secret;
        }
        return null;
    }

    public string? TotpCode(ReadOnlySpan<byte> seedUtf8, DateTimeOffset now)
    {
        // An empty seed means the item has no TOTP; a seed that LoginTotp cannot turn into a code
        // also returns null.
        if (seedUtf8.IsEmpty)
            return null;
        return LoginTotp.TryCode(System.Text.Encoding.UTF8.GetString(seedUtf8), now, out var code)
            ? code
            : null;
    }

    public bool TrySaveWebLogin(string origin, string username, string password)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(origin))
            return false;
        using var io = TryIo();
        // TryPrepareWebLogin must succeed before any prompt is shown; its exists flag picks the
        // "update" or "save" wording.
        if (io == null || !io.TryPrepareWebLogin(origin, username, out var exists))
            return false;

        var target = LoginLabel(username, origin);
        var prompt = exists ? $"Update the saved password for {target}?" : $"Save this login for {target}?";
        if (!Confirm(prompt))
            return false;

        try
        {
            // The preferred vault is read at save time; null is passed when no provider was given.
            io.SaveWebLogin(origin, username, password, _preferredVaultId?.Invoke());
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return false;
        }
        // Raised only after a save that did not throw.
        _onSaved?.Invoke();
        return true;
    }

    public byte[]? CreateWebPassword(string origin, string username)
    {
        if (string.IsNullOrWhiteSpace(origin))
            return null;
        using var io = TryIo();
        if (io == null || !io.TryPrepareWebLogin(origin, username, out var exists))
            return null;

        var target = LoginLabel(username, origin);
        var prompt = exists
            ? $"Generate a new password and update the saved login for {target}?"
            : $"Generate a password and save a login for {target}?";
        if (!Confirm(prompt))
            return null;

        // The password is generated only after the user confirms, so a declined prompt creates
        // nothing; the returned bytes are the same password that was saved.
        var generated = PasswordGenerator.Generate(PasswordGenerator.DefaultLength, lower: true, upper: true, digits: true, symbols: true);
        try
        {
            io.SaveWebLogin(origin, username, generated, _preferredVaultId?.Invoke());
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            return null;
        }
        _onSaved?.Invoke();
        return System.Text.Encoding.UTF8.GetBytes(generated);
    }

    private IReadOnlyList<FillMatchItem> Query(string canonical)
    {
        using var io = TryIo();
        if (io == null)
            return Array.Empty<FillMatchItem>();
        // ToList materializes the lazy Select before the using disposes io at method exit.
        return io.FindByCanonical(canonical).Select(h => new FillMatchItem
        {
            ItemId = h.ItemId,
            Title = h.Title,
            Username = h.Username,
            HasTotp = h.HasTotp
        }).ToList();
    }

    private FillSecret? Open(Guid itemId, string canonical)
    {
        using var io = TryIo();
        var secret = io?.OpenSecret(itemId, canonical);
        if (secret == null)
            return null;
        // The core secret is disposed here; ToArray copies its spans first, so the returned
        // FillSecret owns separate arrays.
        using (secret)
        {
            return new FillSecret
            {
                Username = secret.Username,
                PasswordUtf8 = secret.PasswordUtf8.ToArray(),
                TotpSeedUtf8 = secret.TotpSeedUtf8.ToArray()
            };
        }
    }

    private bool Confirm(string message)
    {
        if (_confirm != null)
            return _confirm(message);

        // Native user-mode save confirmation. `true` to proceed; `false` when dismissed or on any
        // error so a busy/headless session fails closed instead of writing silently.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application there is no way to ask, so the save is refused.
        if (dispatcher == null)
            return false;
        if (dispatcher.CheckAccess())
            return Ask(message);
        // The prompt must run on the UI thread, so a call from a bridge thread blocks until the
        // user answers.
        return dispatcher.Invoke(() => Ask(message));
    }

    private static bool Ask(string message)
    {
        const string Caption = "SecurePassword";
        var owner = System.Windows.Application.Current?.MainWindow;
        // No is the default button, so pressing Enter declines; without a main window the box has
        // no owner.
        var result = owner == null
            ? System.Windows.MessageBox.Show(message, Caption,
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.No)
            : System.Windows.MessageBox.Show(owner, message, Caption,
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.No);
        return result == System.Windows.MessageBoxResult.Yes;
    }

    private static string LoginLabel(string username, string origin)
    {
        var user = (username ?? "").Trim();
        var site = origin.Trim();
        return user.Length == 0 ? site : $"{user} at {site}";
    }

    private VaultImportExport? TryIo()
    {
        var unlock = _unlock();
        // The property pattern covers both a null service and a service that is not Unlocked.
        return unlock is { State: UnlockState.Unlocked } ? unlock.CreateImportExport() : null;
    }

    private static bool TryCanonicalWeb(string origin, out string canonical)
    {
        canonical = "";
        if (string.IsNullOrWhiteSpace(origin))
            return false;
        try
        {
            canonical = ApplicationIdentity.CanonicalizeWeb(origin);
            return true;
        }
        catch (Exception)
        {
            // Any canonicalization failure counts as an invalid origin; canonical is left empty.
            return false;
        }
    }

    /// <summary>
    /// A lazy iterator, so the image name is canonicalized only if the caller keeps looping; a
    /// blank path or name is skipped.
    /// </summary>
    private static IEnumerable<string> NativeCanonicals(FocusSnapshot snapshot)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.ExePath))
            yield return ApplicationIdentity.CanonicalizeWin32Unsigned(snapshot.ExePath);
        if (!string.IsNullOrWhiteSpace(snapshot.ImageName))
            yield return ApplicationIdentity.CanonicalizeWin32Unsigned(snapshot.ImageName);
    }
}
