/*
 * Maps a flat record index to the metadata block that holds it and to the byte offset inside that
 * block. Each factory checks the record size, works out how many blocks the record count needs,
 * and resolves their offsets once from the storage pointer chain. ReadAt then reads one block per
 * call and copies out a single record.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using BelviDor.Vbk;

namespace Archive;

internal sealed class BlockMap
{
    private readonly VbkStorage storage;
    /// <summary>
    /// Data-block offsets in record order; entry k holds the records starting at k *
    /// recordsPerBlock.
    /// </summary>
    private readonly List<long> blocks;
    private readonly int recordSize;
    private readonly int recordsPerBlock;
    private readonly int headerSize;
    private readonly long length;

    private BlockMap(VbkStorage storage, List<long> blocks, long total, int recordSize, int recordsPerBlock,
              int headerSize)
    {
        this.storage = storage;
        this.blocks = blocks;
        length = total;
        this.recordSize = recordSize;
        this.recordsPerBlock = recordsPerBlock;
        this.headerSize = headerSize;
    }

    public long Length() => length;

    /// <summary>
    /// Single-level descriptor: data blocks are taken directly from the pointer chain at the
    /// slot, each block starting with an 8-byte header before its records.
    /// </summary>
    public static BlockMap OpenChain(VbkStorage storage, long slot, long total, int recordSize)
    {
        if (recordSize <= 0 || total < 0)
        {
            throw new VbkMetadataException(
                $"invalid record size {recordSize} or record count {total}");
        }
        // The 8-byte block header leaves 4088 bytes for records, so a recordSize of 100 gives 40
        // records per block.
        int per = 4088 / recordSize;
        if (total == 0)
        {
            // An empty map needs no blocks, so the chain is not walked and an oversized record is
            // not rejected here.
            return new BlockMap(storage, [], 0, recordSize, per, 8);
        }
        if (per == 0)
        {
            throw new VbkMetadataException($"record size {recordSize} exceeds block capacity");
        }

        // Ceiling division: 85 records at 40 per block need 3 blocks.
        long need = total / per + (total % per == 0 ? 0 : 1);
        var ofs = storage.WalkChain(slot, need);
        if (ofs.Count < need)
        {
            throw new VbkMetadataException(
                $"block pointers present for {ofs.Count} of {need} blocks");
        }

        return new BlockMap(storage, ofs, total, recordSize, per, 8);
    }

    /// <summary>
    /// Two-level descriptor: the pointer chain at the slot lists blocks of 512 8-byte offsets.
    /// Data block offsets start at element 2 of the first block; every later block skips a
    /// header of four, one and one elements in turn.
    /// </summary>
    public static BlockMap OpenIndirectChain(VbkStorage storage, long slot, long total, int recordSize)
    {
        if (recordSize <= 0 || total < 0)
        {
            throw new VbkMetadataException(
                $"invalid record size {recordSize} or record count {total}");
        }
        int per = 4096 / recordSize;
        if (total == 0)
        {
            return new BlockMap(storage, [], 0, recordSize, per, 0);
        }
        if (per == 0)
        {
            throw new VbkMetadataException($"record size {recordSize} exceeds block capacity");
        }

        var l0 = storage.WalkChain(slot, 1048576);
        // Every pointer block is expanded into all 512 little-endian offsets, header elements
        // included. This keeps l1 positions aligned with the layout described above.
        var l1 = new List<long>(l0.Count * 512);
        foreach (long at in l0)
        {
            byte[] b = storage.ReadMetaBlock(at);
            for (int q = 0; q < 4096; q += 8)
            {
                l1.Add(BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(q)));
            }
        }

        // Data slots in each pointer block after the first, chosen by i % 3; that block's header
        // is 512 minus the entry.
        int[] lim = [511, 508, 511];
        long need = total / per + (total % per == 0 ? 0 : 1);
        if (need > l1.Count)
        {
            throw new VbkMetadataException("indirect block pointers missing");
        }
        var ofs = new List<long>((int)need);
        for (long c = 0; c < need; c++)
        {
            long r;
            if (c < 510)
            {
                r = c + 2;
            }
            else
            {
                long rem = c - 510;
                int i = 1;
                for (; rem >= lim[i % 3]; rem -= lim[i % 3], i++)
                {
                }
                // Example: c = 510 gives i = 1, a 4-element header and r = 516. c = 1018 passes
                // the 508 slots of block 1, so i = 2, the header is 1 and r = 1025.
                r = i * 512L + (512 - lim[i % 3]) + rem;
            }
            if (r >= l1.Count)
            {
                throw new VbkMetadataException("indirect block pointers missing");
            }
            ofs.Add(l1[(int)r]);
        }

        return new BlockMap(storage, ofs, total, recordSize, per, 0);
    }

    public byte[] ReadAt(long index)
    {
        if (index < 0 || index >= Length())
        {
            throw new VbkMetadataException("record index out of range");
        }

        byte[] block = storage.ReadMetaBlock(blocks[(int)(index / recordsPerBlock)]);
        // Example: at 40 records per block with an 8-byte header, index 41 lies in block 1 at byte
        // 8 + 1 * 100 = 108.
        int off = headerSize + (int)(index % recordsPerBlock) * recordSize;
        return block.AsSpan(off, recordSize).ToArray();
    }
}
