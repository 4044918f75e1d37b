/*
 * Drives the job queue screen. The rows are the job service's own collection, and the selected row
 * decides which job every command acts on and which log is shown. Pause, resume and cancel go
 * through Act, which applies the action and then refreshes that row and all six commands' enabled
 * state, because those predicates depend on the job's state. Changing the selection reloads the
 * log text and re-evaluates the commands.
 */
using System.Collections.ObjectModel;
using BelviDor.Core;

namespace BelviDor.UI.ViewModels;

/// <summary>
/// Job queue and the selected job's report/log.
/// </summary>
public sealed class JobsViewModel : ObservableObject
{
    private readonly AppServices app;
    private JobRowViewModel? selected;
    private string logText = string.Empty;

    public JobsViewModel(AppServices app)
    {
        this.app = app;
        // Pause is enabled only for a running, unpaused job and Resume only for a running, paused
        // one, so at most one of the two is enabled at a time.
        PauseCommand = new RelayCommand(_ => Act(j => app.Jobs.Manager.Pause(j.Job)),
            _ => Selected is { IsRunning: true, Job.IsPaused: false });
        ResumeCommand = new RelayCommand(_ => Act(j => app.Jobs.Manager.Resume(j.Job)),
            _ => Selected is { IsRunning: true, Job.IsPaused: true });
        CancelCommand = new RelayCommand(_ =>
        {
            // Cancelling needs a selection and the user's confirmation; declining leaves the job
            // untouched.
            if (Selected is not null && app.Ui.Confirm("Cancel the job", $"Cancel job '{Selected.Id}'?"))
            {
                Act(j => app.Jobs.Manager.Cancel(j.Job));
            }
        },
            _ => Selected is { IsFinished: false });
        OpenOutputCommand = new RelayCommand(_ =>
        {
            if (Selected is not null)
            {
                app.Ui.OpenFolder(Selected.Job.OutputFolder);
            }
        }, _ => Selected is not null);
        ViewLogCommand = new RelayCommand(_ => LogText = Selected?.Job.ReadLog() ?? string.Empty,
            _ => Selected is not null);
        // Writes the selected job's reports and opens its output folder only if at least one
        // report was written; the command stays disabled until the job has a Result.
        ReportCommand = new RelayCommand(_ =>
        {
            if (Selected is not null && app.Jobs.WriteReports(Selected.Job).Count > 0)
            {
                app.Ui.OpenFolder(Selected.Job.OutputFolder);
            }
        }, _ => Selected?.Job.Result is not null);
    }

    public string Title => Branding.NavJobs;
    public ObservableCollection<JobRowViewModel> Rows => app.Jobs.Rows;

    public JobRowViewModel? Selected
    {
        get => selected;
        set
        {
            // Set returns true only when the value changes, so reselecting the same row neither
            // reloads the log nor refreshes commands.
            if (Set(ref selected, value))
            {
                LogText = value?.Job.ReadLog() ?? string.Empty;
                RefreshCommands();
            }
        }
    }

    public string LogText
    {
        get => logText;
        private set => Set(ref logText, value);
    }

    public RelayCommand PauseCommand { get; }
    public RelayCommand ResumeCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand OpenOutputCommand { get; }
    public RelayCommand ViewLogCommand { get; }
    public RelayCommand ReportCommand { get; }

    /// <summary>
    /// Does nothing when no row is selected.
    /// </summary>
    private void Act(Action<JobRowViewModel> action)
    {
        if (Selected is not null)
        {
            action(Selected);
            Selected.Refresh();
            RefreshCommands();
        }
    }

    public void RefreshCommands()
    {
        PauseCommand.Refresh();
        ResumeCommand.Refresh();
        CancelCommand.Refresh();
        OpenOutputCommand.Refresh();
        ViewLogCommand.Refresh();
        ReportCommand.Refresh();
    }
}
