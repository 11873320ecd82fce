using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorlaTo.ViewModels;

/// <summary>
/// Minimal INotifyPropertyChanged base for view models.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns true only when the value changed, so callers can run follow-up work just on real
    /// changes; equal values raise no event.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the default comparer for T, so reference types compare by their Equals override,
        // not always by reference.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
