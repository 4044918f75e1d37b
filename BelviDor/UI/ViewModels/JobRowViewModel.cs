using BelviDor.Core.Jobs;
using BelviDor.Recovery.Jobs;
using BelviDor.Utilities;

namespace BelviDor.UI.ViewModels;

/// <summary>One row of the job list: a queued, running or finished <see cref="RecoveryJob"/>.</summary>
public sealed class JobRowViewModel : ObservableObject
{
    public JobRowViewModel(RecoveryJob job) => Job = job;

    public RecoveryJob Job { get; }
    public string Id => Job.Id;
    public string Operation => Job.Operation;
    /// <summary>The full path of the job's source.</summary>
    public string Source => Job.Source;
    public string SourceName => Path.GetFileName(Job.Source);
    public string Status => Job.Status.Display();
    public string Recovered => ByteSize.Format(Job.RecoveredBytes);
    /// <summary>True while the job has started and not ended (waiting or running), the states a pause applies to.</summary>
    public bool IsRunning => Job.Status is JobStatus.Running or JobStatus.Waiting;
    public bool IsFinished => Job.Status.IsFinished();

    /// <summary>Re-reads the job: raises every value that follows its state.</summary>
    public void Refresh()
    {
        foreach (string name in new[] { nameof(Status), nameof(Recovered), nameof(IsRunning), nameof(IsFinished) })
            OnPropertyChanged(name);
    }
}
