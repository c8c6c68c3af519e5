using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PellaDex.Forms;

/// <summary>A base for data contexts: raises PropertyChanged when a property
/// set through Set actually changes.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? property = null)
    {
        // Setting a value equal to the current one raises nothing and returns false, so bindings
        // are not refreshed for a no-op.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(property);
        return true;
    }

    protected void Changed([CallerMemberName] string? property = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
