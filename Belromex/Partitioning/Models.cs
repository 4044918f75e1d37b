/*
 * Enumerations for partition schemes, header states, finding severities and filesystem hints; they
 * carry no behavior.
 */
namespace Belromex.Partitioning;

public enum PartitionScheme
{
    None,
    Mbr,
    Gpt,
    GptDamaged,
}

public enum HeaderState
{
    Missing,
    Invalid,
    Valid,
}

/// <summary>
/// Members take values zero to three in order, so Critical compares greater than Info.
/// </summary>
public enum FindingSeverity
{
    Info,
    Warning,
    Error,
    Critical,
}

public enum FilesystemHint
{
    Unknown,
    Ntfs,
    ExFat,
    Fat12,
    Fat16,
    Fat32,
    ReFs,
}
