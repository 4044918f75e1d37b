using System.Windows.Input;

namespace BelviDor.UI.ViewModels;

/// <summary>
/// Command whose work is asynchronous — while it is running the command cannot be
/// started again (the action is disabled).
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> run;
    private readonly Func<bool>? canRun;
    private bool busy;

    public AsyncRelayCommand(Func<Task> run, Func<bool>? can = null)
    {
        this.run = run;
        canRun = can;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Whether the asynchronous work is currently running.
    /// </summary>
    public bool IsRunning => busy;

    /// <summary>
    /// Disabled while busy regardless of the predicate, which takes no parameter.
    /// </summary>
    public bool CanExecute(object? parameter) => !busy && (canRun?.Invoke() ?? true);

    /// <summary>
    /// Starts the command as fire-and-forget (fits on-screen buttons).
    /// </summary>
    public async void Execute(object? parameter)
    {
        await ExecuteAsync();
    }

    public async Task ExecuteAsync()
    {
        // A second call during a run returns at once instead of overlapping, even when invoked
        // directly.
        if (!CanExecute(null))
        {
            return;
        }
        busy = true;
        Refresh();
        try
        {
            await run();
        }
        finally
        {
            // Cleared in finally so a faulting task still re-enables the command; the exception
            // then propagates to the caller.
            busy = false;
            Refresh();
        }
    }

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
