/*
 * Gathers one case's results for a report by combining an optional analysis report with a list of
 * report jobs into read-only views: disks, recoverable, unverified and corrupted objects, per-job
 * statistics, byte totals, errors, warnings and a one-line summary. Most views start from
 * EffectiveAnalysis, which falls back to a job's analysis when none is set directly. Each view is
 * rebuilt on every read from the current Jobs list, so nothing is cached except the output
 * location field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelviDor.Core;
using BelviDor.Core.Results;
using BelviDor.Recovery.Scanning;
using BelviDor.Utilities;
using BelviDor.Vbk.Analysis;
using Strings.Localization;

namespace BelviDor.Reports;

public sealed class CaseReport
{
    private string? outputLocation;

    public CaseInfo Case { get; init; } = null!;

    public DateTime Generated { get; init; } = DateTime.Now;

    public AnalysisReport? Analysis { get; init; }

    public IReadOnlyList<ReportJob> Jobs { get; init; } = [];

    public string SoftwareVersion { get; init; } = Branding.Version;

    public string LicenseEdition { get; init; } = ReportContext.LicenseEdition;

    public bool HasContent => Analysis != null || Jobs.Count > 0;

    /// <summary>
    /// Uses the directly supplied analysis first; otherwise it takes the first job, in list order,
    /// whose result carries an analysis, or null if none does.
    /// </summary>
    public AnalysisReport? EffectiveAnalysis => Analysis ?? Jobs.Select(j => j.Result.Analysis).FirstOrDefault(a => a != null);

    /// <summary>
    /// Falls back to the first job's source path when there is no effective analysis or its
    /// FilePath is null.
    /// </summary>
    public string? SourcePath => EffectiveAnalysis?.FilePath
        ?? Jobs.FirstOrDefault()?.Result.SourcePath;

    public long? SourceSize
    {
        get
        {
            var analysis = EffectiveAnalysis;
            if (analysis != null)
            {
                return analysis.FileSize;
            }
            var path = SourcePath;
            // Without an analysis, the size is read from the file system; a null path, a missing
            // file, or an IO or permission failure gives null instead of throwing.
            try
            {
                return path != null && File.Exists(path) ? new FileInfo(path).Length : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Without an analysis timestamp, this takes the earliest job finish time; Min over an empty
    /// sequence of nullable DateTime returns null, so a case with no finished jobs gives null.
    /// </summary>
    public DateTime? AnalysisDate => EffectiveAnalysis?.AnalyzedAt
        ?? Jobs.Select(j => j.Finished).Where(f => f.HasValue).Min();

    public IReadOnlyList<(string FolderName, string VmName, int Files, int ChangeSets)> Vms =>
        EffectiveAnalysis?.Vms.Select(vm =>
                (vm.FolderName, vm.VmName, vm.Files.Count, vm.Files.Count(f => f.IsChangeSet)))
            .ToList()
        ?? [];

    /// <summary>
    /// Only files whose Role equals a fixed StringTable label are listed as disks, and the VM name
    /// falls back to the folder name when it is null.
    /// </summary>
    public IReadOnlyList<ReportDisk> Disks => EffectiveAnalysis?.Vms
        .SelectMany(vm => vm.Files.Where(f => f.Role == StringTable.StringAt354()).Select(f =>
            new ReportDisk(vm.VmName ?? vm.FolderName, f.Name, f.Role, f.Size, f.FullDiskSize, f.StoredEntries,
                f.IsChangeSet, f.TableError)))
        .ToList()
        ?? [];

    /// <summary>
    /// Takes recovered objects from verified jobs only; UnverifiedObjects below covers the
    /// remaining jobs, so each such object appears in exactly one of the two lists.
    /// </summary>
    public IReadOnlyList<ReportObject> RecoverableObjects => Jobs
        .Where(j => j.Verified)
        .SelectMany(j => j.Result.Result.Objects.Where(k => k.CountsAsRecovered)
            .Select(k => new ReportObject(j.JobId, k)))
        .ToList();

    public IReadOnlyList<ReportObject> UnverifiedObjects => Jobs
        .Where(j => !j.Verified)
        .SelectMany(j => j.Result.Result.Objects.Where(k => k.CountsAsRecovered)
            .Select(k => new ReportObject(j.JobId, k)))
        .ToList();

    /// <summary>
    /// Corrupted objects from the analysis are tagged with a fixed StringTable label in place of a
    /// job ID and listed before those from each job, in job order.
    /// </summary>
    public IReadOnlyList<ReportObject> CorruptedObjects => (EffectiveAnalysis?.Objects
        .Where(IsCorrupted)
        .Select(o => new ReportObject(StringTable.StringAt55(), o))
        ?? Enumerable.Empty<ReportObject>())
        .Concat(Jobs.SelectMany(j => j.Result.Result.Objects.Where(IsCorrupted).Select(k => new ReportObject(j.JobId, k))))
        .ToList();

    public IReadOnlyList<ReportStatistic> Statistics =>
        Jobs.Select(j =>
        {
            var r = j.Result;
            // Carved results get a method text built from the salvaged block and rejected
            // candidate counts; other results get one of two labels, depending on whether they are
            // verified. The block count adds salvaged blocks to the per-disk good counts, and the
            // duration is null unless both start and finish are known.
            var method = r.Carved
                ? StringTable.StringAt357() + r.SalvagedBlocks.ToString(StringTable.StringAt51()) + StringTable.StringAt358() + r.RejectedCandidates.ToString(StringTable.StringAt51()) + StringTable.StringAt359()
                : r.Verified ? StringTable.StringAt356() : StringTable.StringAt355();
            return new ReportStatistic(j.JobId, j.Operation, j.Status, r.Verified, r.Disks.Count,
                r.GoodBytes, r.FailedBytes,
                r.Disks.Sum(i => i.Good) + r.SalvagedBlocks,
                r.Disks.Sum(i => i.Failed), j.Started.HasValue && j.Finished.HasValue ? j.Finished.Value - j.Started.Value : null,
                method);
        })
        .ToList();

    /// <summary>
    /// Only jobs whose Operation matches a scan-kind title count here; failed bytes below come from
    /// all scan jobs, verified or not.
    /// </summary>
    public long VerifiedRecoverableBytes =>
        Jobs.Where(j => j.Verified && IsScanOperation(j)).Sum(j => j.Result.GoodBytes);

    public long UnrecoverableBytes =>
        Jobs.Where(j => IsScanOperation(j)).Sum(j => j.Result.FailedBytes);

    /// <summary>
    /// Critical analysis indicators come first with a prefix, followed by job errors prefixed with
    /// their job ID; Distinct drops exact duplicates and keeps the first-seen order.
    /// </summary>
    public IReadOnlyList<string> Errors => (EffectiveAnalysis?.Indicators
            .Where(i => i.Severity == IndicatorSeverity.Critical)
            .Select(i => StringTable.StringAt360() + i.Text)
        ?? Enumerable.Empty<string>())
        .Concat(Jobs.SelectMany(j => j.Result.Result.Errors.Select(i => j.JobId + StringTable.StringAt180() + i)))
        .Distinct()
        .ToList();

    public IReadOnlyList<string> Warnings => (EffectiveAnalysis?.Indicators
            .Where(i => i.Severity == IndicatorSeverity.Warning)
            .Select(i => StringTable.StringAt360() + i.Text)
        ?? Enumerable.Empty<string>())
        .Concat(Jobs.SelectMany(j => j.Result.Result.Warnings.Select(i => j.JobId + StringTable.StringAt180() + i)))
        .Distinct()
        .ToList();

    /// <summary>
    /// The report's own location comes first, then each job's folder; blank entries are dropped,
    /// and duplicates are matched case-insensitively with the first spelling kept.
    /// </summary>
    public IReadOnlyList<string> OutputLocations => new[] { OutputLocation }.Concat(Jobs.Select(j => j.OutputFolder))
        .Where(p => !string.IsNullOrWhiteSpace(p))
        .Select(p => p!)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    public string? OutputLocation { get => outputLocation; set => outputLocation = value; }

    public string Summary
    {
        get
        {
            // Branches are checked in order: any carved verified scan job, then other verified
            // scan jobs, then jobs that are all unverified, then any other jobs, and only with no
            // jobs at all the analysis outcome. For example, one verified scan job with 0 failed
            // bytes plus an unverified scan job with 10 failed bytes gives an UnrecoverableBytes
            // of 10, so the size message is chosen.
            var carves = Jobs.Where(j => j.Verified && IsScanOperation(j)).ToList();
            if (carves.Any(j => j.Result.Carved))
            {
                return StringTable.StringAt172();
            }
            if (carves.Count > 0)
            {
                if (UnrecoverableBytes == 0)
                {
                    return StringTable.StringAt176();
                }
                return StringTable.StringAt173() + ByteSize.Format(VerifiedRecoverableBytes) + StringTable.StringAt174() + ByteSize.Format(UnrecoverableBytes) + StringTable.StringAt175();
            }
            if (Jobs.Count > 0)
            {
                if (Jobs.All(j => !j.Verified))
                {
                    return StringTable.StringAt177();
                }
            }
            if (Jobs.Count > 0)
            {
                return StringTable.StringAt178();
            }
            var analysis = EffectiveAnalysis;
            return analysis == null
                ? StringTable.StringAt179()
                : AnalysisReportWriter.Label(analysis.Outcome) + StringTable.StringAt180() + analysis.OutcomeText;
        }
    }

    /// <summary>
    /// A job counts as a scan only if its Operation string exactly equals the title of some
    /// ScanKind.
    /// </summary>
    private static bool IsScanOperation(ReportJob job) =>
        Enum.GetValues<ScanKind>().Any(k => ScanKindInfo.Title(k) == job.Operation);

    /// <summary>
    /// Both corrupted statuses count, including the one for objects that are also not accessible.
    /// </summary>
    private static bool IsCorrupted(RecoveredObject entry) =>
        entry.Status is RecoveryStatus.Corrupted or RecoveryStatus.CorruptedNotAccessible;
}
