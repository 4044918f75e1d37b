using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BelviDor.UI.ViewModels;

/// <summary>
/// Base of every view model: raises <see cref="PropertyChanged"/> for the properties it sets.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores <paramref name="value"/> and raises the change for <paramref name="name"/>; returns
    /// false, raising nothing, when the field already holds an equal value.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name!);
        return true;
    }

    protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
