using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Evnomex.Avalonia.Infrastructure;

/// <summary>
/// Base of the view models: raises PropertyChanged synchronously on the calling thread, which is the
/// UI thread for every property a view binds.
/// </summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores the value and raises the property only when it changed; true when it did.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected void Raise(params string[] names)
    {
        foreach (var name in names) Raise(name);
    }
}
