/*
 * Immutable record holding one file's kind, point time, status, restore-point state and
 * dependency.
 */
namespace BelviDor.Recovery.Chain;

public sealed record ChainEntry(string FileName, string Path, string Kind, DateTime? PointTime, string TimeSource, ChainFileStatus Status, string Detail, RestorePointState RestorePoint, string DependsOn);
