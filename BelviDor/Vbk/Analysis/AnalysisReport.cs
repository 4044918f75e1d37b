using App.Localization;
using BelviDor.Core.Results;

namespace BelviDor.Vbk.Analysis;

/// <summary>
/// The shared, format-anchored description of what a&#160;VBK contains. It deliberately
/// knows nothing about output formats: the text, JSON and CSV renderers all consume this
/// same model, so the three cannot drift apart.
/// </summary>
public sealed class AnalysisReport
{
    // ---------- file ----------

    /// <summary>Full path the analysis ran against.</summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>File name only, for compact display.</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>
    /// Size as seen on disk. RecordedFileSize holds the header's own figure, and a mismatch between
    /// the two is the cross-check for truncation or padding.
    /// </summary>
    public long FileSize { get; init; }
    /// <summary>
    /// Both timestamps are nullable because the file system may not supply them. Neither stands in
    /// for BackupDate: the last-write time reflects when the file was copied, not when the backup
    /// was taken.
    /// </summary>
    public DateTime? Created { get; init; }
    public DateTime? Modified { get; init; }

    // ---------- run ----------

    public DateTime AnalyzedAt { get; init; }

    /// <summary>Engine version that produced this report (provenance).</summary>
    public string EngineVersion { get; init; } = string.Empty;

    /// <summary>Machine-stable analysis mode: <c>header</c> or <c>deep</c>.</summary>
    public string Mode { get; init; } = StringTable.Text163();

    /// <summary>
    /// Starts as Readable and stays settable after construction, so a stage that hits trouble later
    /// can downgrade the outcome; OutcomeText should change with it so the two never disagree.
    /// </summary>
    public AnalysisOutcome Outcome { get; set; } = AnalysisOutcome.Readable;

    /// <summary>What happened, in plain English. Empty for a clean run.</summary>
    public string OutcomeText { get; set; } = string.Empty;

    // ---------- backup ----------

    /// <summary>
    /// Machine-stable classification of the backup type, e.g. <c>full</c>,
    /// <c>incremental</c>, <c>reverse-incremental</c>, <c>unknown</c>.
    /// </summary>
    public string BackupType { get; set; } = StringTable.Text164();
    /// <summary>
    /// Null means the value was not identified. Zero would read as a real version, so keep these
    /// nullable rather than defaulting them.
    /// </summary>
    public uint? FormatVersion { get; set; }
    /// <summary>
    /// A null block size must stay null, not be replaced by a guessed default, since HeaderAssumed
    /// already marks which of these values are inferred.
    /// </summary>
    public uint? BlockSize { get; set; }

    /// <summary>Raw digest name used for per-block integrity, when identified.</summary>
    public string DigestType { get; set; }

    /// <summary>
    /// True when the fields above were inferred rather than proven. A repair
    /// writes these and clears the flag, so the report always says which mode
    /// produced a given number.
    /// </summary>
    public bool HeaderAssumed { get; set; }

    /// <summary>The backup-file chains, in index order.</summary>
    public List<SlotInfo> Slots { get; } = [];

    // ---------- contents ----------

    public int MetadataBanks { get; set; }

    /// <summary>
    /// In deep mode: the number of data blocks actually decoded across all
    /// valid banks. In header mode: only the storage-pointer count, which is a
    /// fact about the table but says nothing about how much data is recoverable.
    /// </summary>
    public long StoredBlocks { get; set; }

    /// <summary>Raw file-size record from the header, as a cross-check.</summary>
    public long? RecordedFileSize { get; set; }

    /// <summary>
    /// The name of the backup job that recorded this file, recovered from the
    /// duplicate header footer or from the job's configuration block.
    /// </summary>
    /// <remarks>
    /// Veeam writes the same job record twice: once inside the first metadata
    /// bank, where it opens with a length-prefixed ASCII name, and again as the
    /// file's forensic footer. The first copy is read in place of BkInfo's
    /// UTF-16 job record, which this backup does not carry. Deriving the name
    /// from the file path instead would name the folder.
    /// </remarks>
    public string JobName { get; set; }

    /// <summary>
    /// The name of the virtual machine whose file this is, recovered from the
    /// same duplicate job record. The job name records only the first machine
    /// of a multi-machine job, so this is what distinguishes the workloads of
    /// one backup from one another.
    /// </summary>
    public string VmName { get; set; }

    /// <summary>
    /// When the backup was taken, recovered from the job record. Kept distinct
    /// from the file's last-write time, which merely reflects when the file was
    /// copied off its storage device.
    /// </summary>
    public DateTime? BackupDate { get; set; }

    /// <summary>
    /// Whether the recording job ended in failure, recovered from the job
    /// record. Veeam records the outcome in that job record (flag bit 2), not
    /// in the backup file's header, so an explicit Success flag on the file
    /// would be false assurance for a backup that did not complete.
    /// </summary>
    public bool? JobRecordedAsFailed { get; set; }

    /// <summary>
    /// Whether the backup itself is encrypted, as opposed to the presence of
    /// encryption-method strings somewhere in the job's configuration. Taken
    /// from the <c>encryptionMethod</c> value that immediately follows the
    /// credentials block, which is where the engine reads the question back.
    /// </summary>
    public bool? BackupEncrypted { get; set; }

    /// <summary>
    /// The discovered containment hierarchy, in the fixed display order
    /// <c>backup job -&gt; VM -&gt; backup data file</c>, with every chain's files
    /// (data, metadata and incremental) nested under the file they provide.
    /// </summary>
    public List<VmInfo> Vms { get; } = [];

    /// <summary>The number of virtual machines discovered.</summary>
    public int VmCount => Vms.Count;

    /// <summary>
    /// The count of whole virtual disks reconstructed, i.e. the data members rather
    /// than the metadata members. On a Veeam Agent backup this is the number that
    /// says how many of the job's machines were reconstructed.
    /// </summary>
    public int VirtualDiskCount => Vms.Sum(vm => vm.Files.Count(f => f.Role == StringTable.Text197()));

    /// <summary>
    /// Kept separate from Notes: indicators are findings about the file's content, while notes are
    /// caveats about the analysis itself.
    /// </summary>
    public List<Indicator> Indicators { get; } = [];

    /// <summary>
    /// What the backup contains, in the shape the product itself presents it: a
    /// backup, the repositories it has been registered in and the restore points
    /// it holds, each confirmed individually. Empty when the set has no header
    /// pages, which makes its references unresolvable.
    /// </summary>
    public List<RecoveredObject> Objects { get; } = [];

    // ---------- repair ----------

    public List<string> Repairs { get; } = [];

    // ---------- assessment ----------

    /// <summary>
    /// How recoverable the file actually is, judged from the content just read.
    /// A completeness guess made from a header assertion can both miss a born-
    /// truncated backup and condemn a complete one, so it is left empty there.
    /// </summary>
    public string Recoverability { get; set; } = string.Empty;

    /// <summary>Honest caveats about what this analysis could not do or prove.</summary>
    public List<string> Notes { get; } = [];
}
