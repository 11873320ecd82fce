using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Markdly.ViewModels;

/// <summary>
/// Observable base for UI-facing ViewModels. Tiny by design — no MVVM framework dependency.
///
/// Threading contract: PropertyChanged is raised on the calling thread, so set bound
/// properties on the UI thread.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values return false with no event, which lets callers chain side effects only on
        // real change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // CallerMemberName makes the event carry the calling property's name.
        OnPropertyChanged(propertyName);
        return true;
    }
}
