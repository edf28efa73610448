/*
 * A WPF dialog for creating or editing a credential. The constructor fills the vault and folder
 * lists, picks a default vault, and loads an existing entry while setting aside its tags, expiry
 * and custom fields. Buttons capture username and password from another window's login fields,
 * generate a password, or copy values through a clipboard guard that clears after 30 seconds. A
 * one-second timer keeps the shown one-time code current. Ok_Click validates the input, then sets
 * Credential and VaultId before setting DialogResult to true; closing stops the timer and disposes
 * the guard.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Melrera.Passwords.Client.App.ViewModels;
using Melrera.Passwords.Client.Core;
using Melrera.Passwords.Client.Core.ImportExport;
using Melrera.Passwords.Crypto;
using System.Threading;
using Melrera.Passwords.Client.Autofill;

namespace Melrera.Passwords.Client.App.Views;

/// <summary>
/// Create or edit a credential.
/// </summary>
public partial class ItemEditorDialog : Window
{
    /// <summary>
    /// The preserved values are never edited here; they are copied unchanged into Credential, so
    /// editing an entry keeps its tags, expiry and custom fields. For a new entry they stay empty
    /// or null.
    /// </summary>
    private readonly DateTimeOffset? _preservedExpires;
    private readonly DispatcherTimer _totpTimer;
    /// <summary>
    /// Non-null while a capture is running; a second click on a capture button uses it to cancel
    /// rather than start another capture.
    /// </summary>
    private CancellationTokenSource? _identifyCts;
    private readonly string _preservedTags = "";
    private readonly IReadOnlyDictionary<string, string> _preservedCustom =
        ItemMetadata.EmptyCustom;
    private readonly ClipboardGuard _clipboard = new(new Services.WpfClipboard());

    public ItemEditorDialog(
        IReadOnlyList<VaultChoice> vaults,
        Guid? preferredVaultId = null,
        IReadOnlyList<string>? folders = null,
        string? selectedFolder = null,
        ExternalCredential? existing = null)
    {
        InitializeComponent();
        foreach (var v in vaults) VaultBox.Items.Add(v);
        if (folders is not null)
        {
            foreach (string folder in folders)
            {
                // Blank or whitespace-only folder names are not offered in the list.
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    FolderBox.Items.Add(folder);
                }
            }
        }
        if (!string.IsNullOrWhiteSpace(selectedFolder))
        {
            FolderBox.Text = selectedFolder;
        }
        // With no vaults the chooser is hidden, so VaultId stays null on OK.
        if (VaultBox.Items.Count == 0)
        {
            VaultBox.Visibility = Visibility.Collapsed;
            VaultLabel.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Selection order: the vault matching preferredVaultId, else the first vault of kind
            // "personal", else the first vault. For example, an unknown preferred id with no
            // personal vault selects vaults[0].
            var pref = preferredVaultId is { } id
                ? vaults.FirstOrDefault(v => v.VaultId == id) : null;
            var personal = vaults.FirstOrDefault(v => v.Kind == "personal");
            VaultBox.SelectedItem = pref ?? personal ?? vaults[0];
        }

        if (existing is not null)
        {
            Title = "Edit entry";
            TitleBox.Text = existing.Title;
            UsernameBox.Text = existing.Username;
            UrlBox.Text = existing.Url;
            NotesBox.Text = existing.Notes;
            FolderBox.Text = existing.Group;
            // The password is handed to PasswordBox as UTF-8 bytes, and only when it is non-empty.
            if (!string.IsNullOrEmpty(existing.Password))
                PasswordBox.ReplaceUtf8(Encoding.UTF8.GetBytes(existing.Password));
            TotpBox.Text = existing.Totp ?? "";
            _preservedTags = existing.Tags ?? "";
            _preservedExpires = existing.ExpiresAt;
            _preservedCustom = existing.Custom;
            VaultBox.IsEnabled = false;     // editing stays in its vault
        }

        // The one-second tick keeps the countdown and code rollover current. TextChanged reacts to
        // edits at once, and the direct call fills the text before the first tick.
        _totpTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _totpTimer.Tick += (_, _) => RefreshTotpCode();
        TotpBox.TextChanged += (_, _) => RefreshTotpCode();
        _totpTimer.Start();
        RefreshTotpCode();

        Loaded += (_, _) => TitleBox.Focus();
    }

    /// <summary>
    /// Assigned only by a successful Ok_Click; until then it holds null despite its type.
    /// </summary>
    public ExternalCredential Credential { get; private set; } = null!;

    public Guid? VaultId { get; private set; }

    private async void Identify_Click(object sender, RoutedEventArgs e)
        => await RunCaptureAsync(
            FieldCaptureGoal.AllFields,
            "Click the username box, then the password box in the login window.");

    private async void CaptureUsername_Click(object sender, RoutedEventArgs e)
        => await RunCaptureAsync(
            FieldCaptureGoal.UsernameOnly,
            "Click the username box in the login window.");

    private async void CapturePassword_Click(object sender, RoutedEventArgs e)
        => await RunCaptureAsync(
            FieldCaptureGoal.PasswordOnly,
            "Click the password box in the login window.");

    private void CopyUsernameField_Click(object sender, RoutedEventArgs e)
    {
        // Surrounding whitespace is trimmed, so a username of only spaces counts as empty.
        string value = (UsernameBox.Text ?? "").Trim();
        if (value.Length == 0)
        {
            ErrorText.Text = "No username to copy.";
            return;
        }

        ErrorText.Text = "";
        _clipboard.Copy(value, TimeSpan.FromSeconds(30));
        IdentifyHint.Text = "Username copied. Paste it in the login box. Clipboard clears in 30 seconds.";
    }

    private void CopyPasswordField_Click(object sender, RoutedEventArgs e)
    {
        using SecureBuffer password = PasswordBox.CopyUtf8();
        // The using declaration disposes the buffer copy when the method returns, including on the
        // empty-password return.
        if (password.Length == 0)
        {
            ErrorText.Text = "No password to copy.";
            return;
        }
        ErrorText.Text = "";
        // The clipboard needs a string, so the bytes are decoded here.
        _clipboard.Copy(Encoding.UTF8.GetString(password.ReadOnlySpan),
            TimeSpan.FromSeconds(30));
        IdentifyHint.Text = "Password copied. Paste it in the login box. Clipboard clears in 30 seconds.";
    }

    private void GeneratePassword_Click(object sender, RoutedEventArgs e)
    {
        // The generated text is turned into bytes, and the finally block zeroes that array even if
        // ReplaceUtf8 throws.
        byte[] generated = Encoding.UTF8.GetBytes(
            PasswordGenerator.Generate(PasswordGenerator.DefaultLength, true, true, true, true));
        try
        {
            PasswordBox.ReplaceUtf8(generated);
            ErrorText.Text = "";
            IdentifyHint.Text = "Password generated. Use Copy to read it.";
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(generated);
        }
    }

    private void CopyTotp_Click(object sender, RoutedEventArgs e)
    {
        if (!LoginTotp.TryCode(TotpBox.Text, DateTimeOffset.UtcNow, out string code))
        {
            ErrorText.Text = "Enter a base32 secret or an otpauth link before copying the code.";
            return;
        }

        ErrorText.Text = "";
        _clipboard.Copy(code, TimeSpan.FromSeconds(30));
        IdentifyHint.Text = "One-time code copied. Clipboard clears in 30 seconds.";
    }

    private void RefreshTotpCode()
    {
        string secret = (TotpBox.Text ?? "").Trim();
        if (secret.Length == 0)
        {
            TotpCodeText.Text = "";
            return;
        }
        // An invalid secret shows a prompt rather than a code; an empty box shows nothing.
        if (!LoginTotp.TryCode(secret, DateTimeOffset.UtcNow, out string code))
        {
            TotpCodeText.Text = "Enter a base32 secret or an otpauth link.";
            return;
        }
        int remaining = LoginTotp.SecondsRemaining(secret, DateTimeOffset.UtcNow);
        // A positive remaining time gives, for example, "Code 123456 · 17s"; otherwise only the
        // code is shown.
        TotpCodeText.Text = remaining > 0 ? $"Code {code} · {remaining}s" : $"Code {code}";
    }

    private async Task RunCaptureAsync(
        FieldCaptureGoal goal,
        string waitingHint)
    {
        // A click during a capture only cancels it and returns. The cancelled call then reaches
        // its own catch, which shows "Capture cancelled.", and its finally resets the button.
        if (_identifyCts is { } running)
        {
            await running.CancelAsync();
            return;
        }

        ErrorText.Text = "";
        IdentifyHint.Text = waitingHint + " Click the same button again to cancel.";
        IdentifyButton.Content = "Cancel identify";

        // The source is disposed when this method ends. The ReferenceEquals check in finally
        // clears the field only if it still refers to this call's source.
        using var cts = new CancellationTokenSource();
        _identifyCts = cts;
        try
        {
            // The pick is limited to 45 seconds; a null result is reported as nothing captured.
            LoginCapture? capture = await LoginFieldCapture.PickAsync(
                TimeSpan.FromSeconds(45), cts.Token, goal);
            if (capture is null)
            {
                ErrorText.Text = "Nothing captured. Click the field in the " +
                    "other window (websites need the SecurePassword extension).";
                IdentifyHint.Text = "";
                return;
            }
            ApplyCapture(capture);
        }
        catch (OperationCanceledException)
        {
            IdentifyHint.Text = "Capture cancelled.";
        }
        finally
        {
            if (ReferenceEquals(_identifyCts, cts))
            {
                _identifyCts = null;
            }
            IdentifyButton.Content = "Identify on screen";
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _totpTimer.Stop();
        _clipboard.Dispose();
        base.OnClosed(e);
    }

    private void ApplyCapture(LoginCapture capture)
    {
        IdentifyHint.Text = capture.Hint;
        // The title is filled only when empty: window title first, then target URL, then the image
        // name without its extension (for example "app.exe" becomes "app").
        if (string.IsNullOrWhiteSpace(TitleBox.Text))
            TitleBox.Text = string.IsNullOrWhiteSpace(capture.WindowTitle)
                ? (string.IsNullOrWhiteSpace(capture.TargetUrl)
                    ? Path.GetFileNameWithoutExtension(capture.ImageName)
                    : capture.TargetUrl)
                : capture.WindowTitle;
        if (!string.IsNullOrWhiteSpace(capture.Username))
            UsernameBox.Text = capture.Username;
        if (!string.IsNullOrWhiteSpace(capture.TargetUrl))
            UrlBox.Text = capture.TargetUrl;
        // Whitespace-only captured values are ignored, so existing field contents are kept.
        if (!string.IsNullOrWhiteSpace(capture.Password))
        {
            PasswordBox.ReplaceUtf8(Encoding.UTF8.GetBytes(capture.Password));
            capture.Password = null;   // don't leave it on the heap
        }
        // Focus moves to the first field that still needs input.
        if (string.IsNullOrWhiteSpace(UsernameBox.Text)) UsernameBox.Focus();
        else PasswordBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        string title = (TitleBox.Text ?? "").Trim();
        string username = (UsernameBox.Text ?? "").Trim();
        string url = (UrlBox.Text ?? "").Trim();
        string notes = NotesBox.Text ?? "";
        using SecureBuffer pw = PasswordBox.CopyUtf8();

        string totp = (TotpBox.Text ?? "").Trim();
        string totpUri = "";
        // A non-empty secret must normalize; the normalized form, not the typed text, is what gets
        // stored. An empty box stores "".
        if (totp.Length > 0 && !LoginTotp.TryNormalize(totp, out totpUri))
        {
            ErrorText.Text = "That one-time secret is not a base32 key or an otpauth link.";
            return;
        }

        // At least one of title or username is required; an entry without a title takes the
        // username as its title below.
        if (title.Length == 0 && username.Length == 0)
        {
            ErrorText.Text = "Enter a title or username.";
            return;
        }
        // VaultId is left null when nothing is selected, as when the vault list was empty.
        if (VaultBox.SelectedItem is VaultChoice vc) VaultId = vc.VaultId;

        Credential = new ExternalCredential
        {
            Group = ItemMetadata.NormalizeGroup(FolderBox.Text),
            Title = title.Length == 0 ? username : title,
            Username = username,
            Url = url,
            Notes = notes,
            Password = Encoding.UTF8.GetString(pw.ReadOnlySpan),
            Totp = totpUri,
            Tags = _preservedTags,
            ExpiresAt = _preservedExpires,
            Custom = _preservedCustom,
        };
        // Setting DialogResult closes the dialog. Every validation failure returns earlier,
        // leaving it open with ErrorText set.
        DialogResult = true;
    }

    /// <summary>
    /// Credential and VaultId stay unassigned when the dialog is cancelled.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
