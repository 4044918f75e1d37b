/*
 * Immutable records that hold analysis results: checksum, version and active flags for each slot,
 * entry counts and an optional table error for each file, and each VM's file list.
 */
namespace BelviDor.Vbk.Analysis;

public sealed record SlotInfo(long Offset, bool ChecksumValid, ulong Version, bool Active);

public sealed record BackupFileInfo(
    string Name,
    string Role,
    ulong Size,
    bool IsChangeSet,
    long TableEntries,
    long SparseEntries,
    long StoredEntries,
    ulong? FullDiskSize,
    string? TableError);

public sealed record VmInfo(string FolderName, string VmName, IReadOnlyList<BackupFileInfo> Files);
