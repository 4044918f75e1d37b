/*
 * Names a group of block references and carries a size that is set separately from Blocks.
 */
namespace Archive;

internal sealed class BlockGroup
{
    private ulong _size;

    public required string Name { get; init; }

    public ulong GetSize() => _size;

    public void SetSize(ulong size) => _size = size;

    public required BelviDor.Vbk.BlockRef[] Blocks { get; set; }
}
