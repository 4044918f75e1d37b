/*
 * Rebuilds a block manifest by scanning raw bytes. FindScanWindow samples the source for slots
 * shaped like index blocks, and the window it finds is read into memory whole. Its 4096-byte slots
 * are grouped into runs whose slots point back at a run header. The run set whose rows resolve to
 * the most index blocks is selected; its catalog slots supply stored blocks keyed by 16-byte
 * digest, and its chain slots order rows into groups of 1088 blocks. BuildLayerTable turns these
 * into a BlockGroup and is kept on the manifest as Factory. RebuildMftLayout then finds the NTFS
 * $MFT in group 0, moves or places the unchained groups until file data lines up, and writes boot
 * sectors and a partition table into blocks IsFreeBlock finds free.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using App.Localization;
using BelviDor.Vbk;

namespace Archive
{
    internal static partial class SalvageReader
    {
        /// <summary>
        /// Slot size of the scanned window; a run header is followed by its data slots at header +
        /// 4096 × (index + 1), so index 0 is the slot right after the header.
        /// </summary>
        private const int slotSize = 4096;
        /// <summary>
        /// An index block holds 89 mapping entries of 46 bytes, 4094 bytes in all; each entry gives
        /// a record size, a flag byte and a 16-byte digest for one block.
        /// </summary>
        private const int mappingEntrySize = 46;
        private const int mappingEntriesPerBlock = 89;
        /// <summary>
        /// A catalog slot holds 68 entries of 60 bytes, 4080 bytes in all, each parsed by
        /// TryParseBlock.
        /// </summary>
        private const int catalogEntrySize = 60;
        private const int catalogEntriesPerSlot = 68;
        /// <summary>
        /// Blocks per group: one layer-table slot stands for 1088 consecutive virtual blocks, while
        /// one row of up to 13 index blocks can describe 13 × 89 = 1157 entries.
        /// </summary>
        private const int slotsPerGroup = 1088;
        /// <summary>
        /// A chain slot holds 170 entries of 24 bytes (token, size, count); BuildLayerTable also
        /// uses 170 as the batch size when it rounds up the pre-chain area.
        /// </summary>
        private const int chainEntriesPerSlot = 170;
        private const long scanWindowSize = 67108864L;
        /// <summary>
        /// Cap on the in-memory window, 1.5 GiB, which keeps the int offsets computed in ReadBlock
        /// within range.
        /// </summary>
        private const long maximumSourceSize = 1610612736L;

        /// <summary>
        /// Returns null at each stage that finds nothing usable: a source under 256 MiB, no window,
        /// a short read, no run headers, no back-references, no accepted rows, or no catalog
        /// entries. Otherwise the manifest holds the catalog blocks, one group built by
        /// BuildLayerTable and progress messages.
        /// </summary>
        public static ArchiveManifest Rebuild(BelviDor.Vbk.SourceView view)
        {
            RebuildState state = new();
            long physicalSize = view.PhysicalSize;
            if (physicalSize < 268435456)
            {
                return null;
            }

            (long Start, long End) scanWindow = FindScanWindow(view, physicalSize);
            state.WindowStart = scanWindow.Start;
            state.WindowEnd = scanWindow.End;
            // FindScanWindow returns (0, 0) when it finds nothing, which fails the first test; the
            // second test caps the buffer allocated next.
            if (state.WindowEnd <= state.WindowStart || state.WindowEnd - state.WindowStart > maximumSourceSize)
            {
                return null;
            }

            // The window is read once and every later ReadBlock call slices this buffer, so a
            // short read abandons the rebuild instead of working on partial data.
            state.WindowBytes = new byte[state.WindowEnd - state.WindowStart];
            if (view.Read(state.WindowStart, state.WindowBytes) != state.WindowBytes.Length)
            {
                return null;
            }

            SortedDictionary<long, int> runHeaders = [];
            // Pass one: a slot is a run header when ReadRunLength accepts it. Its run is the next
            // length slots; the check lets the last of them end at most one slot past the window,
            // and ReadBlock returns an empty span for such a slot.
            for (long offset = state.WindowStart; offset + slotSize <= state.WindowEnd; offset += slotSize)
            {
                if (ReadRunLength(state.ReadBlock(offset)) is int length)
                {
                    if (offset + slotSize * (long)(length + 1) <= state.WindowEnd + slotSize)
                    {
                        runHeaders[offset] = length;
                    }
                }
            }

            if (runHeaders.Count == 0)
            {
                return null;
            }

            Dictionary<(long, long), int> backRefs = [];
            // Pass two: bytes 8 to 15 of each slot are read as a back-reference, a run key in the
            // high 32 bits and the slot's index in the low 32. The header it implies lies 4096 ×
            // (index + 1) bytes earlier: a slot at H + 12288 holding (5 << 32) | 2 points at H. A
            // (key, header) pair is recorded only when that header exists and the index is below
            // its run length.
            for (long offset = state.WindowStart; offset + slotSize <= state.WindowEnd; offset += slotSize)
            {
                ReadOnlySpan<byte> bytes = state.ReadBlock(offset);
                long backRef = BinaryPrimitives.ReadInt64LittleEndian(bytes[8..]);
                long start = backRef >> 32, delta = backRef & 0xFFFFFFFF;
                if (backRef > 0 && start < slotSize && delta < 1048576)
                {
                    long candidateOffset = offset - slotSize * (delta + 1);
                    if (runHeaders.TryGetValue(candidateOffset, out int expectedLimit) && delta < expectedLimit)
                    {
                        backRefs[(start, candidateOffset)] = backRefs.GetValueOrDefault((start, candidateOffset)) + 1;
                    }
                }
            }

            List<RunSet> runSets = [];
            // Run sets are formed by rank: for each key the headers it points at are sorted by
            // offset, and the n-th header of every key joins runSets[n]. So runSets[0] gathers the
            // lowest header of each key, runSets[1] the second lowest, and a key with fewer
            // headers has no run in the later sets.
            foreach (var byStart in backRefs.Keys.GroupBy(k => k.Item1))
            {
                int index = 0;
                foreach ((long _, long block) in byStart.OrderBy(k => k.Item2))
                {
                    while (runSets.Count <= index)
                    {
                        runSets.Add(new RunSet());
                    }

                    runSets[index].RunStarts[byStart.Key] = block;
                    runSets[index].RunLengths[byStart.Key] = runHeaders[block];
                    index++;
                }
            }

            if (runSets.Count == 0)
            {
                return null;
            }

            state.RecordSize = 0;
            RunSetCursor cursor = default;
            // Pass three scores each run set. A row is a data slot whose back-reference matches
            // its own position; bytes 16 to 4095 hold 510 tokens of index blocks, with -1 marking
            // an unused entry. Tokens resolve against the run set held in cursor, which is
            // reassigned for each set.
            foreach (RunSet runSet in runSets)
            {
                cursor.RunSet = runSet;
                foreach (KeyValuePair<long, long> entry in runSet.RunStarts)
                {
                    entry.Deconstruct(out long start, out long offset);
                    for (int rowIndex = 0; rowIndex < runSet.RunLengths[start]; rowIndex++)
                    {
                        long rowOffset = offset + slotSize * (long)(rowIndex + 1);
                        ReadOnlySpan<byte> row = state.ReadBlock(rowOffset);
                        // A slot outside the window, or one whose back-reference is not (key <<
                        // 32) | rowIndex, is not a row of this run.
                        if (row.IsEmpty || BinaryPrimitives.ReadInt64LittleEndian(row[8..]) != (start << 32 | (uint)rowIndex))
                        {
                            continue;
                        }

                        List<long> indexBlocks = [];
                        bool ok = true;
                        for (int slot = 2; slot < slotSize / 8 && ok; slot++)
                        {
                            long raw = BinaryPrimitives.ReadInt64LittleEndian(row[(slot * 8)..]);
                            if (raw == -1)
                            {
                                continue;
                            }

                            long next = ResolveToken(raw, ref cursor);
                            // One token that does not resolve in this run set, or that points at a
                            // slot which is not an index block, rejects the whole row.
                            if (next < 0 || !IsIndexBlock(state.ReadBlock(next)))
                            {
                                ok = false;
                            }
                            else
                            {
                                indexBlocks.Add(next);
                            }
                        }

                        // A row keeps 1 to 13 index blocks; its token becomes the key in Rows, and
                        // each of its index blocks adds one to the set's score.
                        if (ok && indexBlocks.Count != 0 && indexBlocks.Count <= 13)
                        {
                            runSet.Rows[start << 32 | (uint)rowIndex] = [.. indexBlocks];
                            runSet.Score += indexBlocks.Count;
                        }
                    }
                }
            }

            // The set with the most index blocks is selected; OrderByDescending is stable, so on a
            // tie the set of lower-ranked headers is kept.
            state.Selected = runSets.OrderByDescending(c => c.Score).First();
            if (state.Selected.Rows.Count == 0)
            {
                return null;
            }

            // The record size is the first uint32 of an index block, one of the five sizes
            // IsIndexBlock accepts. It becomes the manifest block size and the size each mapping
            // entry must carry in ApplyRecord.
            state.RecordSize = BinaryPrimitives.ReadUInt32LittleEndian(state.ReadBlock(state.Selected.Rows.Values.First()[0]));
            ArchiveManifest manifest = new();
            manifest.SetBlockSize(state.RecordSize);
            manifest.SetRunCount(state.Selected.RunStarts.Count);
            state.Output = manifest;
            // Catalog index 0 is a placeholder with offset -1 and a zero digest. ApplyRecord
            // points mappings whose digest has no catalog entry at this index, so real catalog
            // entries start at 1.
            state.Output.GetBlocks().Add(new StoreBlock(-1, 0, new byte[16], VbkConst.CompPlain, state.RecordSize, state.RecordSize, false));
            state.DigestIndex = [];
            // Pass four finds catalog slots among the selected set's data slots. A non-index slot
            // counts as a catalog when at least three of its first four 60-byte entries parse, and
            // then all 68 entries are tried. DigestIndex maps each digest to its index in the
            // block list; a repeated digest keeps its first entry.
            foreach (long offset in state.EnumerateSlots())
            {
                ReadOnlySpan<byte> bytes = state.ReadBlock(offset);
                if (bytes.IsEmpty || IsIndexBlock(bytes))
                {
                    continue;
                }

                int populated = 0;
                for (int index = 0; index < 4; index++)
                {
                    if (TryParseBlock(bytes.Slice(index * catalogEntrySize, catalogEntrySize), physicalSize, out _))
                    {
                        ++populated;
                    }
                }

                if (populated >= 3)
                {
                    for (int index = 0; index < catalogEntriesPerSlot; index++)
                    {
                        if (TryParseBlock(bytes.Slice(index * catalogEntrySize, catalogEntrySize), physicalSize, out StoreBlock entry))
                        {
                            UInt128 digest = BinaryPrimitives.ReadUInt128LittleEndian(entry.Digest);
                            if (!state.DigestIndex.ContainsKey(digest))
                            {
                                state.DigestIndex[digest] = state.Output.GetBlocks().Count;
                                state.Output.GetBlocks().Add(entry);
                            }
                        }
                    }
                }
            }

            if (state.DigestIndex.Count == 0)
            {
                return null;
            }

            state.Chains = [];
            state.SingleRows = [];
            // Pass five reads the non-index slots as chain slots of up to 170 entries (token,
            // size, count). Zero entries may only form a tail, so a nonzero entry after a zero one
            // rejects the slot. Each entry must be a filler (-1, record size, 0) or a known row
            // token with a count from 1 to 1088; anything else rejects the slot.
            foreach (long offset in state.EnumerateSlots())
            {
                ReadOnlySpan<byte> bytes = state.ReadBlock(offset);
                if (bytes.IsEmpty || IsIndexBlock(bytes))
                {
                    continue;
                }

                List<(long, long)> entries = [];
                bool possible = true, exact = false;
                for (int index = 0, gap = 0; index < chainEntriesPerSlot && possible; index++)
                {
                    long token = BinaryPrimitives.ReadInt64LittleEndian(bytes[(index * 24)..]);
                    long size = BinaryPrimitives.ReadInt64LittleEndian(bytes[(index * 24 + 8)..]);
                    long count = BinaryPrimitives.ReadInt64LittleEndian(bytes[(index * 24 + 16)..]);
                    if (token == 0 && size == 0 && count == 0)
                    {
                        gap++;
                        continue;
                    }

                    if (gap > 0)
                    {
                        possible = false;
                        break;
                    }

                    if (token == -1 && count == 0 && size == state.RecordSize)
                    {
                        entries.Add((-1, 0));
                    }
                    else if (state.Selected.Rows.ContainsKey(token) && count > 0 && count <= slotsPerGroup)
                    {
                        entries.Add((token, count));
                        exact = true;
                    }
                    else
                    {
                        possible = false;
                    }
                }

                // A slot with no row entry, such as all zeros or only fillers, is ignored. A slot
                // whose single entry is a row goes to SingleRows; otherwise its entries form a
                // chain keyed by the slot's own token, and the sorted dictionary keeps the chains
                // in token order.
                if (possible)
                {
                    if (exact)
                    {
                        if (entries.Count == 1)
                        {
                            state.SingleRows.Add(entries[0].Item1);
                        }
                        else
                        {
                            state.Chains[state.FindSlotToken(offset)] = entries;
                        }
                    }
                }
            }

            // Row tokens referenced by any chain; fillers are dropped because -1 is never a row
            // key.
            state.ChainedRows = [.. state.Chains.Values.SelectMany(v => v).Where(o => o.Item1 != -1).Select(o => o.Item1)];
            // Smallest chain-slot token; IsOrphanRow compares row tokens against it.
            state.FirstChainToken = state.Chains.Count > 0 ? state.Chains.Keys.First() : long.MaxValue;
            // Orphan rows are in no chain and no single-row slot and come before the first chain
            // slot. Sorted by token, each takes one whole group ahead of the chains in
            // BuildLayerTable.
            state.OrphanRows = [.. state.Selected.Rows.Keys.Where(state.IsOrphanRow).OrderBy(k => k)];
            state.IndexBlocks = [.. state.Selected.Rows.Values.SelectMany(o => o)];
            state.MinRowToken = state.Selected.Rows.Keys.Min();
            // Reserve slots come before the lowest row token, are no row's index block, and still
            // look like index blocks; BuildLayerTable maps them into the group just before the
            // first orphan.
            state.ReserveSlots = [.. state.EnumerateSlots().Where(state.IsReserveSlot)];
            // first is 1 exactly when reserve slots exist, which leaves group 0 for them.
            int first = state.ReserveSlots.Count > 0 ? 1 : 0;
            state.Output.SetFirstSlot(first);
            state.Output.GetGroups().Add(state.BuildLayerTable(first, null));
            // Factory keeps BuildLayerTable, so RebuildMftLayout can rebuild group 0 with a new
            // first slot or a placement map; the delegate holds this RebuildState, window buffer
            // included, for as long as the manifest keeps it.
            state.Output.Factory = state.BuildLayerTable;
            state.Output.GetMessages().Add(string.Concat(
                StringTable.Text37(),
                state.Selected.RunStarts.Count.ToString(),
                StringTable.Text38(),
                StringTable.Text39(),
                state.Selected.Rows.Count.ToString(StringTable.Text40()),
                StringTable.Text41(),
                state.DigestIndex.Count.ToString(StringTable.Text40()),
                StringTable.Text42(),
                StringTable.Text43()));
            // The orphan note is added when there are orphan rows or reserve slots.
            if (state.OrphanRows.Count > 0 || first > 0)
            {
                state.Output.GetMessages().Add(string.Concat(state.OrphanRows.Count.ToString(StringTable.Text40()), StringTable.Text44(), StringTable.Text45()));
            }

            if (state.SingleRows.Count > 0)
            {
                state.Output.GetMessages().Add(string.Concat(state.SingleRows.Count.ToString(), StringTable.Text46()));
            }

            return state.Output;
        }

        /// <summary>
        /// Phase one walks back from the last 64 MiB window in 64 MiB steps over at most 64
        /// windows. In each it reads four 256 KiB samples, at 8, 24, 40 and 56 MiB into the window,
        /// and four slots shaped like index blocks mark it as found. Phase two starts up to 128 MiB
        /// above that window and reads whole windows downward for at most 96 rounds. It widens the
        /// range over windows with at least eight such slots and stops after two misses in a row
        /// once the range has begun.
        /// </summary>
        private static (long Start, long End) FindScanWindow(BelviDor.Vbk.SourceView view, long size)
        {
            // The subtraction binds before the mask, so the result is rounded down to a multiple
            // of 4096: a size of 1 GiB + 100 bytes gives 960 MiB.
            long top = size - scanWindowSize & -4096L;
            long found = -1L;
            byte[] sample = new byte[262144];
            for (long offset = top, round = 0L; offset >= 0L && round < 64L && found < 0L; offset -= scanWindowSize, round++)
            {
                int hits = 0;
                for (int part = 0; part < 4; part++)
                {
                    for (int read = view.Read(offset + part * 16777216L + 8388608L, sample), position = 0; position + slotSize <= read; position += slotSize)
                    {
                        uint format = BinaryPrimitives.ReadUInt32LittleEndian(sample.AsSpan(position));
                        // A slot matches when its first uint32 is one of five sizes, the same
                        // value recurs at bytes 46 and 92 (the first three 46-byte entries), and
                        // the first flag byte is 0 or 1.
                        if ((format is 262144 or 524288 or 1048576 or 4194304 or 8388608) && BinaryPrimitives.ReadUInt32LittleEndian(sample.AsSpan(position + 46)) == format && sample[position + 4] <= 1 && BinaryPrimitives.ReadUInt32LittleEndian(sample.AsSpan(position + 92)) == format)
                        {
                            hits++;
                        }
                    }
                }

                if (hits >= 4)
                {
                    found = offset;
                }
            }

            if (found < 0L)
            {
                return (0L, 0L);
            }

            byte[] buffer = new byte[scanWindowSize];
            long lowest = -1L;
            long highest = -1L;
            int misses = 0;
            // Phase two begins above the hit so that the upper end of the index region is covered,
            // but no higher than the last window.
            for (long offset = Math.Min(top, found + 134217728L), round = 0L; offset >= 0L && round < 96L; offset -= scanWindowSize, round++)
            {
                int read = view.Read(offset, buffer);
                int hits = 0;
                for (int position = 0; position + slotSize <= read; position += slotSize)
                {
                    uint format = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(position));
                    if ((format is 262144 or 524288 or 1048576 or 4194304 or 8388608) && BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(position + 46)) == format && buffer[position + 4] <= 1 && BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(position + 92)) == format)
                    {
                        hits++;
                    }
                }

                // The first qualifying window fixes the upper end, clamped to the source size
                // rounded down to 4096. Each later one lowers the start, and a hit resets the miss
                // count.
                if (hits >= 8)
                {
                    if (highest < 0L)
                    {
                        highest = Math.Min(size & -4096L, offset + scanWindowSize);
                    }

                    lowest = offset;
                    misses = 0;
                }
                else if (highest >= 0L)
                {
                    if (++misses >= 2)
                    {
                        break;
                    }
                }
            }

            // The start is moved 16 MiB lower, but not below 0. Qualifying windows at 2112 MiB and
            // 2048 MiB give (2032 MiB, 2176 MiB).
            return highest < 0L ? (0L, 0L) : (Math.Max(0L, lowest - 16777216L), highest);
        }

        /// <summary>
        /// The run length is the low 16 bits and must be a power of two of at least 16, with bits
        /// 17 to 31 clear; bit 16 may be set. Every other byte of the slot must be 0 or 1.
        /// 0x00010040 gives 64, while 0x00000030 is rejected because 48 is no power of two.
        /// </summary>
        private static int? ReadRunLength(ReadOnlySpan<byte> bytes)
        {
            if (bytes.IsEmpty)
            {
                return null;
            }

            uint value = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
            uint length = value & 65535u;
            return (value & 4294836224u) != 0 || length < 16 || (length & length - 1) != 0 || bytes[4..].IndexOfAnyExcept((byte)0, (byte)1) >= 0 ? null : (int)length;
        }

        /// <summary>
        /// A 60-byte catalog entry is read as an int64 offset at 5, a uint32 at 13, a 16-byte
        /// digest at 18, the compressor at 34, source and stored lengths at 36 and 40, and 16 bytes
        /// at 44 whose being nonzero sets the last StoreBlock argument. An entry is rejected when
        /// its offset is outside (0, size), a length is 0 or above VbkConst.MaxBlockSource, the
        /// compressor is not one of five codes, or the digest is all zero.
        /// </summary>
        private static bool TryParseBlock(ReadOnlySpan<byte> bytes, long size, out StoreBlock block)
        {
            block = default;
            long offset = BinaryPrimitives.ReadInt64LittleEndian(bytes[5..]);
            sbyte compressor = (sbyte)bytes[34];
            uint sourceLength = BinaryPrimitives.ReadUInt32LittleEndian(bytes[36..]);
            uint storedLength = BinaryPrimitives.ReadUInt32LittleEndian(bytes[40..]);
            if (offset <= 0 || offset >= size || sourceLength == 0 || storedLength == 0 || sourceLength > VbkConst.MaxBlockSource || storedLength > VbkConst.MaxBlockSource || compressor is not (VbkConst.CompPlain or VbkConst.CompRl or VbkConst.CompZlh or VbkConst.CompZll or VbkConst.CompLz4) || bytes[18..34].IndexOfAnyExcept((byte)0) < 0)
            {
                return false;
            }

            block = new(offset, BinaryPrimitives.ReadUInt32LittleEndian(bytes[13..]), bytes[18..34].ToArray(), compressor, sourceLength, storedLength, bytes[44..60].IndexOfAnyExcept((byte)0) >= 0);
            return true;
        }

        /// <summary>
        /// Works on group 0 and reads its blocks by index through read. Each attempt locates the
        /// $MFT and computes from, the group byte where cluster 0 of the volume lies. When from is
        /// negative and Factory exists, the first slot moves up by whole groups and the group is
        /// rebuilt before the next attempt, at most four in all. Otherwise AlignGroups may supply a
        /// placement map, and the boot sectors are written into the resulting group.
        /// </summary>
        public static void RebuildMftLayout(ArchiveManifest archive, Func<long, byte[]> read)
        {
            BlockGroup source = archive.GetGroups()[0];
            uint blockSize = archive.GetBlockSize();
            for (int attempt = 0; attempt < 4; attempt++)
            {
                MftInfo info = InspectNtfs(source, blockSize, read);
                if (info == null)
                {
                    archive.GetMessages().Add(StringTable.Text47());
                    return;
                }

                // With the $MFT record at group byte 3 GiB + 1 MiB, first cluster 786432 and
                // 4096-byte clusters, from is 1 MiB.
                long from = info.DiskOffset - info.FirstLcn * info.ClusterSize;
                if (from < 0 && archive.Factory != null)
                {
                    long region = 1088L * blockSize;
                    // Groups to move, rounded up: with 1 MiB blocks a group spans 1088 MiB, so
                    // from = -100 MiB moves one group and -1200 MiB moves two.
                    int move = (int)((-from + region - 1) / region);
                    archive.SetFirstSlot(archive.GetFirstSlot() + move);
                    source = archive.Factory(archive.GetFirstSlot(), null);
                    archive.GetGroups()[0] = source;
                }
                else
                {
                    if (from >= 0 && archive.Factory != null)
                    {
                        int[] map = AlignGroups(archive, source, blockSize, info, from, read);
                        if (map != null)
                        {
                            source = archive.Factory(archive.GetFirstSlot(), map);
                            archive.GetGroups()[0] = source;
                        }
                    }

                    // Also reached when from is negative and there is no Factory;
                    // RestoreBootSectors then only adds a message.
                    RestoreBootSectors(archive, source, blockSize, info, from, read);
                    return;
                }
            }
        }

        /// <summary>
        /// Places the orphan groups in order, each at the lowest slot from the previous choice
        /// onward where its blocks match the file system. File starts taken from the $MFT are
        /// checked against the group's current blocks; when too few fall in a slot, a $Bitmap
        /// comparison decides instead. Returns the placement list only when some group moves away
        /// from first slot + index, and null when there are no orphans or fewer than 500 file
        /// starts.
        /// </summary>
        private static int[] AlignGroups(ArchiveManifest archive, BlockGroup source, uint blockSize, MftInfo info, long from, Func<long, byte[]> read)
        {
            MftLayoutState state = default;
            state.BlockSize = blockSize;
            state.Info = info;
            state.BaseOffset = from;
            state.Volume = source;
            state.Reader = read;
            state.FirstSlot = archive.GetFirstSlot();
            int count = archive.GetOrphanCount();
            int slotLimit = archive.GetPreChainSlotCount();
            if (count == 0)
            {
                return null;
            }

            state.SlotSpan = 1088L * state.BlockSize;
            state.Candidates = CollectDataStarts(state.Info, state.BaseOffset, state.BlockSize, state.Reader);
            if (state.Candidates.Count < 500)
            {
                return null;
            }

            byte[] bitmapRecord = state.Info.BitmapRecord;
            state.BitmapBytes = bitmapRecord != null ? ReadAttributeData(bitmapRecord, state.BaseOffset, state.Info.ClusterSize, state.BlockSize, state.Reader, 268435456) : null;
            // The bitmap is kept only when it marks the $MFT's first cluster as used; otherwise
            // signature sampling decides alone.
            if (state.BitmapBytes != null && !IsBitSet(state.BitmapBytes, state.Info.FirstLcn))
            {
                state.BitmapBytes = null;
            }

            state.BlockCache = [];
            int[] slots = new int[count];
            bool[] confirmed = new bool[count];
            int next = state.FirstSlot;
            bool changed = false;
            for (int group = 0; group < count; group++)
            {
                int chosenSlot = -1;
                // Highest slot this group may take while leaving one slot per later group below
                // slotLimit: with slotLimit 340 and 5 groups, group 0 may go up to 335 and group 4
                // up to 339.
                int maxFirst = slotLimit - (count - group);
                for (int slot = next; slot <= maxFirst; slot++)
                {
                    (int score, int sample) = SampleSignatures(group, slot, ref state);
                    // With six or more samples the signatures decide: the slot is taken when at
                    // least a third carry a known signature, 2 of 6 for instance, and otherwise
                    // skipped without a bitmap check. Fewer samples fall back to ScoreAlignment
                    // when a bitmap exists.
                    if (sample >= 6)
                    {
                        if (score * 3 < sample)
                        {
                            continue;
                        }

                        chosenSlot = slot;
                        break;
                    }

                    if (state.BitmapBytes != null && ScoreAlignment(group, slot, ref state) >= 0.9)
                    {
                        chosenSlot = slot;
                        break;
                    }
                }

                // A group with no matching slot goes right after the previous group and counts as
                // unconfirmed.
                confirmed[group] = chosenSlot >= 0;
                if (chosenSlot < 0)
                {
                    chosenSlot = next;
                }

                slots[group] = chosenSlot;
                changed |= chosenSlot != state.FirstSlot + group;
                next = chosenSlot + 1;
            }

            // For the message, an unconfirmed group counts as contiguous when the nearest
            // confirmed groups on both sides are as far apart in slots as in group numbers; with
            // no confirmed group before it, the first slot is the anchor. A group with no
            // confirmed group after it is not counted.
            int confirmedCount = confirmed.Count(r => r);
            int contiguous = 0;
            for (int group = 0; group < count; group++)
            {
                if (!confirmed[group])
                {
                    int before = group - 1, after = group + 1;
                    for (; before >= 0 && !confirmed[before]; before--) ;
                    for (; after < count && !confirmed[after]; after++) ;
                    if (after < count && slots[after] - slots[group] == after - group && (before < 0 ? slots[group] - state.FirstSlot == group : slots[group] - slots[before] == group - before))
                    {
                        contiguous++;
                    }
                }
            }

            archive.GetMessages().Add(string.Concat(
                StringTable.Text48(),
                count.ToString(StringTable.Text40()),
                StringTable.Text49(),
                confirmedCount.ToString(StringTable.Text40()),
                StringTable.Text50(),
                StringTable.Text51(),
                contiguous.ToString(StringTable.Text40()),
                StringTable.Text52(),
                (count - confirmedCount - contiguous).ToString(StringTable.Text40()),
                StringTable.Text53()));
            return changed ? slots : null;
        }

        /// <summary>
        /// Bit n is bit n &amp; 7 of byte n &gt;&gt; 3, lowest bit first as in the NTFS $Bitmap, so
        /// bit 10 is bit 2 of byte 1; a bit past the end reads as clear.
        /// </summary>
        private static bool IsBitSet(byte[] bitmap, long bit)
        {
            return bit >> 3 < bitmap.Length && (bitmap[bit >> 3] & 1 << (int)(bit & 7)) != 0;
        }

        /// <summary>
        /// Gathers a non-resident $DATA value of at most maximumLength bytes by walking its runs,
        /// mapping each run's clusters to group bytes through baseOffset and reading block by
        /// block. Each copy is bounded by the block end, the run end and the bytes still needed. A
        /// missing block, an empty chunk or a short total gives null.
        /// </summary>
        private static byte[] ReadAttributeData(byte[] record, long baseOffset, long clusterSize, uint blockSize, Func<long, byte[]> read, int maximumLength)
        {
            long length = DataLength(record);
            List<(long Start, long Length)> runs;
            if (length <= 0L || length > maximumLength || (runs = ReadDataRuns(record)) == null || runs.Count <= 0)
            {
                return null;
            }

            byte[] data = new byte[length];
            long filled = 0L;
            foreach (var run in runs)
            {
                long position = baseOffset + run.Start * clusterSize;
                long runEnd = position + run.Length * clusterSize;
                while (position < runEnd && filled < length)
                {
                    byte[] bytes = read(position / blockSize);
                    if (bytes == null)
                    {
                        return null;
                    }

                    int relative = (int)(position % blockSize);
                    int chunk = (int)Math.Min(Math.Min(bytes.Length - relative, runEnd - position), length - filled);
                    if (chunk <= 0)
                    {
                        return null;
                    }

                    bytes.AsSpan(relative, chunk).CopyTo(data.AsSpan((int)filled));
                    filled += chunk;
                    position += chunk;
                }
            }

            return filled != length ? null : data;
        }

        /// <summary>
        /// Binary search for the first index whose value is not below value, or Count when all are
        /// smaller: in [10, 20, 30], 20 gives 1 and 25 gives 2. The unsigned shift keeps the
        /// midpoint from overflowing.
        /// </summary>
        private static int LowerBound(List<long> values, long value)
        {
            int lower = 0;
            int upper = values.Count;
            while (lower < upper)
            {
                int middle = (lower + upper) >>> 1;
                if (values[middle] < value)
                {
                    lower = middle + 1;
                }
                else
                {
                    upper = middle;
                }
            }

            return lower;
        }

        /// <summary>
        /// Reads the first four bytes big-endian and accepts them when they equal one of a fixed
        /// list of 32-bit values, or when their top 16 bits equal one of a fixed list of 16-bit
        /// values; SampleSignatures passes eight bytes, of which four are read.
        /// </summary>
        private static bool HasFileSignature(ReadOnlySpan<byte> bytes)
        {
            uint magic = BinaryPrimitives.ReadUInt32BigEndian(bytes);
            return magic is 256 or 626017350 or 930790575 or 1008813135 or 1010792557 or 1013019507 or 1013478509 or 1145260033 or 1145261313 or 1145261569 or 1145262849 or 1195984440 or 1229531648
                or 1230263110 or 1275068416 or 1296891946 or 1297302342 or 1347093252 or 1380533830
                or 1382117921 or 1397836905 or 1919248230
                or 2069656180 or 2303741511
                or 3503231456 or 4022058812
                || (magic >> 16) is 8075 or 12418 or 19802 or 65496 or 65534;
        }

        /// <summary>
        /// Walks every 1024-byte record in the $MFT runs and keeps in-use base records whose
        /// unnamed $DATA is non-resident and starts at VCN 0. For each, it collects the group byte
        /// of the file's first cluster and sorts the list for LowerBound; collection stops at four
        /// million entries.
        /// </summary>
        private static List<long> CollectDataStarts(MftInfo info, long baseOffset, uint blockSize, Func<long, byte[]> read)
        {
            List<long> starts = [];
            foreach (var recordRun in info.Runs)
            {
                long runStart = baseOffset + recordRun.Start * info.ClusterSize;
                for (long runEnd = runStart + recordRun.Length * info.ClusterSize, slot = runStart / blockSize; slot * blockSize < runEnd && starts.Count < 4000000; slot++)
                {
                    byte[] bytes = read(slot);
                    if (bytes == null)
                    {
                        continue;
                    }

                    long first = Math.Max(runStart, slot * blockSize);
                    // Records are aligned to the run start, not to the block. With 1 MiB blocks
                    // and a run starting 512 bytes before a block boundary, the next block's first
                    // record starts 512 bytes into it, and the record split across the boundary is
                    // skipped.
                    first += (1024L - (first - runStart) % 1024L) % 1024L;
                    for (long position = first; position + 1024L <= Math.Min(runEnd, slot * blockSize + bytes.Length); position += 1024L)
                    {
                        Span<byte> record = bytes.AsSpan((int)(position - slot * blockSize), 1024);
                        // Needs the FILE tag, the in-use flag in bit 0 of byte 22 and a zero
                        // base-record reference in the low 48 bits at byte 32, which leaves out
                        // extension records.
                        if (!record[..4].SequenceEqual("FILE"u8) || (record[22] & 1) == 0 || (BinaryPrimitives.ReadUInt64LittleEndian(record[32..]) & 281474976710655UL) != 0)
                        {
                            continue;
                        }

                        byte[] baseRecord = ApplyFixups(record);
                        if (baseRecord == null)
                        {
                            continue;
                        }

                        int attribute = FindDataAttribute(baseRecord);
                        if (attribute < 0 || baseRecord[attribute + 8] != 1 || BinaryPrimitives.ReadInt64LittleEndian(baseRecord.AsSpan(attribute + 16)) != 0)
                        {
                            continue;
                        }

                        List<(long Start, long Length)> dataRuns = ReadDataRuns(baseRecord);
                        // Files whose first listed run starts at cluster 0 or below are left out.
                        if (dataRuns != null && dataRuns.Count > 0 && dataRuns[0].Start > 0)
                        {
                            starts.Add(baseOffset + dataRuns[0].Start * info.ClusterSize);
                        }
                    }
                }
            }

            starts.Sort();
            return starts;
        }

        /// <summary>
        /// Searches the group for the $MFT's own record: a FILE record numbered 0 that, after
        /// fixups, contains the Unicode bytes of a fixed string and has data runs. Blocks that are
        /// sparse or have BlockId 0 are skipped. The first such record decides the result. The
        /// cluster size is chosen by testing where the $MFTMirr would land, and the $Bitmap length
        /// gives the cluster count.
        /// </summary>
        private static MftInfo InspectNtfs(BlockGroup group, uint blockSize, Func<long, byte[]> read)
        {
            ScanContext context = default;
            context.BlockSize = blockSize;
            context.Reader = read;
            long volume = group.Blocks.Length;
            // Search order: blocks from 3 GiB to 4300 MiB first, then the first 3 GiB, then from
            // 4300 MiB up to 24 GiB, each bound clamped to the group's block count.
            long firstBand = Math.Min(volume, 3221225472L / context.BlockSize);
            long secondBand = Math.Min(volume, 4508876800L / context.BlockSize);
            using IEnumerator<long> enumerator = EnumerateRange(firstBand, secondBand)
                .Concat(EnumerateRange(0, firstBand))
                .Concat(EnumerateRange(secondBand, Math.Min(volume, 25769803776L / context.BlockSize)))
                .GetEnumerator();
            while (enumerator.MoveNext())
            {
                ScanOffset cursor = default;
                cursor.Block = enumerator.Current;
                if (group.Blocks[cursor.Block].Sparse || group.Blocks[cursor.Block].BlockId == 0)
                {
                    continue;
                }

                RecordBuffer buffer = default;
                buffer.Data = context.Reader(cursor.Block);
                if (buffer.Data == null)
                {
                    continue;
                }

                for (int position = 0; position + 1024 <= buffer.Data.Length; position += 1024)
                {
                    if (!buffer.Data.AsSpan(position, 4).SequenceEqual("FILE"u8) || BinaryPrimitives.ReadUInt32LittleEndian(buffer.Data.AsSpan(position + 44)) != 0)
                    {
                        continue;
                    }

                    RecordStart record = default;
                    byte[] liveBytes = ApplyFixups(buffer.Data.AsSpan(position, 1024));
                    if (liveBytes == null || liveBytes.AsSpan().IndexOf(Encoding.Unicode.GetBytes(StringTable.Text54())) < 0)
                    {
                        continue;
                    }

                    List<(long Start, long Length)> runs = ReadDataRuns(liveBytes);
                    if (runs == null || runs.Count == 0)
                    {
                        continue;
                    }

                    record.Start = cursor.Block * context.BlockSize + position;
                    // Records 1 and 6 of the $MFT are the $MFTMirr and $Bitmap records; either may
                    // be null when unreadable.
                    byte[] mirrorRecord = ReadMftRecord(1, ref context, ref cursor, ref buffer, ref record);
                    List<(long Start, long Length)> mirrorRuns = mirrorRecord != null ? ReadDataRuns(mirrorRecord) : null;
                    long mirrorLcn = mirrorRuns != null && mirrorRuns.Count > 0 ? mirrorRuns[0].Start : 0L;
                    byte[] bitmapRecord = ReadMftRecord(6, ref context, ref cursor, ref buffer, ref record);
                    long bitmapLength = bitmapRecord != null ? DataLength(bitmapRecord) : 0L;
                    // A $Bitmap length over 256 MiB or below zero is treated as unknown, which
                    // leaves TotalClusters at 0.
                    if (bitmapLength < 0L || bitmapLength > 268435456L)
                    {
                        bitmapLength = 0L;
                    }
                    // Cluster sizes are tried in this order. A size fits when the implied volume
                    // start is sector aligned and the $MFTMirr's first cluster, at that size,
                    // holds a FILE record numbered 0. With the $MFT at group byte 3 GiB and first
                    // cluster 786432, 4096 gives start 0, and a mirror at cluster 2 is checked at
                    // byte 8192.
                    foreach (long probe in new[] { 4096L, 8192L, 16384L, 32768L, 65536L, 2048L, 1024L, 512L })
                    {
                        long start = record.Start - runs[0].Start * probe;
                        if (start % 512 != 0)
                        {
                            continue;
                        }

                        bool plausible = false;
                        if (mirrorLcn > 0 && start + mirrorLcn * probe >= 0)
                        {
                            long candidate = start + mirrorLcn * probe;
                            byte[] candidateBytes = candidate / context.BlockSize < volume ? context.Reader(candidate / context.BlockSize) : null;
                            plausible = candidateBytes != null && (int)(candidate % context.BlockSize) + 1024 <= candidateBytes.Length && candidateBytes.AsSpan((int)(candidate % context.BlockSize), 4).SequenceEqual("FILE"u8) && BinaryPrimitives.ReadUInt32LittleEndian(candidateBytes.AsSpan((int)(candidate % context.BlockSize) + 44)) == 0;
                        }

                        // 4096 is also accepted without the mirror check when it puts the volume
                        // start before the group, the case RebuildMftLayout handles by moving
                        // groups; when no size fits, 4096 is used anyway.
                        if (plausible || (probe == 4096 && start < 0))
                        {
                            // The serial is the first eight bytes of the MD5 of the fixed-up
                            // record, read little-endian.
                            return new MftInfo(record.Start, runs[0].Start, probe, mirrorLcn, bitmapLength * 8, BinaryPrimitives.ReadUInt64LittleEndian(MD5.HashData(liveBytes)), runs) { BitmapRecord = bitmapRecord };
                        }
                    }

                    return new MftInfo(record.Start, runs[0].Start, 4096, mirrorLcn, bitmapLength * 8, BinaryPrimitives.ReadUInt64LittleEndian(MD5.HashData(liveBytes)), runs) { BitmapRecord = bitmapRecord };
                }
            }

            return null;
        }

        /// <summary>
        /// Writes NTFS structures for the volume at group byte from, each only into a block
        /// IsFreeBlock finds free. These are a boot sector at the volume start and an MBR in block
        /// 0 listing this volume and up to three found after it. A backup boot sector goes in the
        /// volume's last sector. The group is first extended when the volume reaches past its end,
        /// and one message sums up the location, cluster size, size and what was written.
        /// </summary>
        private static void RestoreBootSectors(ArchiveManifest archive, BlockGroup source, uint blockSize, MftInfo info, long from, Func<long, byte[]> read)
        {
            BootWriter context = default;
            context.Volume = source;
            context.Reader = read;
            context.Output = archive;
            if (from < 0)
            {
                context.Output.GetMessages().Add(StringTable.Text55());
                return;
            }

            long sectorsPerCluster = info.ClusterSize / 512;
            long volumeSize = (long)context.Volume.GetSize();
            // Without a cluster count the volume is taken to fill the group, less one sector. The
            // volume spans sectors + 1 sectors, the last holding the backup boot sector: 262144
            // clusters of 4096 bytes give 2097152 sectors and an end 1 GiB + 512 bytes past from.
            long sectors = info.TotalClusters > 0 ? info.TotalClusters * sectorsPerCluster : (volumeSize - from) / 512 - 1;
            long volumeEnd = from + (sectors + 1) * 512;
            // Extension happens only when the block count fits in an array; the added entries get
            // the same (true, 0, empty) value BuildLayerTable uses for unmapped blocks.
            if (volumeEnd > volumeSize && (volumeEnd + blockSize - 1) / blockSize <= Array.MaxLength)
            {
                long blockCount = (volumeEnd + blockSize - 1) / blockSize;
                BlockRef[] blocks = new BlockRef[blockCount];
                Array.Copy(context.Volume.Blocks, blocks, context.Volume.Blocks.Length);
                for (long slot = context.Volume.Blocks.Length; slot < blockCount; slot++)
                {
                    blocks[slot] = new BlockRef(true, 0, []);
                }

                context.Volume.Blocks = blocks;
                context.Volume.SetSize((ulong)blockCount * blockSize);
            }

            context.WrittenCount = 0;
            // Boot sector fields by byte: jump at 0, name at 3, 512 bytes per sector at 11,
            // sectors per cluster at 13, media byte at 21, geometry 63 and 255 at 24 and 26, and
            // hidden sectors, the volume's start sector, at 28. Total sectors go at 40, $MFT and
            // $MFTMirr clusters at 48 and 56, record and index sizes at 64 and 68, the serial at
            // 72, and 55 AA at 510.
            byte[] boot = new byte[512];
            new byte[] { 235, 82, 144 }.CopyTo(boot, 0);
            "NTFS    "u8.CopyTo(boot.AsSpan(3));
            BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(11), 512);
            // A cluster of more than 128 sectors, above 64 KiB, is written as 0 here.
            boot[13] = (byte)(sectorsPerCluster <= 128 ? sectorsPerCluster : 0);
            boot[21] = 248;
            BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(24), 63);
            BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(26), 255);
            BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(28), (uint)Math.Min(from / 512, uint.MaxValue));
            BinaryPrimitives.WriteUInt32LittleEndian(boot.AsSpan(36), 8388736);
            BinaryPrimitives.WriteInt64LittleEndian(boot.AsSpan(40), sectors);
            BinaryPrimitives.WriteInt64LittleEndian(boot.AsSpan(48), info.FirstLcn);
            // Without a known $MFTMirr cluster, the volume's middle cluster is used: 2097152
            // sectors at 8 per cluster give 131072.
            BinaryPrimitives.WriteInt64LittleEndian(boot.AsSpan(56), info.MirrorLcn > 0 ? info.MirrorLcn : sectors / sectorsPerCluster / 2);
            // As a signed byte per NTFS, 246 is -10, meaning 2^10 = 1024 bytes per record, and is
            // used when a cluster exceeds 1 KiB; a 512-byte cluster gives 2 clusters per record.
            // Byte 68 works the same way for 4096-byte index buffers, with 244 standing for -12.
            boot[64] = info.ClusterSize > 1024 ? (byte)246 : (byte)(1024 / info.ClusterSize);
            boot[68] = info.ClusterSize > 4096 ? (byte)244 : (byte)(4096 / info.ClusterSize);
            BinaryPrimitives.WriteUInt64LittleEndian(boot.AsSpan(72), info.Serial);
            boot[510] = 85;
            boot[511] = 170;
            // Block that holds the boot sector: from = 3 MiB with 1 MiB blocks puts it in block 3
            // at offset 0.
            long bootSlot = from / blockSize;
            bool restored = false;
            // Only a block that holds no data is written; block 0 is left to the partition table
            // step, unless the volume itself starts at offset 0 and the disk has no table.
            if (IsFreeBlock(bootSlot, ref context) && (bootSlot != 0 || from == 0))
            {
                byte[] block = new byte[blockSize];
                boot.CopyTo(block, (int)(from % blockSize));
                WriteBlock(bootSlot, block, ref context);
                restored = true;
            }

            bool partitioned = false;
            List<string> partitions = [];
            // The partition table needs a volume after sector 0, block 0 free and the start and
            // length to fit uint32 sector fields.
            if (from > 0 && IsFreeBlock(0, ref context) && from / 512 <= uint.MaxValue && sectors + 1 <= uint.MaxValue)
            {
                // The MBR gets the serial's low 32 bits as disk signature at 440, four 16-byte
                // entries from 446, and 55 AA at 510. Each entry has type 7, CHS fields of 254 and
                // 255, and its LBA start and sector count at 8 and 12; the count includes the
                // backup sector.
                byte[] block = new byte[blockSize];
                BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(440), (uint)info.Serial);
                Span<byte> table = block.AsSpan(446, 16);
                table[1] = 254;
                table[2] = table[3] = 255;
                table[4] = 7;
                table[5] = 254;
                table[6] = table[7] = 255;
                BinaryPrimitives.WriteUInt32LittleEndian(table[8..], (uint)(from / 512));
                BinaryPrimitives.WriteUInt32LittleEndian(table[12..], (uint)(sectors + 1));
                block[510] = 85;
                block[511] = 170;
                // When the volume starts inside block 0, its boot sector is placed in this same
                // block at byte from, because block 0 is written whole below.
                if (bootSlot == 0)
                {
                    boot.CopyTo(block, (int)from);
                    restored = true;
                }

                long volume = from + (sectors + 1) * 512;
                // Entries 1 to 3 come from further NTFS volumes. Starting at the first 1 MiB
                // boundary at or after the previous volume's end, up to 2048 boundaries (2 GiB)
                // are probed, skipping sparse or BlockId 0 blocks, for a boot sector with the NTFS
                // name and 55 AA. The first one found fills the entry, and a search that finds
                // nothing ends the table.
                for (int entryIndex = 1; entryIndex < 4; entryIndex++)
                {
                    long candidateStart = -1;
                    long candidateLength = 0;
                    for (long backup = volume + 1048575 & -1048576, probe = 0; probe < 2048 && backup + 512 <= (long)context.Volume.GetSize(); backup += 1048576, probe++)
                    {
                        long slot = backup / blockSize;
                        if (context.Volume.Blocks[slot].Sparse || context.Volume.Blocks[slot].BlockId == 0)
                        {
                            continue;
                        }

                        byte[] bytes = context.Reader(slot);
                        if (bytes != null && (int)(backup % blockSize) + 512 <= bytes.Length)
                        {
                            Span<byte> candidate = bytes.AsSpan((int)(backup % blockSize), 512);
                            if (candidate.Slice(3, 8).SequenceEqual("NTFS    "u8) && candidate[510] == 85 && candidate[511] == 170)
                            {
                                candidateStart = backup;
                                candidateLength = BinaryPrimitives.ReadInt64LittleEndian(candidate[40..]);
                                break;
                            }
                        }
                    }

                    if (candidateStart < 0 || candidateLength <= 0 || candidateStart / 512 > uint.MaxValue || candidateLength + 1 > uint.MaxValue)
                    {
                        break;
                    }

                    Span<byte> entry = block.AsSpan(446 + 16 * entryIndex, 16);
                    entry[1] = 254;
                    entry[2] = entry[3] = 255;
                    entry[4] = 7;
                    entry[5] = 254;
                    entry[6] = entry[7] = 255;
                    BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], (uint)(candidateStart / 512));
                    BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], (uint)(candidateLength + 1));
                    partitions.Add(string.Concat(
                        (candidateStart / 1073741824.0).ToString(StringTable.Text56()),
                        StringTable.Text57(),
                        (candidateLength / 2 / 1048576.0).ToString(StringTable.Text56()),
                        StringTable.Text58()));
                    // The next search starts after this volume, its backup sector included.
                    volume = candidateStart + (candidateLength + 1) * 512;
                }

                WriteBlock(0, block, ref context);
                partitioned = true;
            }

            // The backup goes in the volume's last sector, from + sectors × 512, when that block
            // exists, is free, and is neither the boot sector's block nor block 0, since each
            // write supplies a whole zero-filled block.
            long backupSlot = (from + sectors * 512) / blockSize;
            if (backupSlot >= 0 && backupSlot < context.Volume.Blocks.Length && IsFreeBlock(backupSlot, ref context) && backupSlot != bootSlot && backupSlot != 0)
            {
                byte[] block = new byte[blockSize];
                boot.CopyTo(block, (int)((from + sectors * 512) % blockSize));
                WriteBlock(backupSlot, block, ref context);
            }

            string summary = string.Concat(
                StringTable.Text59(),
                (info.DiskOffset / 1073741824.0).ToString(StringTable.Text60()),
                StringTable.Text61(),
                (from / 1048576.0).ToString(StringTable.Text40()),
                StringTable.Text62(),
                (info.ClusterSize / 1024).ToString(),
                StringTable.Text63(),
                (sectors / 2 / 1048576.0).ToString(StringTable.Text56()),
                StringTable.Text64());
            // The texts are chosen by whether the boot sector and the table were written and how
            // many further partitions were found.
            string bootText = restored ? StringTable.Text66() : StringTable.Text65();
            string tableText;
            if (!partitioned)
            {
                tableText = StringTable.Text1();
            }
            else
            {
                string partitionText = partitions.Count <= 0
                    ? StringTable.Text68()
                    : string.Concat(StringTable.Text69(), partitions.Count.ToString(), StringTable.Text70(), string.Join(StringTable.Text71(), partitions), StringTable.Text72());
                tableText = string.Concat(StringTable.Text67(), partitionText);
            }

            context.Output.GetMessages().Add(string.Concat(summary, bootText, tableText, StringTable.Text73()));
        }

        /// <summary>
        /// Returns a fixed-up copy of a 1024-byte FILE record and leaves the input unchanged. Only
        /// records with three update-sequence entries are accepted: the sequence number plus one
        /// saved pair per 512-byte sector. The last two bytes of each sector, 510-511 and
        /// 1022-1023, must equal the sequence number and are replaced with the saved pair; a
        /// mismatch gives null.
        /// </summary>
        private static byte[] ApplyFixups(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length < 1024 || !bytes[..4].SequenceEqual("FILE"u8))
            {
                return null;
            }

            byte[] content = bytes[..1024].ToArray();
            int sequenceOffset = BinaryPrimitives.ReadUInt16LittleEndian(content.AsSpan(4));
            int sequenceCount = BinaryPrimitives.ReadUInt16LittleEndian(content.AsSpan(6));
            if (sequenceCount != 3 || sequenceOffset + 6 > 1024)
            {
                return null;
            }

            for (int sector = 1; sector < sequenceCount; sector++)
            {
                if (content[sector * 512 - 2] != content[sequenceOffset] || content[sector * 512 - 1] != content[sequenceOffset + 1])
                {
                    return null;
                }

                content[sector * 512 - 2] = content[sequenceOffset + 2 * sector];
                content[sector * 512 - 1] = content[sequenceOffset + 2 * sector + 1];
            }

            return content;
        }

        // Offset of the unnamed $DATA attribute; -1 when the record has none.
        private static int FindDataAttribute(byte[] record)
        {
            // Attributes are walked from the first-attribute offset at byte 20 by each attribute's
            // length. The 0xFFFFFFFF end marker, a length of zero or less, or an attribute running
            // past 1024 bytes ends the walk. Type 128 with a zero name length at byte 9 is the
            // unnamed $DATA.
            int position = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(20));
            while (position + 16 <= 1024)
            {
                uint type = BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(position));
                int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(position + 4));
                if (type == uint.MaxValue || length <= 0 || position + length > 1024)
                {
                    return -1;
                }

                if (type == 128 && record[position + 9] == 0)
                {
                    return position;
                }

                position += length;
            }

            return -1;
        }

        // Data runs of the unnamed $DATA attribute as (cluster number, length in clusters).
        private static List<(long Start, long Length)> ReadDataRuns(byte[] record)
        {
            int attribute = FindDataAttribute(record);
            if (attribute < 0 || record[attribute + 8] != 1)
            {
                return null;
            }

            // Non-resident only; the run list starts at the offset stored at attribute + 32. Each
            // run's header byte gives the size of its length field in the low nibble and of a
            // signed cluster delta in the high nibble. 21 10 00 04 gives 16 clusters at cluster
            // 1024, and a following 11 08 F0 gives 8 clusters at 1024 - 16 = 1008.
            int position = attribute + BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(attribute + 32));
            List<(long, long)> list = [];
            long offset = 0;
            while (position < 1024 && record[position] != 0)
            {
                int clusterLenSize = record[position] & 0x0F, clusterOffSize = record[position] >> 4;
                if (clusterLenSize == 0 || clusterLenSize > 8 || clusterOffSize > 8 || position + 1 + clusterLenSize + clusterOffSize > 1024)
                {
                    // A malformed header ends decoding; runs read so far are kept, or null when
                    // there are none.
                    return list.Count > 0 ? list : null;
                }

                long length = 0, delta = 0;
                for (int index = 0; index < clusterLenSize; index++)
                {
                    length |= (long)record[position + 1 + index] << 8 * index;
                }

                for (int index = 0; index < clusterOffSize; index++)
                {
                    delta |= (long)record[position + 1 + clusterLenSize + index] << 8 * index;
                }

                // Sign-extends the delta from its highest byte, so F0 becomes -16.
                if (clusterOffSize > 0 && (record[position + clusterLenSize + clusterOffSize] & 0x80) != 0)
                {
                    delta |= -1L << 8 * clusterOffSize;
                }

                offset += delta;
                // A run with no offset field, sparse in NTFS, is left out of the list and does not
                // change the running cluster.
                if (clusterOffSize > 0)
                {
                    list.Add((offset, length));
                }

                position += 1 + clusterLenSize + clusterOffSize;
            }

            return list;
        }

        /// <summary>
        /// Value length of the unnamed $DATA: the 32-bit length at attribute + 16 when resident,
        /// the 64-bit real size at attribute + 48 when not, and 0 when there is no such attribute.
        /// </summary>
        private static long DataLength(byte[] record)
        {
            int attribute = FindDataAttribute(record);
            if (attribute < 0)
            {
                return 0;
            }

            return record[attribute + 8] != 1 ? BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(attribute + 16)) : BinaryPrimitives.ReadInt64LittleEndian(record.AsSpan(attribute + 48));
        }

        /// <summary>
        /// Index block test: the first uint32 is one of five record sizes, the same value starts
        /// the second 46-byte entry, and both flag bytes, at 4 and 50, are 0 or 1. FindScanWindow
        /// checks the third entry's size instead of the second flag.
        /// </summary>
        internal static bool IsIndexBlock(ReadOnlySpan<byte> bytes)
        {
            if (bytes.IsEmpty)
            {
                return false;
            }

            uint format = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
            return (format is 262144 or 524288 or 1048576 or 4194304 or 8388608) && BinaryPrimitives.ReadUInt32LittleEndian(bytes[46..]) == format && bytes[4] <= 1 && !(bytes[50] > 1);
        }

        /// <summary>
        /// Turns a token (key &lt;&lt; 32) | index into the offset of that slot in the cursor's run
        /// set, header + 4096 × (index + 1). With key 5's header at H and length 64, (5 &lt;&lt;
        /// 32) | 3 gives H + 16384. A token of zero or less, an unknown key or an index not below
        /// the run length gives -1.
        /// </summary>
        private static long ResolveToken(long token, ref RunSetCursor cursor)
        {
            if (token <= 0 || !cursor.RunSet.RunStarts.TryGetValue(token >> 32, out long start) || (token & 0xFFFFFFFF) >= cursor.RunSet.RunLengths[token >> 32])
            {
                return -1;
            }

            return start + slotSize * ((token & 0xFFFFFFFF) + 1);
        }

        /// <summary>
        /// Fraction of the slot's 1088 blocks where the $Bitmap and the group agree. A block counts
        /// as used on disk when a sampled bitmap byte, one per eight of its clusters, is nonzero,
        /// and as stored when the group's current block is not sparse. Blocks before the volume or
        /// past TotalClusters are skipped, which keeps the bitmap index below TotalClusters / 8;
        /// fewer than 64 counted blocks give -1.
        /// </summary>
        private static double ScoreAlignment(int group, int slot, ref MftLayoutState state)
        {
            int exact = 0;
            int populated = 0;
            int clustersPerBlock = (int)(state.BlockSize / state.Info.ClusterSize);
            for (int index = 0; index < slotsPerGroup; index++)
            {
                // Volume byte this block would hold if the group sat at slot.
                long start = slot * state.SlotSpan + index * state.BlockSize - state.BaseOffset;
                long cluster = start / state.Info.ClusterSize;
                if (start < 0 || cluster + clustersPerBlock > state.Info.TotalClusters)
                {
                    continue;
                }

                bool occupied = false;
                for (int candidate = 0; candidate < clustersPerBlock && !occupied; candidate += 8)
                {
                    occupied = state.BitmapBytes[(cluster + candidate) >> 3] != 0;
                }

                // The group's blocks are read at its current position, first + group.
                bool stored = !state.Volume.Blocks[(state.FirstSlot + group) * 1088L + index].Sparse;
                populated++;
                if (occupied == stored)
                {
                    exact++;
                }
            }

            return populated < 64 ? -1 : (double)exact / populated;
        }

        /// <summary>
        /// Caches up to 32 blocks; when full, the whole cache is emptied instead of one entry being
        /// evicted. Null results are cached as well, so a missing block is not read again until the
        /// next clear.
        /// </summary>
        private static byte[] ReadCachedBlock(long slot, ref MftLayoutState state)
        {
            if (!state.BlockCache.TryGetValue(slot, out byte[] bytes))
            {
                if (state.BlockCache.Count >= 32)
                {
                    state.BlockCache.Clear();
                }

                state.BlockCache[slot] = bytes = state.Reader(slot);
            }

            return bytes;
        }

        /// <summary>
        /// Tests slot as a home for the group. File starts that fall inside the slot are mapped to
        /// the same block and offset in the group's current blocks, and their first bytes are
        /// checked with HasFileSignature. Fewer than 8 starts give (0, 0). Otherwise every step-th
        /// start is read, step being count / 48 but at least 1, until 16 have been read, and 8
        /// reads without a hit stop early; 120 starts give a step of 2.
        /// </summary>
        private static (int Score, int Sample) SampleSignatures(int group, int slot, ref MftLayoutState state)
        {
            long expected = slot * state.SlotSpan;
            int from = LowerBound(state.Candidates, expected);
            int to = LowerBound(state.Candidates, expected + state.SlotSpan);
            if (to - from < 8)
            {
                return (0, 0);
            }

            int step = Math.Max(1, (to - from) / 48);
            int score = 0;
            int sample = 0;
            for (int index = from; index < to && sample < 16; index += step)
            {
                long physical = state.Candidates[index];
                // The block index within the slot is (physical - expected) / block size, and
                // because expected is a multiple of the block size, the in-block offset is
                // physical % block size.
                byte[] bytes = ReadCachedBlock((state.FirstSlot + group) * 1088L + (physical - expected) / state.BlockSize, ref state);
                int relative = (int)(physical % state.BlockSize);
                if (bytes == null || relative + 8 > bytes.Length)
                {
                    continue;
                }

                sample++;
                if (HasFileSignature(bytes.AsSpan(relative, 8)))
                {
                    score++;
                }

                if (sample >= 8 && score == 0)
                {
                    break;
                }
            }

            return (score, sample);
        }

        /// <summary>
        /// Reads 1024-byte record number index counted from the record at record.Start, reusing the
        /// block already in buffer when the record lies there. A record crossing the block end, a
        /// failed read or a failed fixup gives null.
        /// </summary>
        private static byte[] ReadMftRecord(int index, ref ScanContext context, ref ScanOffset cursor, ref RecordBuffer buffer, ref RecordStart record)
        {
            long position = record.Start + index * 1024L;
            byte[] bytes = position / context.BlockSize == cursor.Block ? buffer.Data : context.Reader(position / context.BlockSize);
            if (bytes != null && (int)(position % context.BlockSize) + 1024 <= bytes.Length)
            {
                return ApplyFixups(bytes.AsSpan((int)(position % context.BlockSize), 1024));
            }

            return null;
        }

        /// <summary>
        /// Lazily yields start through end - 1; InspectNtfs joins three such ranges to set its
        /// search order.
        /// </summary>
        internal static IEnumerable<long> EnumerateRange(long start, long end)
        {
            for (long value = start; value < end; value++)
            {
                yield return value;
            }
        }

        /// <summary>
        /// A block counts as free when it is sparse, has BlockId 0, or reads as null.
        /// </summary>
        private static bool IsFreeBlock(long slot, ref BootWriter context)
        {
            return context.Volume.Blocks[slot].Sparse || context.Volume.Blocks[slot].BlockId == 0 || context.Reader(slot) == null;
        }

        /// <summary>
        /// One candidate set with at most one run per key; Score, the total of index blocks in its
        /// accepted rows, decides which set is selected.
        /// </summary>
        private sealed class RunSet
        {
            public long Score;
            /// <summary>
            /// Key to header offset and key to number of data slots; Rows maps a row token to its
            /// index-block offsets.
            /// </summary>
            public readonly Dictionary<long, long> RunStarts = [];
            public readonly Dictionary<long, int> RunLengths = [];
            public readonly Dictionary<long, long[]> Rows = [];
        }

        /// <summary>
        /// DiskOffset is the group byte of the $MFT record and FirstLcn its first cluster.
        /// TotalClusters is eight per $Bitmap byte, 0 when unknown; Runs holds the $MFT data runs
        /// and BitmapRecord the fixed-up $Bitmap record or null.
        /// </summary>
        private sealed record MftInfo(long DiskOffset, long FirstLcn, long ClusterSize, long MirrorLcn, long TotalClusters, ulong Serial, List<(long Start, long Length)> Runs)
        {
            public byte[] BitmapRecord { get; init; }
        }

        /// <summary>
        /// Holds the results of Rebuild's passes in order and stays reachable through Factory;
        /// BuildLayerTable and the slot helpers need Selected, the row sets, Chains, DigestIndex
        /// and ReserveSlots already filled.
        /// </summary>
        private sealed class RebuildState
        {
            public long WindowStart;
            public long WindowEnd;
            public byte[] WindowBytes;
            public RunSet Selected;
            public HashSet<long> ChainedRows;
            public HashSet<long> SingleRows;
            public long FirstChainToken;
            public long MinRowToken;
            public HashSet<long> IndexBlocks;
            public List<long> OrphanRows;
            public SortedDictionary<long, List<(long, long)>> Chains;
            public ArchiveManifest Output;
            public uint RecordSize;
            public Dictionary<UInt128, int> DigestIndex;
            public List<long> ReserveSlots;

            internal ReadOnlySpan<byte> ReadBlock(long offset)
            {
                // Slot at an absolute source offset from the window; any part outside gives an
                // empty span, which callers test with IsEmpty and which ReadRunLength and
                // IsIndexBlock reject.
                return offset < WindowStart || offset + slotSize > WindowEnd ? default : WindowBytes.AsSpan((int)(offset - WindowStart), slotSize);
            }

            /// <summary>
            /// Inverse of ResolveToken: offset H + 12288 in run 5 at H gives (5 &lt;&lt; 32) | 2.
            /// The header itself and offsets outside every run give -1.
            /// </summary>
            internal long FindSlotToken(long offset)
            {
                foreach (KeyValuePair<long, long> item in Selected.RunStarts)
                {
                    item.Deconstruct(out long start, out long runOffset);
                    if (offset > runOffset && offset <= runOffset + 4096L * Selected.RunLengths[start])
                    {
                        return start << 32 | (uint)((offset - runOffset) / slotSize - 1L);
                    }
                }

                return -1;
            }

            internal IEnumerable<long> EnumerateSlots()
            {
                // Yields each data slot of the selected set, runs in key order and slots in index
                // order, without headers.
                foreach (KeyValuePair<long, long> item in Selected.RunStarts.OrderBy(p => p.Key))
                {
                    item.Deconstruct(out long start, out long runOffset);
                    for (int slot = 0; slot < Selected.RunLengths[start]; slot++)
                    {
                        yield return runOffset + 4096L * (slot + 1);
                    }
                }
            }

            internal bool IsOrphanRow(long key)
            {
                // With no chains FirstChainToken is long.MaxValue, so each row outside SingleRows
                // is an orphan.
                return !ChainedRows.Contains(key) && !SingleRows.Contains(key) && key < FirstChainToken;
            }

            internal bool IsReserveSlot(long offset)
            {
                return FindSlotToken(offset) < MinRowToken && !IndexBlocks.Contains(offset) && IsIndexBlock(ReadBlock(offset));
            }

            /// <summary>
            /// Lays out group slots of 1088 virtual blocks each: first the pre-chain area with the
            /// orphan rows, then each chain's entries in chain order. Row slots are filled from
            /// their index blocks through ApplyRecord, and reserve slots fill the group before
            /// first. Each call stores the orphan count, the pre-chain slot count and the mapping
            /// totals in Output, and sizes the result as blocks × RecordSize.
            /// </summary>
            internal BlockGroup BuildLayerTable(int first, int[] placements)
            {
                LayerTable map = default;
                // The area needs first + orphans slots, or the highest placement + 1 when larger;
                // with chains it is rounded up to a multiple of 170, so 200 becomes 340.
                int needed = Math.Max(first + OrphanRows.Count, placements != null && placements.Length > 0 ? placements.Max() + 1 : 0);
                int batches = Chains.Count > 0 ? (needed + chainEntriesPerSlot - 1) / chainEntriesPerSlot : 0;
                int preChainSlots = Chains.Count > 0 ? batches * chainEntriesPerSlot : needed;
                List<(long, long)> slots = new(preChainSlots + Chains.Count * chainEntriesPerSlot);
                for (int slot = 0; slot < preChainSlots; slot++)
                {
                    slots.Add((-1, 0));
                }

                for (int slot = 0; slot < OrphanRows.Count; slot++)
                {
                    // Orphan i goes to placements[i] when a map is given, or to first + i, and
                    // covers a whole group; a placement outside the area is dropped.
                    int layerSlot = placements != null ? placements[slot] : first + slot;
                    if (layerSlot >= 0 && layerSlot < preChainSlots)
                    {
                        slots[layerSlot] = (OrphanRows[slot], 1088L);
                    }
                }

                Output.SetOrphanCount(OrphanRows.Count);
                Output.SetPreChainSlotCount(preChainSlots);
                // Each chain entry becomes one slot: a filler (-1, 0) stays unmapped and a row
                // slot maps count blocks.
                foreach (List<(long, long)> batch in Chains.Values)
                {
                    slots.AddRange(batch);
                }

                map.Blocks = new BlockRef[slots.Count * 1088L];
                // Blocks not set below keep this unmapped value.
                Array.Fill(map.Blocks, new BlockRef(true, 0, []));
                map.ReferencedCount = 0;
                map.MissingCount = 0;
                for (int slot = 0; slot < slots.Count; slot++)
                {
                    if (slots[slot].Item1 != -1)
                    {
                        long[] runs = Selected.Rows[slots[slot].Item1];
                        // Position p of a row is entry p % 89 of index block p / 89, bounded by
                        // count and by 89 per index block: p = 200 is entry 22, bytes 1012 to
                        // 1057, of the third index block.
                        for (long limit = Math.Min(slots[slot].Item2, runs.Length * 89L), position = 0; position < limit; position++)
                        {
                            ApplyRecord(ReadBlock(runs[position / mappingEntriesPerBlock]).Slice((int)(position % mappingEntriesPerBlock) * mappingEntrySize, mappingEntrySize), slot * 1088L + position, ref map);
                        }
                    }
                }

                // Reserve slots fill group first - 1 up to its end. At most the last 13 are used,
                // and each missing one is replaced at the start by 89 missing entries. With 2
                // reserve slots, 979 entries are marked missing, the first slot maps 979 to 1067
                // and the second 1068 to 1087; its remaining entries fall past 1088 and are
                // dropped.
                if (first > 0 && ReserveSlots.Count > 0)
                {
                    int capacity = 13;
                    int count = Math.Min(ReserveSlots.Count, capacity);
                    int padding = capacity - count;
                    long virtualBlock = (first - 1) * 1088L;
                    for (long index = 0; index < padding * 89L; index++)
                    {
                        map.Blocks[virtualBlock + index] = new BlockRef(false, 0, new byte[16]);
                        map.MissingCount++;
                    }

                    for (int entryIndex = 0; entryIndex < count; entryIndex++)
                    {
                        for (int slot = 0; slot < mappingEntriesPerBlock; slot++)
                        {
                            long index = (padding + entryIndex) * 89L + slot;
                            if (index < slotsPerGroup)
                            {
                                ApplyRecord(ReadBlock(ReserveSlots[ReserveSlots.Count - count + entryIndex]).Slice(slot * mappingEntrySize, mappingEntrySize), virtualBlock + index, ref map);
                            }
                        }
                    }
                }

                Output.SetReferencedCount(map.ReferencedCount);
                Output.SetMissingCount(map.MissingCount);
                BlockGroup result = new() { Name = StringTable.Text258(), Blocks = map.Blocks };
                result.SetSize((ulong)map.Blocks.Length * RecordSize);
                return result;
            }

            /// <summary>
            /// Only entries whose size equals RecordSize and whose flag byte is 0 are mapped;
            /// others leave the block unmapped. A known digest points the block at its catalog
            /// entry and counts as referenced, and an unknown one points at placeholder 0 and
            /// counts as missing.
            /// </summary>
            internal void ApplyRecord(ReadOnlySpan<byte> entry, long position, ref LayerTable map)
            {
                if (BinaryPrimitives.ReadUInt32LittleEndian(entry) != RecordSize || entry[4] != 0)
                {
                    return;
                }

                byte[] digest = entry.Slice(5, 16).ToArray();
                if (DigestIndex.TryGetValue(BinaryPrimitives.ReadUInt128LittleEndian(digest), out int catalog))
                {
                    map.Blocks[position] = new BlockRef(false, (ulong)catalog, digest);
                    map.ReferencedCount++;
                    return;
                }

                map.Blocks[position] = new BlockRef(false, 0, digest);
                map.MissingCount++;
            }
        }

        /// <summary>
        /// Block array under construction, plus the referenced and missing counts copied to Output.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct LayerTable
        {
            public BlockRef[] Blocks;

            public long ReferencedCount;

            public long MissingCount;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct ScanContext
        {
            public uint BlockSize;

            public Func<long, byte[]> Reader;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct RecordBuffer
        {
            public byte[] Data;
        }

        /// <summary>
        /// Shared by RestoreBootSectors, IsFreeBlock and WriteBlock.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct BootWriter
        {
            public BlockGroup Volume;

            public Func<long, byte[]> Reader;

            public ArchiveManifest Output;

            public int WrittenCount;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct RunSetCursor
        {
            public RunSet RunSet;
        }

        /// <summary>
        /// Shared by AlignGroups and its helpers: SlotSpan is 1088 blocks in bytes, BaseOffset the
        /// volume start in the group, FirstSlot the current slot of orphan group 0, and Candidates
        /// the sorted file starts.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct MftLayoutState
        {
            public uint BlockSize;

            public MftInfo Info;

            public long SlotSpan;

            public long BaseOffset;

            public byte[] BitmapBytes;

            public BlockGroup Volume;

            public int FirstSlot;

            public Dictionary<long, byte[]> BlockCache;

            public Func<long, byte[]> Reader;

            public List<long> Candidates;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct ScanOffset
        {
            public long Block;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct RecordStart
        {
            public long Start;
        }
    }
}
