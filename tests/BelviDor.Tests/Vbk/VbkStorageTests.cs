/*
 * Each test builds a small backup with VbkBuilder, changes it in one controlled way and reopens it
 * with VbkStorage.Open. Each then checks what the reader reports: format, chosen slot, repairs and
 * notes. The tests cover damaged blocks, a header or slot shifted by inserted or removed bytes,
 * slots failing their CRC, and a zeroed header. They confirm that the minimal disk still reads
 * back unchanged where the reader should recover.
 */
using BelviDor.Vbk;
using Xunit;

namespace BelviDor.Tests.Vbk;

public class VbkStorageTests
{
    [Theory]
    [InlineData(9u)]
    [InlineData(13u)]
    public void Open_lists_vms_and_reads_stored_and_sparse_blocks(uint format)
    {
        using var tmp = new TempFolder();
        var path = tmp.File("job.vbk");
        var builder = VbkBuilder.Minimal(format);
        // The directory still lists the damaged block, so the damage only shows once the block is
        // read, at the end of the test.
        builder.CorruptBlock = 2; // the .vbkMeta block
        builder.Write(path);

        using var vbk = VbkStorage.Open(path);
        Assert.Equal(format, vbk.FormatVersion);
        // Meta vector 2 is expected from format 12 up, so it is false for 9 and true for 13.
        Assert.Equal(format >= 12, vbk.UsesMetaVector2);
        Assert.Equal(1u << 20, vbk.BlockSize);
        Assert.Equal(3, vbk.StoreCount);
        Assert.Empty(vbk.Repairs);
        Assert.Empty(vbk.Notes);
        // With both slots intact the newer copy, version 2, is chosen; the CRC fallback test below
        // relies on the same numbering.
        Assert.Equal(2UL, vbk.Slot.Version);

        var vm = Assert.Single(vbk.ReadDirectory());
        Assert.True(vm.IsFolder);
        Assert.Equal("TestVM", vm.Name);
        Assert.Equal(["disk.vhdx", ".vbkMeta"], vm.Children.Select(c => c.Name));
        var disk = vm.Children[0];
        Assert.True(disk.IsFile && disk.IsVirtualDisk);
        Assert.Equal([false, true, false], vbk.ReadBlockTable(disk).Select(r => r.Sparse));

        // Stored blocks decode and verify, the sparse one reads as zeros, the tail is trimmed to Size.
        Assert.Equal(VbkBuilder.MinimalDisk(), vbk.ReadSmallFile(disk));
        Assert.Null(vbk.ReadSmallFile(disk, 1 << 20)); // larger than the cap

        var first = vbk.ReadBlockTable(disk).First();
        // Sixteen bytes of 1 cannot match the stored digest, so ReadBlock reports the mismatch in
        // its result instead of throwing.
        var wrongDigest = vbk.ReadBlock(first.BlockId, Enumerable.Repeat((byte)1, 16).ToArray());
        Assert.False(wrongDigest.Ok);
        Assert.NotNull(wrongDigest.Failure);

        var meta = vm.Children[1];
        // The .vbkMeta file occupies a single block, which is the one corrupted above.
        var damaged = vbk.ReadBlock(vbk.ReadBlockTable(meta).Single().BlockId, vbk.ReadBlockTable(meta).Single().Digest);
        Assert.False(damaged.Ok);
        Assert.NotNull(damaged.Failure);
        // A failed block makes ReadSmallFile give null rather than partial bytes.
        Assert.Null(vbk.ReadSmallFile(meta));
    }

    [Theory]
    [InlineData(0x10, 8)]   // header fields pushed back: the header shift finds them
    [InlineData(0x200, 8)]  // slots pushed back with a sane header: the slot shift finds them
    [InlineData(0x10, -4)]  // header fields pulled forward
    public void Open_repairs_a_shifted_header_or_slot(long at, int count)
    {
        using var tmp = new TempFolder();
        var path = tmp.File("job.vbk");
        var builder = VbkBuilder.Minimal(9);
        builder.Insert = (at, count);
        builder.Write(path);

        using var vbk = VbkStorage.Open(path);
        Assert.Single(vbk.Repairs);
        // Delta is the negated change: inserting 8 bytes yields -8, and pulling fields forward by
        // 4 yields +4.
        Assert.Equal(-count, vbk.View.Delta);
        Assert.False(vbk.HeaderAssumed);
        Assert.Empty(vbk.Notes);
        Assert.Equal(VbkBuilder.MinimalDisk(), vbk.ReadSmallFile(vbk.ReadDirectory()[0].Children[0]));
    }

    [Theory]
    [InlineData(1, 1UL)] // the newest copy is broken: the older verified one is used, nothing to note
    [InlineData(2, 2UL)] // every copy is broken: the newest is used unverified, with a note
    public void Open_falls_back_when_a_slot_fails_its_crc(int broken, ulong usedVersion)
    {
        using var tmp = new TempFolder();
        var path = tmp.File("job.vbk");
        var builder = VbkBuilder.Minimal(13);
        builder.BrokenSlots = broken;
        builder.Write(path);

        using var vbk = VbkStorage.Open(path);
        Assert.Equal(usedVersion, vbk.Slot.Version);
        // AllSlots keeps every copy with its CRC result, so the failed count equals the number the
        // builder broke.
        Assert.Equal(broken, vbk.AllSlots.Count(s => !s.CrcOk));
        Assert.Equal(broken == 2 ? 1 : 0, vbk.Notes.Count);
        Assert.Empty(vbk.Repairs);
        Assert.Equal(VbkBuilder.MinimalDisk(), vbk.ReadSmallFile(vbk.ReadDirectory()[0].Children[0]));
    }

    [Theory]
    [InlineData(9u)]
    [InlineData(13u)]
    public void Open_assumes_the_layout_when_the_header_is_destroyed(uint format)
    {
        using var tmp = new TempFolder();
        var path = tmp.File("job.vbk");
        VbkBuilder.Minimal(format).Write(path);
        // Zeroing the first 512 bytes wipes the header. Open must still infer both the format and
        // the 1 MiB block size, and it records exactly one repair.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write)) fs.Write(new byte[512]);

        using var vbk = VbkStorage.Open(path);
        Assert.True(vbk.HeaderAssumed);
        Assert.Equal(format, vbk.FormatVersion);
        Assert.Equal(1u << 20, vbk.BlockSize);
        Assert.Single(vbk.Repairs);
        Assert.Equal(VbkBuilder.MinimalDisk(), vbk.ReadSmallFile(vbk.ReadDirectory()[0].Children[0]));
    }
}
