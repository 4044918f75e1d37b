using System.Windows.Input;

namespace BelviDor.UI.ViewModels;

/// <summary>
/// Synchronous <see cref="ICommand"/> with an optional can-execute predicate.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> execute;
    private readonly Func<object?, bool>? canExecute;

    /// <summary>
    /// Neither delegate is checked for null, so a null run only fails when Execute is called.
    /// </summary>
    public RelayCommand(Action<object?> run, Func<object?, bool>? can = null)
    {
        execute = run;
        canExecute = can;
    }

    /// <summary>
    /// The parameterless form: the command parameter is ignored.
    /// </summary>
    public RelayCommand(Action run, Func<bool>? can = null)
        : this(_ => run(), can is null ? null : _ => can())
    {
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// A missing predicate means the command is always enabled; the parameter is passed through
    /// unchanged.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => execute(parameter);

    /// <summary>
    /// Re-evaluates <see cref="CanExecute"/> in attached controls.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
