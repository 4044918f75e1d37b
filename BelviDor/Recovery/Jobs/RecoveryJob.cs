/*
 * Holds one job's state: id, source, output folder, timestamps, status, latest progress, result,
 * warnings and errors, plus its pause gate and cancellation source. Status changes, warnings,
 * errors and pause or resume each append a timestamped line to a log file in the job's folder. The
 * same message is also forwarded to the shared application log. Mutation goes through internal
 * methods called by JobManager and JobContext; status, progress and pause changes raise Changed.
 * One lock guards the lists, the status timestamps and the log file.
 */
using System.Diagnostics;
using BelviDor.Core.Jobs;
using BelviDor.Core.Logging;
using BelviDor.Recovery.Scanning;
using BelviDor.Utilities;

namespace BelviDor.Recovery.Jobs;

/// <summary>One recovery job: its own log on disk, its own progress, warnings and errors.</summary>
public sealed class RecoveryJob
{
	private readonly IAppLog _sharedLog;
	private readonly object _lock = new();
	/// <summary>
	/// Starts at the first Waiting or Running status and stops at a finished one, so Elapsed
	/// excludes time spent queued; pausing does not stop it.
	/// </summary>
	private readonly Stopwatch _stopwatch = new();
	private readonly List<string> _warnings = new();
	private readonly List<string> _errors = new();
	private readonly string _id;
	private readonly string _source;
	private readonly string _operation;
	private readonly string _outputFolder;
	private readonly DateTime _queued;
	private DateTime? _started;
	private DateTime? _finished;
	private JobStatus _status;
	private ScanProgress? _progress;
	private ScanResult? _result;

	internal RecoveryJob(string id, string source, string operation, string outputFolder, Func<JobContext, ScanResult> work, IAppLog sharedLog)
	{
		_id = id;
		_source = source;
		_operation = operation;
		_outputFolder = outputFolder;
		Work = work;
		_sharedLog = sharedLog;
		_queued = DateTime.Now;
	}

	public event Action<RecoveryJob>? Changed;

	public string Id => _id;

	public string Source => _source;

	public string Operation => _operation;

	public string OutputFolder => _outputFolder;

	public string LogPath => Path.Combine(OutputFolder, Localization.Txt(0xE1E5));

	public DateTime Queued => _queued;

	public DateTime? Started
	{
		get => _started;
		private set => _started = value;
	}

	public DateTime? Finished
	{
		get => _finished;
		private set => _finished = value;
	}

	public TimeSpan Elapsed => _stopwatch.Elapsed;

	public JobStatus Status
	{
		get => _status;
		private set => _status = value;
	}

	public ScanProgress? Progress
	{
		get => _progress;
		private set => _progress = value;
	}

	public ScanResult? Result
	{
		get => _result;
		internal set => _result = value;
	}

	internal Func<JobContext, ScanResult> Work { get; }

	internal PauseGate Gate { get; } = new();

	internal CancellationTokenSource Cancellation { get; } = new();

	/// <summary>0–1.</summary>
	public double Fraction => Status.IsFinished() && Status is JobStatus.Completed or JobStatus.CompletedWithWarnings ? 1.0 : Progress?.Fraction ?? 0.0;

	/// <summary>
	/// Gives GoodBytes once the result is verified; otherwise it gives the progress's verified
	/// bytes, or 0.
	/// </summary>
	public long RecoveredBytes => Result?.Verified == true ? Result.GoodBytes : Progress?.VerifiedBytes ?? 0L;

	public IReadOnlyList<string> Warnings
	{
		get
		{
			lock (_lock)
				return _warnings.ToList();
		}
	}

	public IReadOnlyList<string> Errors
	{
		get
		{
			lock (_lock)
				return _errors.ToList();
		}
	}

	public bool IsPaused => Gate.IsPaused;

	internal void SetStatus(JobStatus status)
	{
		lock (_lock)
		{
			Status = status;
			// Started is set only once, so a later move from Waiting to Running keeps the first
			// time.
			if (status is JobStatus.Waiting or JobStatus.Running && Started is null)
			{
				Started = DateTime.Now;
				_stopwatch.Start();
			}

			if (status.IsFinished())
			{
				Finished = DateTime.Now;
				_stopwatch.Stop();
			}
		}

		// Logging and the event happen after the lock is released.
		AppendLog(Localization.Txt(0xE190) + status.Display());
		Changed?.Invoke(this);
	}

	internal void SetProgress(ScanProgress progress)
	{
		// Not locked; each call simply replaces the stored progress reference.
		Progress = progress;
		Changed?.Invoke(this);
	}

	internal void AddWarning(string message)
	{
		lock (_lock)
			_warnings.Add(message);
		AppendLog(Localization.Txt(0xE1AC) + message);
	}

	internal void AddError(string message)
	{
		lock (_lock)
			_errors.Add(message);
		AppendLog(Localization.Txt(0xE195) + message);
	}

	// --- log ------------------------------------------------------------

	public void AppendLog(string message)
	{
		// Timestamps carry hundredths of a second and use the invariant culture.
		var line = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.ff} {message}");
		lock (_lock)
		{
			try
			{
				// Creating the folder here lets the job log before Run creates it, since Enqueue
				// logs immediately. Only IOException is swallowed.
				Directory.CreateDirectory(OutputFolder);
				File.AppendAllText(LogPath, line + Environment.NewLine);
			}
			catch (IOException)
			{
			}
		}

		// A message starting with one fixed prefix is logged as Error and one starting with
		// another as Warning; anything else is Info, and the text is tagged with the job Id.
		_sharedLog.Write(LogChannel.App, message.StartsWith(Localization.Txt(0xE25F), StringComparison.Ordinal) ? LogLevel.Error : message.StartsWith(Localization.Txt(0xE164), StringComparison.Ordinal) ? LogLevel.Warning : LogLevel.Info, Localization.Txt(0xE201) + Id + Localization.Txt(0xE1EA) + message, null);
	}

	public string ReadLog()
	{
		lock (_lock)
			return File.Exists(LogPath) ? File.ReadAllText(LogPath) : Localization.Txt(0xE220);
	}

	internal void Pause()
	{
		// Queued or finished jobs cannot be paused.
		if (Status is JobStatus.Running or JobStatus.Waiting)
		{
			Gate.Pause();
			AppendLog(Localization.Txt(0xE15A));
			Changed?.Invoke(this);
		}
	}

	internal void Resume()
	{
		// Resume does nothing unless the gate is actually paused, so repeated calls add no log
		// lines.
		if (Gate.IsPaused)
		{
			Gate.Resume();
			AppendLog(Localization.Txt(0xE170));
			Changed?.Invoke(this);
		}
	}
}
