/*
 * Init-only thresholds, with defaults of 1 MiB (1,048,576 bytes) and 256 partitions.
 */
namespace Belromex.Partitioning;

public sealed class AnalyzerOptions
{
    public long MinUnallocatedBytes { get; init; } = 1L * 1024 * 1024;

    public int MaxPartitionsToProbe { get; init; } = 256;
}
