/*
 * Immutable, value-compared record holding one statistics row: counts, status and optional
 * duration.
 */
using System;

namespace BelviDor.Reports;

/// <summary>
/// Reading Verified or FailedBlocks raises obsolete warnings.
/// </summary>
public sealed record class ReportStatistic(
    string Source,
    string Operation,
    string Status,
    [property: Obsolete("Verifying restore mode not implemented")]
    bool Verified,
    long Files,
    long GoodBytes,
    long FailedBytes,
    long GoodBlocks,
    [property: Obsolete("No implementation")]
    long FailedBlocks,
    TimeSpan? Duration,
    string Note)
{
}
