namespace BelviDor.Core.Jobs;

/// <summary>
/// Queued is member zero: a job that has not been started yet reads as Queued.
/// </summary>
public enum JobStatus { Queued, Waiting, Running, Completed, CompletedWithWarnings, Cancelled, Failed }

public static class JobStatusExtensions
{
    /// <summary>True once the job has ended, successfully or not.</summary>
    public static bool IsFinished(this JobStatus status) =>
        status is JobStatus.Completed or JobStatus.CompletedWithWarnings or JobStatus.Cancelled or JobStatus.Failed;

    /// <summary>The status as shown to the user.</summary>
    public static string Display(this JobStatus status) => status switch
    {
        JobStatus.Queued => "Queued",
        JobStatus.Waiting => "Waiting",
        JobStatus.Running => "Running",
        JobStatus.Completed => "Completed",
        JobStatus.CompletedWithWarnings => "Completed with warnings",
        JobStatus.Cancelled => "Cancelled",
        _ => "Failed",
    };
}
