using System;

namespace Belromex.Partitioning;

/// <summary>
/// One partition as it will appear in the final table — either an existing one being
/// kept, or a new one being added. Both the MBR (single byte) and GPT (full GUID)
/// type representations are captured.
/// </summary>
public sealed record PlanEntry(
    long StartLba,
    long EndLba,
    byte MbrType,
    Guid GptType,
    Guid GptUnique,
    string Name,
    ulong GptAttributes,
    bool Bootable,
    bool IsNew)
{
    /// <summary>
    /// Inclusive on both ends, so LBA 2048–4095 counts 2048 sectors; this is the inverse of the end
    /// computed for a new partition.
    /// </summary>
    public long SectorCount => EndLba - StartLba + 1;
}
