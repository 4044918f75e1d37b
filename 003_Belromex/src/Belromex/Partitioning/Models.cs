namespace Belromex.Partitioning;

/// <summary>
/// None is the default value of an unset field.
/// </summary>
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
    Corrupt,
    Valid,
}

/// <summary>
/// Ordered by declaration; Critical compares greatest.
/// </summary>
public enum FindingSeverity
{
    Info,
    Warning,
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
