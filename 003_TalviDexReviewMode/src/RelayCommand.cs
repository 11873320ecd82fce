/*
 * Adapts delegates into ICommand objects for UI binding. RelayCommand runs its action
 * synchronously, and its Task-returning constructor starts the work as an async lambda whose
 * failures are written to standard error. AsyncRelayCommand instead keeps a running flag that
 * makes CanExecute false while its task is in flight, and raises CanExecuteChanged when the run
 * starts and ends. Neither class watches the inputs of its predicate, so owners call
 * RaiseCanExecuteChanged when those inputs change.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;

namespace TalviDex;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Adapts parameterless delegates by ignoring the command parameter; a null predicate stays
    /// null, so CanExecute falls back to true.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    public RelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(async _ =>
        {
            // Reported, not rethrown: a throw out of this async void run would end the process.
            try { await execute(); }
            catch (Exception ex) { Console.Error.WriteLine($"Command failed: {ex}"); }
        }, canExecute is null ? null : _ => canExecute()) { }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    /// <summary>
    /// Blocks overlapping runs; it is set before the task starts and cleared in finally, whether
    /// the task completes or throws.
    /// </summary>
    private bool _running;

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute()) { }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke(parameter) ?? true);

    public async void Execute(object? parameter)
    {
        // Guards callers that invoke Execute without checking CanExecute: a second call during an
        // awaited run returns at once.
        if (_running)
            return;
        _running = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute(parameter).ConfigureAwait(true);
        }
        catch (Exception)
        {
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
