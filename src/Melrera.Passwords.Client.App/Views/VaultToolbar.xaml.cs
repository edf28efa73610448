/*
 * Code-behind for the vault toolbar, which only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using Melrera.Passwords.Client.App.ViewModels;

namespace Melrera.Passwords.Client.App.Views;

public partial class VaultToolbar : UserControl
{
    public VaultToolbar()
    {
        InitializeComponent();
    }
}
