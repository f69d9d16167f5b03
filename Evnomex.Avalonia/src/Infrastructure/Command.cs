/*
 * Adapts a synchronous or asynchronous delegate to ICommand: CanExecute asks the optional
 * predicate and defaults to true, and Refresh raises CanExecuteChanged so bound controls ask
 * again.
 */
using System.Windows.Input;

namespace Evnomex.Avalonia.Infrastructure;

public sealed class Command(Func<Task> action, Func<bool>? enabled = null) : ICommand
{
    public Command(Action action, Func<bool>? enabled = null) : this(() => { action(); return Task.CompletedTask; }, enabled) { }
    public bool CanExecute(object? parameter) => enabled?.Invoke() ?? true;
    public async void Execute(object? parameter) => await action();
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    public event EventHandler? CanExecuteChanged;
}
