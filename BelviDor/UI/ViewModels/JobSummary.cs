/*
 * Immutable display record for one job, whose StatusText comes from Status through the Display
 * extension.
 */
using BelviDor.Core.Jobs;

namespace BelviDor.UI.ViewModels;

public sealed record JobSummary(
    string JobId,
    string Source,
    string Operation,
    DateTime Started,
    JobStatus Status,
    double Progress)
{
    public string StatusText => Status.Display();
}
