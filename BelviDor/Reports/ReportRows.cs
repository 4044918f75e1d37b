namespace BelviDor.Reports;

using BelviDor.Core.Results;
using BelviDor.Recovery.Scanning;

using BelviDor.Vbk;

/// <summary>
/// <para>One job row for <see cref="CaseReport.Jobs"/>.</para>
/// <para><see cref="Verified"/> is derived from <see cref="Result"/> and never stored.</para>
/// </summary>
public sealed record ReportJob(
    string JobId,
    string Operation,
    string Status,
    DateTime? Started,
    DateTime? Finished,
    string? OutputFolder,
    ScanResult Result)
{
    /// <summary>Whether the job's scan result is verified.</summary>
    public bool Verified => Result.Verified;
}

/// <summary>
/// <para>One recovered object for <see cref="CaseReport.Objects"/> with the archive it came from (<see cref="Source"/>).</para>
/// </summary>
public sealed record ReportObject(string? Source, RecoveredObject Object);
