/*
 * Code-behind for the unlock screen that passes password, recovery key, Hello and Entra actions to
 * UnlockViewModel. Each secret is copied out of its box, the box is cleared, and the copy is
 * disposed when the unlock attempt ends. Exceptions from the view model are swallowed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Melrera.Passwords.Client.App.ViewModels;
using Melrera.Passwords.Crypto;

namespace Melrera.Passwords.Client.App.Views;

/// <summary>Unlock screen with password, recovery key, Windows Hello, and Microsoft Entra.</summary>
public partial class UnlockView : UserControl
{
    private UnlockViewModel? Vm => DataContext as UnlockViewModel;

    public UnlockView()
    {
        InitializeComponent();
        // On load, Entra auto-unlock is tried first when shown, and then the password box gets
        // focus.
        Loaded += async (_, _) =>
        {
            var vm = Vm;
            if (vm is { ShowEntra: true })
            {
                await vm.TryAutoUnlockWithEntraAsync();
                // The view model is read again after the await, because DataContext may have
                // changed meanwhile.
                if (Vm?.IsUnlocked == true)
                    return;
            }

            vm = Vm;
            if (vm is { ShowPasswordMethods: true })
                MasterPassword.Focus();
        };
    }

    private async void UnlockPassword_Click(object sender, RoutedEventArgs e)
    {
        await UnlockWithPasswordAsync();
    }

    private async void MasterPassword_OnPasswordSubmitted(object sender, RoutedEventArgs e)
    {
        await UnlockWithPasswordAsync();
    }

    private async void Hello_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is null)
            return;
        try
        {
            await Vm.UnlockWithHelloAsync();
        }
        catch (Exception)
        {
        }
    }

    private async void Entra_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is null)
            return;
        try
        {
            await Vm.UnlockWithEntraAsync();
        }
        catch (Exception)
        {
        }
    }

    private async void UnlockRecovery_Click(object sender, RoutedEventArgs e)
    {
        await UnlockWithRecoveryAsync();
    }

    private async void RecoveryKey_OnPasswordSubmitted(object sender, RoutedEventArgs e)
    {
        await UnlockWithRecoveryAsync();
    }

    private async Task UnlockWithRecoveryAsync()
    {
        if (Vm is null)
            return;
        // The box is cleared before the await, so it is empty while the unlock runs; the using
        // block disposes the copy even when unlock throws.
        using var key = RecoveryKey.CopyUtf8();
        RecoveryKey.Clear();
        try
        {
            await Vm.UnlockWithRecoveryAsync(key);
        }
        catch (Exception)
        {
        }
    }

    private async Task UnlockWithPasswordAsync()
    {
        if (Vm is null)
            return;
        // Same copy, clear and dispose order as recovery unlock, so the typed password does not
        // stay in the box.
        using var password = MasterPassword.CopyUtf8();
        MasterPassword.Clear();
        try
        {
            await Vm.UnlockWithPasswordAsync(password);
        }
        catch (Exception)
        {
        }
    }
}
