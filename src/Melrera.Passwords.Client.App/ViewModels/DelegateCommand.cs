/*
 * Wraps a synchronous or asynchronous delegate as a WPF ICommand and blocks re-entry while a run
 * is still in flight. The busy flag feeds CanExecute, and CanExecuteChanged is raised on entry and
 * exit so bound controls disable and re-enable around each run.
 */
using System;
using System.Threading.Tasks;

namespace Melrera.Passwords.Client.App.ViewModels;

internal sealed class DelegateCommand : System.Windows.Input.ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// True from the start of Execute until the awaited delegate finishes or throws.
    /// </summary>
    private bool _executing;
    public event EventHandler? CanExecuteChanged;

    public DelegateCommand(Action execute, Func<bool>? canExecute = null)
        : this(() =>
        {
            execute();
            return Task.CompletedTask;
        }, canExecute)
    {
        // Runs after the chained constructor, which only captures execute inside a lambda without
        // calling it, so a null delegate is still caught here.
        ArgumentNullException.ThrowIfNull(execute);
    }

    public DelegateCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        _execute = execute;
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter) => !_executing && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
            return;
        _executing = true;
        // Raised before awaiting so bound buttons grey out during the whole run.
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        finally
        {
            _executing = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
