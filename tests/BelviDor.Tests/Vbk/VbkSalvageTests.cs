/*
 * Builds a format-13 backup padded to 300 MiB with its metadata dropped, then reopens it. The
 * reader must report a salvage and an assumed header and record repairs. From what survives, it
 * must still rebuild the VM folder, the single disk and its full block table. Only the three
 * blocks that were given data may come back non-sparse, and each must read back byte for byte.
 */
using System.Text;
using BelviDor.Vbk;
using Xunit;

namespace BelviDor.Tests.Vbk;

public class VbkSalvageTests
{
    [Fact]
    public void Open_salvages_a_large_store_whose_metadata_is_gone()
    {
        using var tmp = new TempFolder();
        var path = tmp.File("big.vbk");
        // Two groups of 1088 blocks: the first holds data at 0, 1 and 5, the second is all sparse.
        var blocks = new byte[]?[2 * 1088];
        blocks[0] = VbkBuilder.Pattern(1 << 20, 3, 1);
        blocks[1] = VbkBuilder.Pattern(1 << 20, 5, 2);
        blocks[5] = VbkBuilder.Pattern(1 << 20, 11, 9);
        var builder = new VbkBuilder { Format = 13, PadTo = 300L << 20, DropMetadata = true };
        // The size is 2176 blocks shifted left by 20, so 2176 MiB, and every block slot is given,
        // including the nulls.
        builder.AddFile("BigVM", "big.vhdx", (ulong)blocks.Length << 20, blocks);
        builder.AddFile("BigVM", ".vbkMeta", Encoding.UTF8.GetBytes(VbkBuilder.MinimalMeta));
        builder.Write(path);

        using var vbk = VbkStorage.Open(path);
        Assert.True(vbk.Salvaged);
        Assert.True(vbk.HeaderAssumed);
        Assert.NotEmpty(vbk.Repairs);
        Assert.Equal(1u << 20, vbk.BlockSize);
        Assert.Equal(5, vbk.StoreCount); // the placeholder and the four catalogued blocks

        var disk = Assert.Single(Assert.Single(vbk.ReadDirectory()).Children);
        Assert.Equal((ulong)blocks.Length, disk.BlocksCount);
        var refs = vbk.ReadBlockTable(disk).ToList();
        Assert.Equal(blocks.Length, refs.Count);
        // This pins the non-sparse set to exactly 0, 1 and 5, so any stray stored block in the
        // all-sparse second group fails the test.
        Assert.Equal([0, 1, 5], Enumerable.Range(0, refs.Count).Where(i => !refs[i].Sparse));
        foreach (var i in new[] { 0, 1, 5 })
            Assert.Equal(blocks[i], vbk.ReadBlock(refs[i].BlockId, refs[i].Digest).Data);
    }
}
