/*
 * Queues recovery jobs and runs them one at a time on a single background task. Enqueue builds
 * each job with a timestamp-plus-counter id and its own folder under the jobs root. Under one lock
 * it adds the job to the list and the queue, and starts the Pump task only if none is running.
 * Pump dequeues until the queue is empty and skips jobs cancelled while queued. Run turns each
 * work delegate's ScanResult or exception into a final status. JobContext is the narrow handle the
 * work uses to log, report progress, set status and observe pause and cancel, and each job's
 * Changed event is forwarded through JobChanged.
 */
using System.Collections.Concurrent;
using BelviDor.Core.Jobs;
using BelviDor.Core.Logging;
using BelviDor.Recovery.Scanning;
using BelviDor.Utilities;
using BelviDor.Vbk;

namespace BelviDor.Recovery.Jobs;

/// <summary>Runs recovery jobs one at a time, in order. Each job gets its own output folder and its own log.</summary>
public sealed class JobManager : IDisposable
{
	private readonly object _lock = new();
	private readonly List<RecoveryJob> _all = new();
	private readonly Queue<RecoveryJob> _queue = new();
	private readonly string _root;
	private readonly IAppLog _log;
	/// <summary>
	/// True while a Pump task is draining the queue; set and cleared only under _lock, so at most
	/// one pump runs.
	/// </summary>
	private bool _pumping;
	/// <summary>
	/// Makes ids unique when several jobs are queued within the same second.
	/// </summary>
	private int _counter;
	/// <summary>
	/// Task of the latest pump; it completes once that pump finds the queue empty.
	/// </summary>
	private Task _idle = Task.CompletedTask;

	public JobManager(string jobsRoot, IAppLog log)
	{
		_root = jobsRoot;
		_log = log;
	}

	public event Action<RecoveryJob>? JobChanged;

	public IReadOnlyList<RecoveryJob> Jobs
	{
		get
		{
			lock (_lock)
				return _all.ToList();
		}
	}

	public RecoveryJob? Current
	{
		get
		{
			lock (_lock)
				return _all.FirstOrDefault(j => j.Status is JobStatus.Running or JobStatus.Waiting);
		}
	}

	public RecoveryJob EnqueueScan(string source, ScanKind kind, int threads, int readSize = SequentialBlockReader.DefaultRun) =>
		Enqueue(source, ScanKindInfo.Title(kind), ctx =>
		{
			// The job counts as Waiting until the first progress report whose Stage differs from
			// UtilitiesModule.Hex(0x51), and after that as Running.
			ctx.SetStatus(JobStatus.Waiting);
			ctx.Log(ScanKindInfo.Title(kind) + Localization.Txt(0xE1B6) + source + Localization.Txt(0xE1B7) + threads + Localization.Txt(0xE1B8));
			return VbkScanner.Run(source,
				new ScanOptions(kind, threads, ctx.OutputFolder, readSize),
				new SyncProgress<ScanProgress>(p =>
				{
					if (p.Stage != UtilitiesModule.Hex(0x51) && ctx.Job.Status == JobStatus.Waiting) ctx.SetStatus(JobStatus.Running);
					ctx.Report(p);
				}), ctx.Pause, ctx.Log, ctx.Token);
		});

	/// <summary>Queue a recovery job. The work receives a context it can log through, report progress with, and that honours pause and cancel.</summary>
	public RecoveryJob Enqueue(string source, string operation, Func<JobContext, ScanResult> work)
	{
		RecoveryJob job;
		lock (_lock)
		{
			// For example, the third job gets the suffix -03; the format pads to two digits, so
			// the hundredth gets -100.
			var id = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{DateTime.Now:yyyyMMdd-HHmmss}-{++_counter:00}");
			job = new RecoveryJob(id, source, operation, Path.Combine(_root, id), work, _log);
			job.Changed += j => JobChanged?.Invoke(j);
			_all.Add(job);
			_queue.Enqueue(job);
			// Pump clears _pumping under the same lock, so a job queued just as the pump exits
			// still gets a fresh pump.
			if (!_pumping)
			{
				_pumping = true;
				_idle = Task.Run(Pump);
			}
		}
		// Logging and the event run outside the lock, so handlers never execute while _lock is
		// held.
		job.AppendLog(Localization.Txt(0xE188) + operation + Localization.Txt(0xE252) + source);
		JobChanged?.Invoke(job);
		return job;
	}

	public void Pause(RecoveryJob job) => job.Pause();

	public void Resume(RecoveryJob job) => job.Resume();

	/// <summary>
	/// Resuming the gate lets a paused job wake and see the cancelled token. A running job becomes
	/// Cancelled only if its work throws OperationCanceledException.
	/// </summary>
	public void Cancel(RecoveryJob job)
	{
		job.AppendLog(Localization.Txt(0xE1FB));
		job.Cancellation.Cancel();
		job.Gate.Resume();

		lock (_lock)
		{
			// A still-queued job is marked Cancelled directly so that Pump skips it.
			if (job.Status == JobStatus.Queued) job.SetStatus(JobStatus.Cancelled);
		}
	}

	/// <summary>
	/// Returns only the current pump task; a job enqueued after it finishes starts a new task that
	/// an earlier returned one does not cover.
	/// </summary>
	public Task WhenIdle()
	{
		lock (_lock)
			return _idle;
	}

	// --- worker ---------------------------------------------------------

	private void Pump()
	{
		while (true)
		{
			RecoveryJob job;
			lock (_lock)
			{
				// An empty queue ends the pump, and the flag is cleared inside the lock so Enqueue
				// sees a consistent state.
				if (!_queue.TryDequeue(out job!))
				{
					_pumping = false;
					break;
				}
			}

			if (job.Status == JobStatus.Cancelled) continue;
			Run(job);
		}
	}

	/// <summary>
	/// The work runs synchronously on the pump thread. Any disk with Failed &gt; 0 or a TableError
	/// counts like a warning: zero warnings plus one disk with Failed = 3 still yields
	/// CompletedWithWarnings.
	/// </summary>
	private static void Run(RecoveryJob job)
	{
		var context = new JobContext(job, job.Cancellation.Token);
		try
		{
			Directory.CreateDirectory(job.OutputFolder);
			var result = job.Work(context);
			job.Result = result;
			foreach (var warning in result.Result.Warnings) job.AddWarning(warning);
			foreach (var error in result.Result.Errors) job.AddError(error);

			var readFailures = result.Disks.Any(d => d.Failed > 0 || d.TableError is not null);
			job.AppendLog(Localization.Txt(0xE17E) + ByteSize.Format(result.GoodBytes) + Localization.Txt(0xE20A) + (result.Verified ? Localization.Txt(0xE153) : Localization.Txt(0xE18B)) + Localization.Txt(0xE1AD) + ByteSize.Format(result.FailedBytes) + Localization.Txt(0xE1D2));
			job.SetStatus(job.Warnings.Count > 0 || readFailures ? JobStatus.CompletedWithWarnings : JobStatus.Completed);
		}
		catch (OperationCanceledException)
		{
			job.SetStatus(JobStatus.Cancelled);
		}
		catch (Exception ex)
		{
			// The short message goes into the error list, while the full exception text goes only
			// into the job log.
			job.AddError(Localization.Txt(0xE16A) + ex.Message);
			job.AppendLog(ex.ToString());
			job.SetStatus(JobStatus.Failed);
		}
	}

	/// <summary>
	/// Cancels every job's token; it neither waits for the pump nor changes any job's status.
	/// </summary>
	public void Dispose()
	{
		lock (_lock)
		{
			foreach (var j in _all) j.Cancellation.Cancel();
		}
	}

	private sealed class SyncProgress<T> : IProgress<T>
	{
		private readonly Action<T> _handler;

		public SyncProgress(Action<T> handler) => _handler = handler;

		public void Report(T value) => _handler(value);
	}
}


/// <summary>What a running recovery job is allowed to do: log, report progress, and notice pause and cancel.</summary>
public sealed class JobContext
{
	/// <summary>
	/// Token is the job's own cancellation token; every other member delegates to the job.
	/// </summary>
	internal JobContext(RecoveryJob job, CancellationToken token)
	{
		Job = job;
		Token = token;
	}

	public RecoveryJob Job { get; }

	public CancellationToken Token { get; }

	public PauseGate Pause => Job.Gate;

	public string OutputFolder => Job.OutputFolder;

	public void Log(string message) => Job.AppendLog(message);

	public void SetStatus(JobStatus status) => Job.SetStatus(status);

	public void Report(ScanProgress p) => Job.SetProgress(p);
}
