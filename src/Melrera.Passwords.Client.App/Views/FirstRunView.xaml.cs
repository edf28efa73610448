using System.Windows;
using System.Windows.Controls;
using Melrera.Passwords.Client.App.ViewModels;

namespace Melrera.Passwords.Client.App.Views;

/// <summary>First run: org server, sign-in and the new account's master password.</summary>
public partial class FirstRunView : UserControl
{
    public FirstRunView()
    {
        InitializeComponent();
    }

    private async void CreateAccount_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not FirstRunViewModel vm)
            return;
        // The boxes are copied and wiped before the await; the copies are disposed after it.
        using var password = Password.CopyUtf8();
        using var confirm = Confirm.CopyUtf8();
        Password.Clear();
        Confirm.Clear();
        await vm.CreateAccountAsync(password, confirm);
    }
}
