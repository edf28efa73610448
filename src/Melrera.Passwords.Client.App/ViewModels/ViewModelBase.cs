using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Melrera.Passwords.Client.App.ViewModels;

/// <summary>
/// Change notification for the view models: setters go through <see cref="SetField{T}"/>, and
/// computed properties are announced with <see cref="Raise"/>.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores the value and raises the change only when it differs; returns whether it changed.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        Raise(propertyName);
        return true;
    }

    protected void Raise([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
