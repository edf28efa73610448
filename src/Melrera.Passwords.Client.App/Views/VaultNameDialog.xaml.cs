/*
 * Modal dialog that asks for a vault name and personal or team kind. It returns a trimmed,
 * non-empty name through VaultName, sets DialogResult true on OK, and shows help text for the
 * chosen kind.
 */
using System.Windows;

namespace Melrera.Passwords.Client.App.Views;

public partial class VaultNameDialog : Window
{
    public string VaultName { get; private set; } = "";

    public VaultNameDialog()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            NameBox.SelectAll();
            NameBox.Focus();
        };
    }

    public bool IsTeam => TeamChoice.IsChecked == true;

    private void Kind_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before HelpText is assigned.
        if (HelpText is null)
            return;
        HelpText.Text = TeamChoice.IsChecked == true
            ? "A team vault can be shared from Members. People you add must already have a SecurePassword account."
            : "Only you can open a personal vault.";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input counts as empty and keeps the dialog open with an error.
        var trimmed = (NameBox.Text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            ErrorText.Text = "Enter a name.";
            return;
        }
        VaultName = trimmed;
        // Setting DialogResult closes a dialog opened with ShowDialog.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
