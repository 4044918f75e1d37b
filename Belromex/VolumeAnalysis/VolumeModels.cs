namespace Belromex.VolumeAnalysis;

/// <summary>One observation from analysing a volume.</summary>
/// <param name="Severity">How serious the observation is.</param>
/// <param name="Code">Machine-readable code.</param>
/// <param name="Message">Human-readable detail.</param>
public sealed record VolumeFinding(FindingSeverity Severity, string Code, string Message);

/// <summary>
/// Validity report for a single volume.
/// </summary>
public sealed class VolumeReport
{
	/// <summary>Filesystem identified on the volume.</summary>
	public required VolumeFs Filesystem { get; init; }

	/// <summary>Overall classified state.</summary>
	public required VolumeState State { get; init; }

	/// <summary>Short human-readable verdict for a report header.</summary>
	public string Summary { get; init; } = "";

	/// <summary>First LBA of the volume on the backing device.</summary>
	public long StartLba { get; init; }

	/// <summary>Volume span in sectors.</summary>
	public long SectorCount { get; init; }

	/// <summary>Logical sector size from the boot sector.</summary>
	public int? BytesPerSector { get; init; }

	/// <summary>Sectors per cluster from the boot sector.</summary>
	public int? SectorsPerCluster { get; init; }

	/// <summary>Total sectors recorded in the boot sector.</summary>
	public long? VolumeSectors { get; init; }

	/// <summary>Primary boot sector parsed and internally consistent.</summary>
	public bool? PrimaryBootValid { get; init; }

	/// <summary>Location of the backup boot sector.</summary>
	public long? BackupBootLba { get; init; }

	/// <summary>Backup boot sector found and parsed.</summary>
	public bool? BackupBootValid { get; init; }

	/// <summary>Backup boot sector agrees with the primary one.</summary>
	public bool? BackupMatchesPrimary { get; init; }

	/// <summary>Primary MFT location.</summary>
	public long? MftLba { get; init; }

	/// <summary>MFT mirror location.</summary>
	public long? MftMirrorLba { get; init; }

	/// <summary>Record 0 (<c>$MFT</c>) is valid.</summary>
	public bool? MftRecordZeroValid { get; init; }

	/// <summary>The two MFT copies agree.</summary>
	public bool? MirrorMatches { get; init; }

	/// <summary>
	/// The boot sector can be restored from its backup.
	/// </summary>
	public bool BootSectorRestorableFromBackup { get; init; }

	/// <summary>All individual observations.</summary>
	public IReadOnlyList<VolumeFinding> Findings { get; init; } = Array.Empty<VolumeFinding>();

	/// <summary>Parsed header fields for reports.</summary>
	public IReadOnlyDictionary<string, string> Details { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// A candidate volume found by scanning a device.
/// </summary>
/// <param name="StartLba">First LBA of the candidate volume.</param>
/// <param name="Filesystem">Detected filesystem.</param>
/// <param name="VolumeSectors">Volume span in sectors.</param>
/// <param name="Confidence">Confidence tier.</param>
/// <param name="Evidence">What was matched.</param>
public sealed record LostVolumeCandidate(
	long StartLba,
	VolumeFs Filesystem,
	long VolumeSectors,
	CandidateConfidence Confidence,
	string Evidence)
{
	/// <summary>Last LBA of the volume (inclusive).</summary>
	public long EndLba => StartLba + VolumeSectors - 1;
}
