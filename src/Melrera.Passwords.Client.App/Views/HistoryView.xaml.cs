/*
 * Code-behind for the history view; it only loads its markup layout.
 */
using System.Windows.Controls;

namespace Melrera.Passwords.Client.App.Views;

public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
    }
}
