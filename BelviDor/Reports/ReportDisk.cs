/*
 * Value-compared immutable record of one reported disk; FullDiskSize and Problem are nullable.
 */
using System;

namespace BelviDor.Reports;

public sealed record class ReportDisk(string VirtualMachine, string Name, string Role, ulong Size, ulong? FullDiskSize, long StoredBlocks, bool IsChangeSet, [property: Obsolete("No implementation")] string? Problem)
{
}
