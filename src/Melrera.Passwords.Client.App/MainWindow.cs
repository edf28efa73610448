using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Melrera.Passwords.Client.App.ViewModels;
using Melrera.Passwords.Client.App.Views;
using Melrera.Passwords.Shared;

namespace Melrera.Passwords.Client.App;

/// <summary>
/// The one client window. The shell decides what it shows; each Show method puts one view over its
/// view model. Closing it while the app runs from the tray only hides it.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// The vault surface is built once: its list view answers its view model's dialog requests, so
    /// a second copy would open every dialog twice.
    /// </summary>
    private DockPanel? _items;

    public MainWindow()
    {
        Title = ProductInfo.Name;
        Width = 1000;
        Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Ctrl+Alt+L locks the vault from any screen, as the help says.
        InputBindings.Add(new KeyBinding(
            new DelegateCommand(() => LockRequested?.Invoke(this, EventArgs.Empty)), Key.L, ModifierKeys.Control | ModifierKeys.Alt));
    }

    public event EventHandler? LockRequested;

    public bool IsShowingHelp => Content is HelpView;

    public bool IsShowingSettings => Content is SettingsView;

    public bool IsShowingItems => _items is not null && ReferenceEquals(Content, _items);

    public void ShowFirstRun(FirstRunViewModel vm) => Present(new FirstRunView(), vm);

    public void ShowUnlock(UnlockViewModel vm) => Present(new UnlockView(), vm);

    public void ShowItems(ItemListViewModel vm)
    {
        if (_items is null)
        {
            _items = new DockPanel();
            var toolbar = new VaultToolbar();
            DockPanel.SetDock(toolbar, Dock.Top);
            _items.Children.Add(toolbar);
            _items.Children.Add(new ItemListView());
        }
        Present(_items, vm);
    }

    public void ShowSettings(SettingsViewModel vm) => Present(new SettingsView(), vm);

    public void ShowHelp(HelpViewModel vm) => Present(new HelpView(), vm);

    public void ShowHistory(HistoryViewModel vm) => Present(new HistoryView(), vm);

    public void ShowTeamMembers(TeamMembersViewModel vm) => Present(new TeamMembersView(), vm);

    /// <summary>Shows the window again from the tray or from a second launch.</summary>
    public void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Only the tray's Exit ends an app that runs from the tray.
        if (Application.Current?.ShutdownMode == ShutdownMode.OnExplicitShutdown)
        {
            e.Cancel = true;
            Hide();
        }
    }

    private void Present(FrameworkElement view, object vm)
    {
        view.DataContext = vm;
        Content = view;
    }
}
