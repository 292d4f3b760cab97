/*
 * Provides ICommand adapters that let view models bind synchronous and asynchronous delegates to
 * WPF controls. Each class keeps a predicate for CanExecute and exposes refresh(), which the owner
 * must call whenever that predicate's inputs change, because nothing here raises CanExecuteChanged
 * on its own. The async variants set a running flag before awaiting the delegate and clear it in a
 * finally block, so a bound control stays disabled for the whole operation and is enabled again
 * even when the task faults.
 */
using System.Windows.Input;
using System.Threading.Tasks;

namespace FendeDor.ViewModels;

// Minimal ICommand implementation for MVVM command bindings
public sealed class RelayCommand : ICommand
{
    private readonly Action action;
    private readonly Func<bool>? canExecute;

    public RelayCommand(Action action, Func<bool>? canExecute = null) { this.action = action; this.canExecute = canExecute; }
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) { if (CanExecute(parameter)) action(); }
    public void refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

// ICommand wrapper for asynchronous work that disables the command until it completes
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> action;
    private readonly Func<bool>? canExecute;
    private bool running;

    public AsyncCommand(Func<Task> action, Func<bool>? canExecute = null) { this.action = action; this.canExecute = canExecute; }
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !running && (canExecute?.Invoke() ?? true);
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        running = true; refresh();
        try { await action(); } finally { running = false; refresh(); }
    }
    public void refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// Unlike AsyncCommand, the predicate is required and receives the command parameter, so enablement
/// can depend on what the view passes, such as a grid's selected items.
/// </summary>
public sealed class AsyncParameterCommand : ICommand
{
    private readonly Func<object?, Task> action;
    private readonly Func<object?, bool> canExecute;
    private bool running;

    public AsyncParameterCommand(Func<object?, Task> action, Func<object?, bool> canExecute) { this.action = action; this.canExecute = canExecute; }
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !running && canExecute(parameter);
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        running = true; refresh();
        try { await action(parameter); } finally { running = false; refresh(); }
    }
    public void refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
