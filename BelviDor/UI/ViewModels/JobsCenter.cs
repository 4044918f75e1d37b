using System.Collections.ObjectModel;
using BelviDor.Recovery.Jobs;
using BelviDor.Recovery.Scanning;
using BelviDor.Reports;

namespace BelviDor.UI.ViewModels;

/// <summary>
/// The UI side of the job queue: owns the <see cref="JobManager"/> (job folders under the
/// workspace, job log lines mirrored to the app log), keeps one row per job, and keeps the
/// session's current job, recent jobs and backup totals in step with the jobs. Job changes
/// arrive on worker threads and are handled through <see cref="AppServices.Dispatch"/>.
/// </summary>
public sealed class JobsCenter
{
    /// <summary>How many jobs the dashboard lists, newest first.</summary>
    private const int RecentCount = 10;

    private readonly AppServices _app;

    public JobsCenter(AppServices app)
    {
        _app = app;
        Manager = new JobManager(Path.Combine(app.Settings.Recovery.WorkspaceDirectory, "jobs"), app.Log);
        Manager.JobChanged += job => _app.Dispatch(() => OnJobChanged(job));
    }

    public JobManager Manager { get; }

    public ObservableCollection<JobRowViewModel> Rows { get; } = new();

    /// <summary>The rows as they are now, safe to enumerate while jobs change.</summary>
    public IEnumerable<JobRowViewModel> Snapshot() => Rows.ToList();

    /// <summary>The row of <paramref name="job"/>, added to <see cref="Rows"/> on first use.</summary>
    public JobRowViewModel Row(RecoveryJob job)
    {
        // A job can report its first change on a worker thread while the page that queued it is
        // still adding its row, so finding and adding the row are one step.
        lock (Rows)
        {
            JobRowViewModel? row = Rows.FirstOrDefault(r => r.Job == job);
            if (row is null)
            {
                row = new JobRowViewModel(job);
                Rows.Add(row);
            }
            return row;
        }
    }

    /// <summary>Queues a scan of <paramref name="path"/> with the performance settings.</summary>
    public JobRowViewModel StartScan(string path, ScanKind kind)
    {
        var performance = _app.Settings.Performance;
        return Row(Manager.EnqueueScan(path, kind, performance.MaxWorkerThreads, performance.IoBufferKiB * 1024));
    }

    /// <summary>Writes the scan report of a finished job into its folder; returns the files written.</summary>
    public IReadOnlyCollection<string> WriteReports(RecoveryJob job) =>
        ScanReportWriter.WriteAll(job.Result!, job.OutputFolder, _app.Session.Case.ToInfo(), job.Id);

    private void OnJobChanged(RecoveryJob job)
    {
        Row(job).Refresh();

        SessionState session = _app.Session;
        JobSummary summary = Summary(job);
        // The running job stays the current one while others change; with none running, the job
        // that changed last is shown.
        session.CurrentJob = Manager.Current is { } running && running != job ? Summary(running) : summary;

        int at = session.RecentJobs.ToList().FindIndex(j => j.JobId == job.Id);
        if (at >= 0)
            session.RecentJobs[at] = summary;
        else
        {
            session.RecentJobs.Insert(0, summary);
            while (session.RecentJobs.Count > RecentCount)
                session.RecentJobs.RemoveAt(session.RecentJobs.Count - 1);
        }

        // A finished scan of the session's backup gives its recoverable and damaged totals.
        if (job.Result is { Kind: ScanKind.Quick or ScanKind.Deep or ScanKind.Advanced } result
            && session.Backup is { } backup && SamePath(backup.Path, result.SourcePath))
            session.Backup = backup with { RecoverableBytes = result.GoodBytes, CorruptedBytes = result.FailedBytes };
    }

    private static JobSummary Summary(RecoveryJob job) =>
        new(job.Id, job.Source, job.Operation, job.Started ?? job.Queued, job.Status, job.Fraction);

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
