/*
 * Turns view-model requests and keyboard and mouse input into dialogs for a WPF view that lists
 * vault entries and folders. Whenever the DataContext becomes an ItemListViewModel, the view
 * subscribes its handlers to that view model's request events. Those handlers open editor, move,
 * vault-name, passphrase or file dialogs and confirm destructive actions before calling back into
 * the view model. Any exception from the view model is shown as a warning box rather than
 * propagated. Import asks for a passphrase only when the file bytes are a wrapped export, and
 * export always writes a passphrase-wrapped file.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melrera.Passwords.Client.App.ViewModels;
using Melrera.Passwords.Client.Core.ImportExport;
using Melrera.Passwords.Crypto;
using Microsoft.Win32;

namespace Melrera.Passwords.Client.App.Views
{
    public partial class ItemListView : UserControl
    {
        public ItemListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each handler is removed before it is added, so calling this again for the same view
        /// model leaves exactly one subscription per event instead of firing dialogs twice. A
        /// DataContext that is not an ItemListViewModel is ignored.
        /// </summary>
        void WireViewModelRequests()
        {
            if (DataContext is ItemListViewModel vm)
            {
                vm.CreateTeamRequested -= OnCreateTeamRequested;
                vm.CreateTeamRequested += OnCreateTeamRequested;
                vm.AddEntryRequested -= OnAddEntryRequested;
                vm.AddEntryRequested += OnAddEntryRequested;
                vm.EditEntryRequested -= OnEditEntryRequested;
                vm.EditEntryRequested += OnEditEntryRequested;
                vm.MoveEntryRequested -= OnMoveEntryRequested;
                vm.MoveEntryRequested += OnMoveEntryRequested;
                vm.DeleteEntryRequested -= OnDeleteEntryRequested;
                vm.DeleteEntryRequested += OnDeleteEntryRequested;
                vm.DeleteFolderRequested -= OnDeleteFolderRequested;
                vm.DeleteFolderRequested += OnDeleteFolderRequested;
                vm.ImportRequested -= OnImportRequested;
                vm.ImportRequested += OnImportRequested;
                vm.ExportRequested -= OnExportRequested;
                vm.ExportRequested += OnExportRequested;
            }
        }

        /// <summary>
        /// A DataContext change arrives here as a dependency property change, so handlers are wired
        /// each time a new context is assigned or inherited.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (ReferenceEquals(e.Property, DataContextProperty))
            {
                WireViewModelRequests();
            }
        }

        /// <summary>
        /// Ctrl+F moves focus to the search box from anywhere in the list. Delete is acted on only
        /// when pressed with no modifiers at all, so Shift+Delete or Ctrl+Delete fall through
        /// untouched.
        /// </summary>
        private void VaultList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
                return;
            }

            if (e.Key != Key.Delete || Keyboard.Modifiers != ModifierKeys.None)
            {
                return;
            }

            // A focused TextBox keeps Delete for editing its own text instead of deleting a vault
            // entry.
            if (Keyboard.FocusedElement is TextBox)
            {
                return;
            }

            if (!(DataContext is ItemListViewModel vm))
            {
                return;
            }

            // Focus inside the folder tree decides the target: Delete removes the selected folder
            // there, and otherwise removes the selected entry. With no selected entry the key is
            // left unhandled.
            if (FolderTree.IsKeyboardFocusWithin)
            {
                vm.RequestDeleteFolder();
                e.Handled = true;
            }
            else if (vm.SelectedItem != null)
            {
                vm.RequestDeleteEntry(vm.SelectedItem);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Escape is consumed only when there is an active search to clear; otherwise it keeps
        /// routing as normal.
        /// </summary>
        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape || !(DataContext is ItemListViewModel vm) || !vm.HasSearch)
            {
                return;
            }

            vm.ClearSearch();
            e.Handled = true;
        }

        /// <summary>
        /// Only FolderNode selections are forwarded to the view model; a selection of any other
        /// type, or a cleared selection, leaves SelectedFolder unchanged.
        /// </summary>
        private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DataContext is ItemListViewModel vm && e.NewValue is FolderNode folder)
            {
                vm.SelectedFolder = folder;
            }
        }

        /// <summary>
        /// The entry comes from the clicked element's DataContext, not from SelectedItem, so a row
        /// button or menu acts on its own row even when a different row is selected. The same
        /// pattern is used by the move, history, copy and delete handlers below.
        /// </summary>
        private void EditEntry_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ItemListViewModel vm && (sender as FrameworkElement)?.DataContext is VaultItemEntry item)
            {
                vm.RequestEditEntry(item);
            }
        }

        private void MoveEntry_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ItemListViewModel vm && (sender as FrameworkElement)?.DataContext is VaultItemEntry item)
            {
                vm.RequestMoveEntry(item);
            }
        }

        private void History_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ItemListViewModel vm && (sender as FrameworkElement)?.DataContext is VaultItemEntry item)
            {
                vm.RequestHistory(item);
            }
        }

        /// <summary>
        /// Unlike the button handlers, double-click edits the current selection; if nothing is
        /// selected, nothing happens.
        /// </summary>
        private void ItemList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ItemListViewModel vm && vm.SelectedItem != null)
            {
                vm.RequestEditEntry(vm.SelectedItem);
            }
        }

        private void CopyUsername_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ItemListViewModel vm && (sender as FrameworkElement)?.DataContext is VaultItemEntry item)
            {
                vm.CopyUsername(item);
            }
        }

        private void CopyPassword_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ItemListViewModel vm && (sender as FrameworkElement)?.DataContext is VaultItemEntry item)
            {
                vm.CopyPassword(item);
            }
        }

        private void DeleteEntry_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ItemListViewModel vm && (sender as FrameworkElement)?.DataContext is VaultItemEntry item)
            {
                vm.RequestDeleteEntry(item);
            }
        }

        /// <summary>
        /// Marking the event handled stops the context menu from opening on the "All"
        /// pseudo-folder, which cannot be deleted.
        /// </summary>
        private void FolderItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (sender is TreeViewItem treeItem &&
                treeItem.DataContext is FolderNode { IsAll: true })
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Deletes a folder from its context menu, after resolving which folder was right-clicked
        /// and checking that folder deletion is allowed.
        /// </summary>
        private void DeleteFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is ItemListViewModel vm))
            {
                return;
            }

            // When the item sits in a context menu, the menu's PlacementTarget is the tree node
            // that was right-clicked. Selecting that node first makes RequestDeleteFolder act on
            // it even if another folder was selected.
            if (sender is MenuItem { Parent: ContextMenu menu } &&
                menu.PlacementTarget is FrameworkElement target &&
                target.DataContext is FolderNode targetFolder)
            {
                if (targetFolder.IsAll)
                {
                    return;
                }

                vm.SelectedFolder = targetFolder;
            }

            var folder = vm.SelectedFolder;
            // A null folder or the "All" folder has nothing to delete.
            if (folder == null || folder.IsAll)
            {
                return;
            }

            // The permission check happens before the request so the user gets an explanation
            // instead of a silent no-op.
            if (!vm.CanDeleteFolder)
            {
                System.Windows.MessageBox.Show(
                    "You do not have permission to delete entries in this vault.",
                    "SecurePassword",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            vm.RequestDeleteFolder();
        }

        /// <summary>
        /// Runs the delete-entry flow: a permission check, then a yes/no confirmation, then the
        /// deletion, with any failure shown as a warning.
        /// </summary>
        private void OnDeleteEntryRequested(object? sender, VaultItemEntry item)
        {
            if (!(DataContext is ItemListViewModel vm))
            {
                return;
            }

            if (!item.CanDelete)
            {
                System.Windows.MessageBox.Show(
                    "You do not have permission to delete entries in this vault.",
                    "SecurePassword",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A blank or whitespace-only title, for example "  ", is shown as "this login" in the
            // confirmation.
            var label = string.IsNullOrWhiteSpace(item.Title) ? "this login" : item.Title;
            var answer = System.Windows.MessageBox.Show(
                $"Delete \"{label}\"? This removes it from the vault, including for people the vault is shared with.",
                "SecurePassword",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Any answer other than Yes, including closing the box, cancels the deletion.
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                vm.DeleteEntry(item);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "SecurePassword", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The "All" folder is refused here as well as in the click handler, so a request for it
        /// from any source is ignored.
        /// </summary>
        private void OnDeleteFolderRequested(object? sender, FolderNode folder)
        {
            if (!(DataContext is ItemListViewModel vm) || folder.IsAll)
            {
                return;
            }

            // The count is only used for the prompt text: 1 gives "its 1 entry", and 0 or 5 give
            // "entries".
            var count = vm.CountEntriesInFolder(folder);
            var noun = count == 1 ? "entry" : "entries";
            var answer = System.Windows.MessageBox.Show(
                $"Delete folder \"{folder.Path}\" and its {count} {noun}? This removes them from the vault, including for people the vault is shared with.",
                "SecurePassword",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                vm.DeleteFolder(folder);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "SecurePassword", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Opens the editor for a new entry and adds the result to the vault chosen in the dialog.
        /// </summary>
        private void OnAddEntryRequested(object? sender, EventArgs e)
        {
            if (!(DataContext is ItemListViewModel vm))
            {
                return;
            }

            // The editor starts in the selected folder's path; with no selection or the "All"
            // folder it starts with an empty path.
            var initialFolder = vm.SelectedFolder is { IsAll: false } folder ? folder.Path : "";
            // The final null argument means no existing credential is passed, in contrast to the
            // edit flow, which passes the loaded one.
            var dialog = new ItemEditorDialog(
                vm.ListWritableVaults(),
                vm.SelectedVault?.VaultId,
                vm.FolderPaths,
                initialFolder,
                null)
            {
                Owner = Window.GetWindow(this),
            };
            // Cancelling, or confirming without producing a credential, adds nothing.
            if (dialog.ShowDialog() != true || dialog.Credential == null)
            {
                return;
            }

            try
            {
                vm.AddEntry(dialog.Credential, dialog.VaultId);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "SecurePassword", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Loads the stored credential before opening the editor, so a read failure or a missing
        /// item stops the flow with a message and no dialog.
        /// </summary>
        private void OnEditEntryRequested(object? sender, VaultItemEntry item)
        {
            if (!(DataContext is ItemListViewModel vm))
            {
                return;
            }

            ExternalCredential? credential;
            try
            {
                credential = vm.ReadCredential(item.ItemId);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "SecurePassword", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (credential == null)
            {
                System.Windows.MessageBox.Show("Could not open that login.", "SecurePassword", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The editor is pre-filled with the loaded credential, and its group is used as the
            // starting folder.
            var dialog = new ItemEditorDialog(vm.ListWritableVaults(), item.VaultId, vm.FolderPaths, credential.Group, credential)
            {
                Owner = Window.GetWindow(this),
            };
            if (dialog.ShowDialog() != true || dialog.Credential == null)
            {
                return;
            }

            try
            {
                // The edited credential replaces the one stored under the same ItemId.
                vm.EditEntry(item.ItemId, dialog.Credential);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "SecurePassword", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Asks for a destination vault and folder, then moves the entry there.
        /// </summary>
        private void OnMoveEntryRequested(object? sender, VaultItemEntry item)
        {
            if (!(DataContext is ItemListViewModel vm))
            {
                return;
            }

            var destinations = vm.ListWritableVaults();
            // With no writable vault there is nowhere to move the entry, so the dialog is never
            // shown.
            if (destinations.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "You do not have permission to move entries in this vault.",
                    "SecurePassword",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // FolderPathsFor is passed as a delegate, so the dialog can look up the folder list
            // for whichever destination vault the user picks. The entry's current vault and group
            // are the starting choices.
            var dialog = new MoveEntryDialog(destinations, item.VaultId, item.Group, vm.FolderPathsFor)
            {
                Owner = Window.GetWindow(this),
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                vm.MoveEntry(item, dialog.VaultId, dialog.Folder);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "SecurePassword", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnCreateTeamRequested(object? sender, EventArgs e)
        {
            if (!(DataContext is ItemListViewModel vm))
            {
                return;
            }

            var dialog = new VaultNameDialog { Owner = Window.GetWindow(this) };
            // A cancelled dialog or a blank name creates nothing.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.VaultName))
            {
                return;
            }

            try
            {
                vm.CreateVault(dialog.VaultName, dialog.IsTeam);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "SecurePassword", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnImportRequested(object? sender, EventArgs e)
        {
            ImportVault();
        }

        private void OnExportRequested(object? sender, EventArgs e)
        {
            ExportVault();
        }

        /// <summary>
        /// Imports a chosen file into the view model, prompting for a passphrase only when the file
        /// is a wrapped export. It then reports counts, warnings and whether anything was skipped.
        /// </summary>
        private void ImportVault()
        {
            if (!(DataContext is ItemListViewModel vm))
            {
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Import KeePass or Password Safe",
                Filter = "KeePass / Password Safe (*.xml;*.csv)|*.xml;*.csv|KeePass XML (*.xml)|*.xml|Password Safe XML (*.xml)|*.xml|CSV (*.csv)|*.csv|KeePass KDBX (*.kdbx)|*.kdbx|Password Safe (*.psafe3)|*.psafe3|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The whole file is read into memory before its format is checked.
                var data = File.ReadAllBytes(dialog.FileName);
                // Stays null for plain files, so ImportBytes receives a passphrase only for
                // wrapped data.
                SecureBuffer? exportPassphrase = null;
                ImportResult result;
                try
                {
                    if (WrappedExport.IsWrapped(data))
                    {
                        var passphrase = new PassphraseDialog(
                            false,
                            "This file is a Melrera encrypted export. Enter the export passphrase.")
                        {
                            Owner = Window.GetWindow(this),
                        };
                        if (passphrase.ShowDialog() != true || passphrase.Result == null)
                        {
                            // Returning here still runs the finally block, and the passphrase is
                            // still null at that point, so nothing is disposed.
                            return;
                        }

                        exportPassphrase = passphrase.Result;
                    }

                    result = vm.ImportBytes(data, exportPassphrase);
                }
                finally
                {
                    // The passphrase buffer is disposed once the import has run, whether
                    // ImportBytes succeeded or threw. An exception then reaches the outer catch.
                    exportPassphrase?.Dispose();
                }

                // Each warning is put on its own line after the summary; with no warnings the
                // summary stands alone.
                var warnings = result.Warnings.Count == 0
                    ? ""
                    : Environment.NewLine + string.Join(Environment.NewLine, result.Warnings);
                // The folder hint is shown only when at least one entry was imported.
                var groupHint = result.Imported > 0
                    ? " KeePass groups appear as folders on the left."
                    : "";
                // Any skipped entry changes the icon from information to warning, even when some
                // entries were imported.
                System.Windows.MessageBox.Show(
                    $"{result.Imported} entries imported into the selected vault.{groupHint}{warnings}",
                    "SecurePassword",
                    MessageBoxButton.OK,
                    result.Skipped == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "SecurePassword", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Writes the vault as a passphrase-wrapped export to a file the user picks.
        /// </summary>
        private void ExportVault()
        {
            if (!(DataContext is ItemListViewModel vm))
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export vault (encrypted)",
                Filter = "Encrypted Melrera export (*.rbpx)|*.rbpx",
                FileName = "melrera-passwords-export.rbpx",
                AddExtension = true,
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // A name ending in ".csv", in any case, selects CSV as the inner format. Any other
            // name, including the default ".rbpx", selects KeePass XML. The file is wrapped either
            // way.
            var plainKind = Path.GetExtension(dialog.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase)
                ? ExternalVaultKind.Csv
                : ExternalVaultKind.KeePassXml;
            try
            {
                // The passphrase is requested only after a file name is chosen, so cancelling the
                // save dialog never prompts for one.
                var passphrase = new PassphraseDialog(true, null) { Owner = Window.GetWindow(this) };
                if (passphrase.ShowDialog() != true || passphrase.Result == null)
                {
                    return;
                }

                // The using declaration disposes the passphrase after the write, or when the
                // export or write throws.
                using var exportPassphrase = passphrase.Result;
                // The full wrapped export is built in memory and then written in one call. It
                // overwrites an existing file of that name, and a failure is shown by the catch
                // below.
                File.WriteAllBytes(dialog.FileName, vm.ExportWrapped(plainKind, exportPassphrase));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "SecurePassword", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
