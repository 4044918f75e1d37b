using System.Buffers.Binary;

namespace BelviDor.Tests.Vbk;

/// <summary>
/// Increment files: an increment entry (kind 5) lists only the changed blocks
/// of a disk as 53-byte records, each with the block's index in the disk at +29. A builder holding
/// such entries writes a .vib; whole files added beside them replace the earlier file.
/// </summary>
public sealed partial class VbkBuilder
{
    private readonly Dictionary<byte[]?[], ulong[]> _changedAt = new(ReferenceEqualityComparer.Instance);

    /// <summary>Stored blocks shorter than BlockSize keep their length (a short last block).</summary>
    public bool KeepShortBlocks { get; set; }

    /// <summary>An increment entry: the disk's size at this point and its changed blocks by index
    /// (null = the block is now sparse).</summary>
    public VbkBuilder AddChanges(string vm, string name, ulong size, IReadOnlyDictionary<ulong, byte[]?> changed)
    {
        var blocks = changed.Values.ToArray();
        _changedAt.Add(blocks, [.. changed.Keys]);
        return AddFile(vm, name, size, blocks);
    }

    private bool IsIncrement(byte[]?[] blocks) => _changedAt.ContainsKey(blocks);

    /// <summary>A file's 46-byte block entry, or an increment's 53-byte one with its target index.</summary>
    private byte[] Entry(byte[]?[] blocks, int i)
    {
        if (!_changedAt.TryGetValue(blocks, out var at)) return new byte[46];
        var e = new byte[53];
        BinaryPrimitives.WriteUInt64LittleEndian(e.AsSpan(29), at[i]);
        return e;
    }
}
