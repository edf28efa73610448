/*
 * Lets the user choose a target vault and folder. Folder suggestions come from the supplied lookup
 * for whichever vault is selected. The constructor preselects the current vault and seeds the
 * folder text. OK copies the choice into VaultId and Folder for the caller to read once the dialog
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Melrera.Passwords.Client.App.ViewModels;

namespace Melrera.Passwords.Client.App.Views;

public partial class MoveEntryDialog : Window
{
    private readonly Func<Guid, IReadOnlyList<string>> _folders;

    public MoveEntryDialog(IReadOnlyList<VaultChoice> vaults, Guid currentVaultId, string currentFolder, Func<Guid, IReadOnlyList<string>> folders)
    {
        ArgumentNullException.ThrowIfNull(vaults);
        ArgumentNullException.ThrowIfNull(folders);
        InitializeComponent();
        _folders = folders;
        foreach (var vault in vaults)
        {
            VaultBox.Items.Add(vault);
        }

        // Falls back to the first vault when currentVaultId is not in the list. It stays null only
        // when vaults is empty, and then no folders are loaded.
        var selected = vaults.FirstOrDefault(v => v.VaultId == currentVaultId) ?? vaults.FirstOrDefault();
        VaultBox.SelectedItem = selected;
        if (selected != null)
        {
            LoadFolders(selected.VaultId);
        }

        FolderBox.Text = currentFolder ?? "";
        Loaded += (_, _) => FolderBox.Focus();
    }

    public Guid VaultId { get; private set; }

    public string Folder { get; private set; } = "";

    private void VaultBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection events raised before the window has loaded, such as the one caused by
        // the constructor's preselection.
        if (!IsLoaded || VaultBox.SelectedItem is not VaultChoice vault)
        {
            return;
        }

        // Keeps the typed folder across the reload of the suggestions, so the user's entry carries
        // over to the newly chosen vault.
        var text = FolderBox.Text;
        LoadFolders(vault.VaultId);
        FolderBox.Text = text;
    }

    private void LoadFolders(Guid vaultId)
    {
        FolderBox.Items.Clear();
        foreach (var folder in _folders(vaultId))
        {
            if (!string.IsNullOrWhiteSpace(folder))
            {
                FolderBox.Items.Add(folder);
            }
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (VaultBox.SelectedItem is not VaultChoice vault)
        {
            ErrorText.Text = "Choose a vault.";
            return;
        }

        VaultId = vault.VaultId;
        Folder = FolderBox.Text ?? "";
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
