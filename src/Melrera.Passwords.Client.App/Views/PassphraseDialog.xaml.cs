/*
 * Collects a passphrase as UTF-8 bytes and checks it against the password policy. In confirm mode
 * it must also match a second entry. A fresh SecureBuffer copy is then handed to the caller
 * through Result. Without confirm, the second box is hidden and the title switches to import
 * wording.
 */
using System.Security.Cryptography;
using System.Windows;
using Melrera.Passwords.Client.App.Services;
using Melrera.Passwords.Crypto;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App.Views;

public partial class PassphraseDialog : Window
{
    private readonly bool _confirm;

    public PassphraseDialog(bool confirm, string? prompt = null)
    {
        InitializeComponent();
        _confirm = confirm;
        if (!string.IsNullOrWhiteSpace(prompt))
        {
            PromptText.Text = prompt;
        }

        if (!confirm)
        {
            ConfirmLabel.Visibility = Visibility.Collapsed;
            ConfirmBox.Visibility = Visibility.Collapsed;
            Title = "Import passphrase";
        }
    }

    public SecureBuffer? Result { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // These working copies are disposed when the handler returns. Result therefore receives
        // its own separate copy, which the caller owns.
        using var passphrase = PassphraseBox.CopyUtf8();
        if (!PasswordPolicy.TryValidate(passphrase.ReadOnlySpan, out var error))
        {
            ErrorText.Text = error;
            return;
        }

        if (_confirm)
        {
            using var confirm = ConfirmBox.CopyUtf8();
            // The content comparison takes the same time wherever the two entries first differ.
            if (passphrase.Length != confirm.Length || !CryptographicOperations.FixedTimeEquals(passphrase.ReadOnlySpan, confirm.ReadOnlySpan))
            {
                ErrorText.Text = "Passphrases do not match.";
                return;
            }
        }

        Result = SecureBuffer.CopyFrom(passphrase.ReadOnlySpan);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
