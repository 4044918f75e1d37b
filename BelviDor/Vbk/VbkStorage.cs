/*
 * Opens a backup store file, finds its header and snapshot slot copies, and then serves directory
 * entries, block tables and verified, decoded data blocks from it. OpenCore parses the header at
 * offset 0 and, if it is not sane, tries shifted views of the source. It then picks the
 * highest-version slot copy with a good CRC, falls back to an unchecked copy, and as a last resort
 * rebuilds the store through salvage. Once the store is open, metadata reads go through
 * ReadMetaBlock, which turns an encoded bank/block location into a cached 4 KiB page.
 * OpenBlockTable bounds-checks counts before it builds BlockMap chains on those pages. In salvage
 * mode the fields _salvage, _dirListing and _dirStreams take the place of the parsed tables, and
 * the lookup methods branch on them first.
 */
using System.Buffers.Binary;
using App.Localization;
using Archive;

namespace BelviDor.Vbk;

/// <summary>
/// Parse a *.vbk on top of <see cref="SourceView"/>. Metadata blocks are read on demand.
/// </summary>
public sealed partial class VbkStorage : IDisposable
{
    /// <summary>The read as the file actually shows it; <see cref="View"/> may be a
    /// shift-corrected view.</summary>
    private readonly SourceView _asFound;
    /// <summary>
    /// Opened lazily by StoreTable on first use. _storeBlockSize holds its record size: 60 bytes
    /// for IsV7 formats and 44 otherwise.
    /// </summary>
    private BlockMap? _storeBlocks;
    private int _storeBlockSize;
    /// <summary>
    /// Set only by Salvage. When it is non-null, store-block lookups, StoreCount and carved-block
    /// reads come from the rebuilt manifest instead of the slot's tables.
    /// </summary>
    private ArchiveManifest? _salvage;
    /// <summary>
    /// In salvage mode this is one synthetic root folder with a file entry per recovered group.
    /// ReadDirectory returns it as is instead of parsing.
    /// </summary>
    private List<DirEntry>? _dirListing;
    /// <summary>
    /// Keys are the synthetic entries themselves, compared by reference. When this map is present,
    /// ReadBlockTable never touches on-disk tables; entries not found in it yield no blocks.
    /// </summary>
    private Dictionary<DirEntry, BlockGroup>? _dirStreams;
    private const string LostPlaceNote = "lost (its place in the index of the backup was in the destroyed part)";

    public bool Salvaged => _salvage != null;

    /// <summary>
    /// Caches metadata pages by encoded location. The queue records insertion order, and
    /// ReadMetaBlock evicts the oldest once more than 256 pages are held. Eviction is
    /// first-in-first-out, so a cache hit does not refresh an entry.
    /// </summary>
    private readonly Dictionary<long, byte[]> _metaCache = new();
    private readonly Queue<long> _metaCacheOrder = new();

    /// <summary>
    /// Only stores its arguments; all parsing and validation happen in OpenCore or Salvage before
    /// this is called.
    /// </summary>
    private VbkStorage(SourceView asFound, SourceView view, StorageHeader header, SnapshotSlot slot,
        IReadOnlyList<SnapshotSlot> allSlots, List<string> repairs, List<string> notes, bool headerAssumed)
    {
        _asFound = asFound;
        View = view;
        Header = header;
        Slot = slot;
        AllSlots = allSlots;
        Repairs = repairs;
        Notes = notes;
        HeaderAssumed = headerAssumed;
    }

    public string Path => View.Path;
    public SourceView View { get; }
    public StorageHeader Header { get; }
    /// <summary>True when no sane header was read and the built-in defaults were assumed.</summary>
    public bool HeaderAssumed { get; }
    public SnapshotSlot Slot { get; }
    public IReadOnlyList<SnapshotSlot> AllSlots { get; }
    public IReadOnlyList<string> Repairs { get; }
    public IReadOnlyList<string> Notes { get; }

    public uint FormatVersion => Header.FormatVersion;
    public uint BlockSize => Header.BlockSize;
    /// <summary>
    /// Selects the wider record layouts throughout: 60 vs 44, 46 vs 30 and 53 vs 37 bytes. For
    /// example, format 8 is false and format 12 is true.
    /// </summary>
    public bool IsV7 => FormatVersion is 7 or 0x10008 || FormatVersion >= 9;
    /// <summary>
    /// 0x10008 is numerically above 12, so it is excluded explicitly. This flag decides whether
    /// OpenBlockTable builds an indirect chain or a plain chain.
    /// </summary>
    public bool UsesMetaVector2 => FormatVersion >= 12 && FormatVersion != 0x10008;

    /// <summary>
    /// If OpenCore throws, the view is disposed before the exception is rethrown. On success the
    /// view belongs to the storage object, and its Dispose releases it.
    /// </summary>
    public static VbkStorage Open(string path)
    {
        var view = SourceView.Open(path);
        try { return OpenCore(view); }
        catch { view.Dispose(); throw; }
    }

    private static VbkStorage OpenCore(SourceView asRead)
    {
        if (asRead.PhysicalSize == 0) throw new VbkFormatException(VbkOpenFailure.EmptyFile, StringTable.Text83());

        var repairs = new List<string>();
        var notes = new List<string>();
        SourceView view = asRead;
        var header = StorageHeader.Parse(view.Read(0, 320));

        if (!header.Sane)
        {
            // Shifts run from -64 up to 64, skipping 0, so -64 is tried before -1. The loop
            // condition ends the search at the first shift whose 320-byte header parses as sane.
            for (int d = -64; d <= 64 && !header.Sane; d++)
            {
                if (d == 0) continue;
                var shifted = asRead.WithShift(0x10, d);
                var h2 = StorageHeader.Parse(shifted.Read(0, 320));
                if (!h2.Sane) continue;
                view = shifted;
                header = h2;
                repairs.Add(StringTable.Text84() + d.ToString(StringTable.Text85()) + StringTable.Text86());
            }
        }

        var candidates = FindSlots(view);
        var valid = candidates.Where(c => c.CrcOk).ToList();
        if (valid.Count == 0)
        {
            // Deltas are applied on top of any shift already chosen, in the order 1, -1, 2, -2, …,
            // 512, -512, so smaller corrections win. The header is replaced only if it is also
            // sane at the new shift.
            foreach (int d in Enumerable.Range(1, 512).SelectMany(c => new[] { c, -c }))
            {
                var shifted = asRead.WithShift(0x10, view.Delta + d);
                var cs = FindSlots(shifted);
                var v = cs.Where(c => c.CrcOk).ToList();
                if (v.Count == 0) continue;
                view = shifted;
                candidates = cs;
                valid = v;
                var h2 = StorageHeader.Parse(shifted.Read(0, 320));
                if (h2.Sane) header = h2;
                repairs.Add(StringTable.Text87() + Math.Abs(view.Delta) + StringTable.Text88()
                    + (view.Delta > 0 ? StringTable.Text90() : StringTable.Text89()) + StringTable.Text91()
                    + StringTable.Text92());
                break;
            }
        }
        // Slot copies exist but none has a good CRC: the newest by Version is used anyway, and a
        // note records this.
        if (valid.Count == 0 && candidates.Count > 0)
        {
            valid = new List<SnapshotSlot> { candidates.MaxBy(c => c.Version)! };
            notes.Add(StringTable.Text93());
        }
        // No slot copy at all. The store is rebuilt by salvage; if that yields null, Diagnose
        // builds the exception that is thrown.
        if (valid.Count == 0)
            return Salvage(asRead, repairs, notes) ?? throw Diagnose(asRead);

        var slot = valid.MaxBy(c => c.Version)!;

        VbkStorage? result = null;
        if (header.Sane)
        {
            result = new VbkStorage(asRead, view, header, slot, candidates, repairs, notes, false);
        }
        else
        {
            // Without a sane header, four defaults are tried in order: format 9 with 1 MiB blocks,
            // 13 with 1 MiB, 9 with 4 MiB, then 9 with 512 KiB. The `with` expression keeps the
            // header's other fields, and the first candidate that passes SanityCheck wins.
            foreach (var (format, slotFmt, block) in new[] { (9u, 9u, 1u << 20), (13u, 13u, 1u << 20), (9u, 9u, 4u << 20), (9u, 9u, 512u << 10) })
            {
                var assumed = header with { FormatVersion = format, SlotFormat = slotFmt, BlockSize = block };
                var v = new VbkStorage(asRead, view, assumed, slot, candidates, repairs, notes, true);
                if (v.SanityCheck()) { result = v; break; }
            }
            if (result == null)
                throw new VbkFormatException(VbkOpenFailure.HeaderUninterpretable, StringTable.Text94());
            // The block size is reported in KiB; for example, 1048576 becomes 1024.
            repairs.Add(StringTable.Text95() + StringTable.Text96() + result.FormatVersion + StringTable.Text97()
                + result.BlockSize / 1024 + StringTable.Text98());
        }

        // A StorageEof of zero means no end was recorded. Otherwise the note gives the shortfall
        // or excess; for example, a recorded end of 10,000,000 with a view of 9,000,000 bytes
        // reports 1,000,000 missing.
        if (slot.StorageEof != 0 && (long)slot.StorageEof != view.Size)
        {
            if (view.Size < (long)slot.StorageEof)
                notes.Add(StringTable.Text99() + ((long)slot.StorageEof - view.Size).ToString(StringTable.Text40())
                    + StringTable.Text100() + StringTable.Text101() + slot.StorageEof.ToString(StringTable.Text40())
                    + StringTable.Text102());
            else
                notes.Add(StringTable.Text103() + (view.Size - (long)slot.StorageEof).ToString(StringTable.Text40())
                    + StringTable.Text104() + StringTable.Text105());
        }
        return result;
    }

    /// <summary>
    /// Rebuild the block table of a store whose metadata blocks are destroyed.
    /// </summary>
    private static VbkStorage? Salvage(SourceView asRead, List<string> repairs, List<string> notes)
    {
        ArchiveManifest? salvage;
        // Rebuild failures of these exception types count as "nothing salvageable", which sends
        // OpenCore on to Diagnose.
        try { salvage = SalvageReader.Rebuild(asRead); }
        catch (Exception ex) when (ex is IOException or ArgumentException or IndexOutOfRangeException or OverflowException or KeyNotFoundException) { return null; }
        if (salvage == null) return null;

        var header = new StorageHeader(13, 1, StringTable.Text106(), 13, salvage.GetBlockSize(), false);
        // This slot has an empty bank list, so ReadMetaBlock cannot serve anything. Every reader
        // therefore checks _salvage or _dirListing before touching slot tables.
        var slot = new SnapshotSlot(0, false, 0, (ulong)asRead.PhysicalSize, -1, 0, -1, 0, 0, Array.Empty<BankRef>());
        // The same view is passed as both the found view and the working view, so Dispose releases
        // it only once.
        var vbk = new VbkStorage(asRead, asRead, header, slot, Array.Empty<SnapshotSlot>(), repairs, notes, true)
        {
            _salvage = salvage,
        };
        // Backfill linking reads blocks through ReadSalvagedBlock, so the storage object must exist
        // with _salvage set before this call.
        try { SalvageReader.LinkBackfillCopies(salvage, vbk.ReadSalvagedBlock); }
        catch (Exception ex) when (ex is IOException or ArgumentException or IndexOutOfRangeException or OverflowException) { salvage.GetMessages().Add(StringTable.Text107() + ex.Message); }
        repairs.AddRange(salvage.GetMessages());
        if (salvage.GetMissingCount() > 0)
            notes.Add(salvage.GetMissingCount().ToString(StringTable.Text40()) + StringTable.Text108());

        // Reference equality keeps each synthetic entry distinct, even if two groups produce
        // records that compare alike.
        var byFile = new Dictionary<DirEntry, BlockGroup>(ReferenceEqualityComparer.Instance);
        var rootDir = Entry(VbkConst.DirSubFolder, StringTable.Text109(), 0, 0);
        foreach (BlockGroup f in salvage.GetGroups())
        {
            // Each recovered group becomes one file entry under the root, carrying its block count
            // and byte size.
            var e = Entry(VbkConst.DirIntFib, f.Name, (ulong)f.Blocks.Length, f.GetSize());
            rootDir.Children.Add(e);
            byFile[e] = f;
        }
        vbk._dirListing = new List<DirEntry> { rootDir };
        vbk._dirStreams = byFile;
        return vbk;
    }

    private static DirEntry Entry(uint type, string name, ulong size, ulong written)
    {
        // Entries are laid out as 192-byte records matching the ones ReadDirEntries decodes, so
        // salvaged entries read the same way as parsed ones.
        var raw = new byte[VbkConst.DirRecordSize];
        var n = System.Text.Encoding.UTF8.GetBytes(name);
        // Layout: type at 0, name length at 4, UTF-8 name from 8, -1 at 0x98, block count at 0xA0,
        // written size at 0xA8.
        BinaryPrimitives.WriteUInt32LittleEndian(raw, type);
        BinaryPrimitives.WriteUInt32LittleEndian(raw.AsSpan(4), (uint)n.Length);
        n.CopyTo(raw, 8);
        BinaryPrimitives.WriteInt64LittleEndian(raw.AsSpan(0x98), -1);
        BinaryPrimitives.WriteUInt64LittleEndian(raw.AsSpan(0xA0), size);
        BinaryPrimitives.WriteUInt64LittleEndian(raw.AsSpan(0xA8), written);
        return new DirEntry(type, name, -1, raw);
    }

    private byte[] ReadSalvagedBlock(long index)
    {
        // ReadSalvagedBlock serves the block at the given index of the first recovered group,
        // returning null for out-of-range, sparse or zero-id entries.
        var root = _salvage!.GetGroups()[0].Blocks;
        if (index < 0 || index >= root.Length || root[index].Sparse || root[index].BlockId == 0) return null!;
        // Goes through ReadBlock, which in salvage mode looks up the manifest's blocks. Data is
        // null when the read or verification fails.
        return ReadBlock(root[index].BlockId, root[index].Digest).Data!;
    }

    /// <summary>Every copy of the slot found at the known slot sizes.</summary>
    private static List<SnapshotSlot> FindSlots(SourceView v)
    {
        var slots = new List<SnapshotSlot>();
        // The first copy sits at Slot1Offset. A second copy is probed at Slot1Offset plus each
        // known slot size, plus the size implied by the first copy's MaxBanks. The sorted set
        // removes duplicate sizes; if the first copy does not parse, only the three fixed sizes
        // are probed.
        var first = SnapshotSlot.TryParse(v, VbkConst.Slot1Offset);
        var slotSizes = new SortedSet<int> { SnapshotSlot.SizeFor(2976u), SnapshotSlot.SizeFor(248u), SnapshotSlot.SizeFor(32512u) };
        if (first != null)
        {
            slots.Add(first);
            slotSizes.Add(SnapshotSlot.SizeFor(first.MaxBanks));
        }
        foreach (int size in slotSizes)
        {
            var s = SnapshotSlot.TryParse(v, VbkConst.Slot1Offset + size);
            if (s != null) slots.Add(s);
        }
        return slots;
    }

    /// <summary>Check that an assumed header yields a readable directory and block table.</summary>
    private bool SanityCheck()
    {
        // Passes only if every root child has a non-empty name free of control characters, the
        // store table opens (reading StoreCount forces it), and the first block reference of the
        // first non-empty file decodes. ToList forces the lazy iterator to actually run.
        try
        {
            var entries = ReadDirectory().SelectMany(e => e.Children).ToList();
            if (entries.Count == 0 || !entries.All(e => e.Name.Length > 0 && e.Name.All(c => !char.IsControl(c))))
                return false;
            _ = StoreCount;
            var firstFile = entries.FirstOrDefault(e => e.IsFile && e.BlocksCount != 0);
            if (firstFile != null)
                ReadBlockTable(firstFile).Take(1).ToList();
            return true;
        }
        catch (Exception ex) when (ex is VbkMetadataException or ArgumentException or IndexOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Work out why a file failed every check, so the failure message says something actionable.
    /// </summary>
    private static VbkFormatException Diagnose(SourceView view)
    {
        // Scans at most the first 256 MiB, starting at 4096, in 16 MiB steps. Each read is 4 bytes
        // longer than a step, so a 4-byte marker that straddles two windows is still found.
        // Non-zero bytes are counted along the way.
        long want = Math.Min(view.PhysicalSize, 256L << 20);
        var page = new byte[(16 << 20) + 4];
        long nonZero = 0;
        bool foundLength = false;
        for (long off = 4096; off < want && !foundLength; off += 16L << 20)
        {
            int got = view.Read(off, page);
            var span = page.AsSpan(0, got);
            nonZero += got - span.Count((byte)0);
            // Only positions holding 0x0F are tested. At each one, the little-endian uint32 is
            // compared with VbkConst.Lz4Magic.
            int at = span.IndexOf((byte)0x0F);
            while (at >= 0 && at + 4 <= got)
            {
                if (BinaryPrimitives.ReadUInt32LittleEndian(span[at..]) == VbkConst.Lz4Magic)
                {
                    foundLength = true;
                    break;
                }
                int next = span[(at + 1)..].IndexOf((byte)0x0F);
                at = next < 0 ? -1 : at + 1 + next;
            }
        }
        // "Never written" requires no marker found, at most 4096 non-zero bytes, and the whole
        // file inside the scanned range; an all-zero 100 MiB file is one example.
        if (!foundLength && nonZero <= 4096 && view.PhysicalSize <= want)
            return new VbkFormatException(VbkOpenFailure.NeverWritten, StringTable.Text110());
        if (foundLength)
            return new VbkFormatException(VbkOpenFailure.MetadataDestroyed, StringTable.Text111());

        // A positive first sample reports destroyed metadata. A zero fraction of at least 0.2
        // reports truncated data; anything else is unrecognized.
        var (first, zeros) = SampleForBlocks(view, 64, 256 << 10);
        if (first) return new VbkFormatException(VbkOpenFailure.MetadataDestroyed, StringTable.Text112());
        if (zeros >= 0.2)
            return new VbkFormatException(VbkOpenFailure.DataTruncated,
                StringTable.Text113() + zeros.ToString(StringTable.Text114()) + StringTable.Text115() + StringTable.Text116());
        return new VbkFormatException(VbkOpenFailure.NotRecognized, StringTable.Text117());
    }

    /// <summary>
    /// Read a 4 KiB metadata block addressed by its encoded location - high 32 bits the
    /// bank, low 32 bits the block within it. The last 256 blocks read are cached.
    /// </summary>
    internal byte[] ReadMetaBlock(long offset)
    {
        // A cache hit returns the same array instance, so callers must not modify the returned
        // page.
        if (_metaCache.TryGetValue(offset, out var cached)) return cached;

        // Example: location 0x0000000200000005 is bank 2, block 5. The block is read at
        // bank.Offset + Page + 5 × Page, so the first page of every bank is skipped. With
        // 4096-byte pages and a 16-page bank, the highest valid block index is 14.
        ulong bankNo = (ulong)offset >>> 32;
        long blockIndex = offset & 0xFFFFFFFF;
        if (offset < 0 || bankNo >= (ulong)Slot.Banks.Count)
            throw new VbkMetadataException(StringTable.Text118() + offset.ToString(StringTable.Text119()) + StringTable.Text120());
        var bank = Slot.Banks[(int)bankNo];
        if (VbkConst.Page + (blockIndex + 1) * VbkConst.Page > (long)bank.Size)
            throw new VbkMetadataException(StringTable.Text118() + offset.ToString(StringTable.Text119()) + StringTable.Text121());
        var result = View.Read(bank.Offset + VbkConst.Page + blockIndex * VbkConst.Page, VbkConst.Page);
        if (result.Length != VbkConst.Page)
            throw new VbkMetadataException(StringTable.Text118() + offset.ToString(StringTable.Text119()) + StringTable.Text122());

        _metaCache[offset] = result;
        _metaCacheOrder.Enqueue(offset);
        if (_metaCacheOrder.Count > 256) _metaCache.Remove(_metaCacheOrder.Dequeue());
        return result;
    }

    /// <summary>Follow a pointer chain of metadata blocks.</summary>
    internal List<long> WalkChain(long first, long max)
    {
        var result = new List<long>();
        var seen = new HashSet<long>();
        // The first 8 bytes of each block give the next location, and -1 ends the chain. A
        // location seen twice throws instead of looping, and max caps the number of locations
        // returned.
        for (long at = first; at != -1 && result.Count < max; at = BinaryPrimitives.ReadInt64LittleEndian(ReadMetaBlock(at)))
        {
            if (!seen.Add(at))
                throw new VbkMetadataException(StringTable.Text123() + first.ToString(StringTable.Text119()) + StringTable.Text124());
            result.Add(at);
        }
        return result;
    }

    internal BlockMap OpenBlockTable(long root, ulong storeCount, int size)
    {
        // Extent is the larger of the view size and the recorded end, the latter capped at 2^50.
        // The count may not exceed extent / 8, and count × record size may not exceed max(4096,
        // extent). For example, with a 1 GiB extent and 60-byte records, the size check allows
        // about 17.9 million entries.
        long extent = Math.Max(View.Size, (long)Math.Min(Slot.StorageEof, 1UL << 50));
        if (storeCount > (ulong)Math.Max(1, extent / 8)
            || storeCount * (ulong)size > (ulong)Math.Max(0x1000, extent))
            throw new VbkMetadataException(StringTable.Text125() + storeCount.ToString(StringTable.Text40()) + StringTable.Text126());
        return UsesMetaVector2
            ? BlockMap.OpenIndirectChain(this, root, (long)storeCount, size)
            : BlockMap.OpenChain(this, root, (long)storeCount, size);
    }

    /// <summary>Root-level files and directories of the vbk.</summary>
    public IReadOnlyList<DirEntry> ReadDirectory()
    {
        // Outside salvage mode the directory is re-parsed on every call. Only the metadata pages
        // underneath are cached.
        if (_dirListing != null) return _dirListing;
        return ReadDirEntries(Slot.DirRoot, Slot.DirCount, 0);
    }

    /// <summary>Number of store blocks.</summary>
    public long StoreCount => _salvage != null ? _salvage.GetBlocks().Count : StoreTable().Length();

    private BlockMap StoreTable()
    {
        if (_storeBlocks == null)
        {
            _storeBlockSize = IsV7 ? 60 : 44;
            _storeBlocks = OpenBlockTable(Slot.StoreRoot, Slot.StoreCount, _storeBlockSize);
        }
        return _storeBlocks;
    }

    /// <summary>
    /// In salvage mode, ids index the manifest's block list directly.
    /// </summary>
    public StoreBlock GetStoreBlock(ulong id)
    {
        if (_salvage != null)
        {
            if (id >= (ulong)_salvage.GetBlocks().Count) throw new VbkMetadataException(StringTable.Text127());
            return _salvage.GetBlocks()[(int)id];
        }
        var table = StoreTable();
        if (id >= (ulong)table.Length()) throw new VbkMetadataException(StringTable.Text127());
        var raw = table.ReadAt((long)id);
        // Record layout: int64 at 5, uint32 at 13, 16 bytes at 18, a signed byte at 34, and
        // uint32s at 36 and 40. For IsV7 records, the last flag is set when any of bytes 44–59 is
        // non-zero.
        return new StoreBlock(
            BinaryPrimitives.ReadInt64LittleEndian(raw.AsSpan(5)),
            BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(13)),
            raw.AsSpan(18, 16).ToArray(), (sbyte)raw[34],
            BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(36)),
            BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(40)),
            IsV7 && raw.AsSpan(44, 16).IndexOfAnyExcept((byte)0) >= 0);
    }

    /// <summary>Block references of a file entry, in file order.</summary>
    public IEnumerable<BlockRef> ReadBlockTable(DirEntry file)
    {
        if (!file.IsFile || file.BlocksCount == 0) yield break;

        if (_dirStreams != null)
        {
            if (_dirStreams.TryGetValue(file, out var salvaged))
            {
                foreach (var br in salvaged.Blocks) yield return br;
            }
            yield break;
        }

        int entrySize = IsV7 ? 46 : 30;
        long capped = (long)file.BlocksCount;
        // Two levels: one 24-byte root entry per 1088 blocks. For example, 2500 blocks give (2500
        // + 1087) / 1088 = 3 root entries, whose pages yield 1088, 1088 and then 324 references,
        // capped by the remaining count.
        var root = OpenBlockTable(file.BlocksRoot, (file.BlocksCount + 1087) / 1088, 24);
        long decoded = 0;
        for (long p = 0; p < root.Length() && decoded < capped; p++)
        {
            var raw = root.ReadAt(p);
            long next = BinaryPrimitives.ReadInt64LittleEndian(raw);
            long slotCount = BinaryPrimitives.ReadInt64LittleEndian(raw.AsSpan(16));
            long children = next == -1 ? 1088L : slotCount;
            children = Math.Min(children, capped - decoded);
            if (children < 0) throw new VbkMetadataException(StringTable.Text259());
            // A root entry with no page stands for a run of sparse blocks: up to 1088, or fewer
            // when fewer remain.
            if (next == -1)
            {
                for (long i = 0; i < children; i++)
                    yield return new BlockRef(true, 0, Array.Empty<byte>());
                decoded += children;
                continue;
            }
            var page = OpenBlockTable(next, (ulong)children, entrySize);
            for (long i = 0; i < page.Length(); i++, decoded++)
            {
                var r = page.ReadAt(i);
                // Each reference reads a sparse flag at byte 4, a 16-byte digest at 5, and the
                // block id at 21.
                yield return new BlockRef(r[4] != 0, BinaryPrimitives.ReadUInt64LittleEndian(r.AsSpan(21)), r.AsSpan(5, 16).ToArray());
            }
        }
    }

    /// <summary>Delta blocks of an increment entry, each tagged with the number stored beside it.</summary>
    public IEnumerable<(ulong, BlockRef)> ReadIncrement(DirEntry file)
    {
        if (!file.IsIncrement || file.BlocksCount == 0) yield break;
        // A single-level vector. Each entry carries a uint64 at byte 29, which is paired with a
        // block reference laid out as in ReadBlockTable.
        var vec = OpenBlockTable(file.BlocksRoot, file.BlocksCount, IsV7 ? 53 : 37);
        for (long p = 0; p < vec.Length(); p++)
        {
            var r = vec.ReadAt(p);
            yield return (BinaryPrimitives.ReadUInt64LittleEndian(r.AsSpan(29)),
                new BlockRef(r[4] != 0, BinaryPrimitives.ReadUInt64LittleEndian(r.AsSpan(21)), r.AsSpan(5, 16).ToArray()));
        }
    }

    public BlockReadResult ReadBlock(ulong blockId, ReadOnlySpan<byte> tableDigest)
    {
        StoreBlock sb;
        // A metadata failure during lookup becomes an error result instead of escaping as an
        // exception.
        try { sb = GetStoreBlock(blockId); }
        catch (VbkMetadataException)
        {
            return new BlockReadResult(null, StringTable.Text128());
        }
        return VerifyStoredBlock(sb, tableDigest);
    }

    public BlockReadResult VerifyStoredBlock(StoreBlock sb, ReadOnlySpan<byte> tableDigest)
    {
        // The destination is sized from the block's source size, capped at 64 MiB, matching the
        // limit CheckRecord enforces.
        var dest = new byte[(int)Math.Min(sb.SourceSize, VbkConst.MaxBlockSource)];
        string? err = VerifyStoredBlockInto(sb, tableDigest, dest, out int len);
        // Slices only when the decoded length is shorter than the buffer. A full-length decode
        // returns the buffer itself without copying.
        return err != null
            ? new BlockReadResult(null, err)
            : new BlockReadResult(len == dest.Length ? dest : dest[..len], null);
    }

    /// <summary>Verify and decode a block table entry straight into the caller's buffer.</summary>
    public string? VerifyStoredBlockInto(StoreBlock sb, ReadOnlySpan<byte> tableDigest, Span<byte> destination, out int length)
    {
        length = 0;
        var e = ServeSalvaged(sb, destination, ref length);
        // An empty-string result from ServeSalvaged means the salvaged bytes were already copied
        // and count as success.
        if (e != null) return e.Length == 0 ? null : e;
        // Order matters: salvaged blocks are served before the record checks, and the record
        // checks run before any read. The size caps in CheckRecord keep the rented buffer within
        // 64 MiB.
        if ((e = CheckRecord(sb, tableDigest)) != null) return e;
        if (sb.Offset < 0 || sb.Offset + sb.CompressedSize > View.Size)
            return StringTable.Text129();
        // Math.Max(1, ...) still rents a buffer for a zero-size block. The pooled array may be
        // larger than requested, so only the first CompressedSize bytes are used, and fewer if the
        // read comes up short.
        var raw = System.Buffers.ArrayPool<byte>.Shared.Rent((int)Math.Max(1, sb.CompressedSize));
        try
        {
            int got = View.Read(sb.Offset, raw.AsSpan(0, (int)sb.CompressedSize));
            return DecodeWithRetry(sb, raw.AsSpan(0, got), destination, out length);
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(raw); }
    }

    /// <summary>The same verify-and-decode for bytes the caller has already read.</summary>
    public string? VerifyRaw(StoreBlock sb, ReadOnlySpan<byte> tableDigest, ReadOnlySpan<byte> raw, Span<byte> destination, out int length)
    {
        // Same checks and order as VerifyStoredBlockInto, but raw must already hold the bytes at
        // sb.Offset.
        length = 0;
        var e = ServeSalvaged(sb, destination, ref length);
        if (e != null) return e.Length == 0 ? null : e;
        if ((e = CheckRecord(sb, tableDigest)) != null) return e;
        if (sb.Offset < 0 || sb.Offset + sb.CompressedSize > View.Size)
            return StringTable.Text129();
        return DecodeWithRetry(sb, raw, destination, out length);
    }

    /// <summary>Header-only check of the quick tier: the record checks, then the 12-byte header at the
    /// block's offset (marker and decoded length). Nothing is decompressed.</summary>
    public string? CheckStoredBlockHeader(StoreBlock sb)
    {
        // In salvage mode, a negative offset is checked only for its presence in the carved-block
        // map.
        if (_salvage != null && sb.Offset < 0)
            return _salvage.GetCarvedBlocks().ContainsKey(sb.Offset) ? null : StringTable.Text130();
        // The default digest has length 0, so the digest comparison in CheckRecord is skipped.
        string? e = CheckRecord(sb, default);
        if (e != null) return e;
        if (sb.Offset < 0 || sb.Offset + sb.CompressedSize > View.Size)
            return StringTable.Text129();
        // Blocks with any other compression value pass once the record and bounds checks succeed.
        if (sb.Compression != VbkConst.CompLz4) return null;
        Span<byte> head = stackalloc byte[12];
        if (sb.CompressedSize < 12 || View.Read(sb.Offset, head) < 12
            || BinaryPrimitives.ReadUInt32LittleEndian(head) != VbkConst.Lz4Magic)
            return StringTable.Text134();
        return BinaryPrimitives.ReadUInt32LittleEndian(head[8..]) != sb.SourceSize ? StringTable.Text135() : null;
    }

    /// <summary>Serves blocks recovered by the salvage. A null return means the bytes must
    /// still be verified and decoded.</summary>
    private string? ServeSalvaged(StoreBlock b, Span<byte> d, ref int len)
    {
        // Only salvaged blocks with negative offsets are served here; those offsets are keys into
        // the carved-block map, not file positions.
        if (_salvage == null || b.Offset >= 0) return null;
        if (!_salvage.GetCarvedBlocks().TryGetValue(b.Offset, out var carved)) return StringTable.Text130();
        if (d.Length < carved.Length) return StringTable.Text131();
        carved.CopyTo(d);
        len = carved.Length;
        return StringTable.Text1();
    }

    /// <summary>The digest, key and size checks applied before a block is decoded.</summary>
    private static string? CheckRecord(StoreBlock b, ReadOnlySpan<byte> digest)
    {
        // Digests are compared only when the table digest is 16 bytes long and both sides are
        // non-zero. An all-zero digest on either side skips the comparison.
        if (digest.Length == 16 && digest.IndexOfAnyExcept((byte)0) >= 0 && b.Digest.AsSpan().IndexOfAnyExcept((byte)0) >= 0
            && !digest.SequenceEqual(b.Digest))
            return StringTable.Text132();
        if (b.KeySetPresent) return StringTable.Text133();
        if (b.SourceSize > VbkConst.MaxBlockSource || b.CompressedSize > VbkConst.MaxBlockSource)
            return StringTable.Text131();
        return null;
    }

    /// <summary>Decode a block; a compression-7 block that fails with one of four errors is
    /// retried another way.</summary>
    private string? DecodeWithRetry(StoreBlock b, ReadOnlySpan<byte> raw, Span<byte> dest, out int len)
    {
        string? err = DecodeInto(raw, b, dest, out len);
        if (err == null) return null;
        // A retry happens only for CompLz4 blocks that fail with one of these four errors.
        // RetryNearOffset is given 65536 as its window, and its decoded length replaces len on
        // success.
        bool mis = b.Compression == VbkConst.CompLz4 && (err == StringTable.Text134() || err == StringTable.Text135() || err == StringTable.Text136() || err == StringTable.Text137());
        if (mis && RetryNearOffset(b, dest, out len, 65536)) return null;
        return err;
    }

    public byte[]? ReadSmallFile(DirEntry file, int maxBytes = 64 << 20)
    {
        // Sparse references write BlockSize zero bytes, and any failed block or metadata error
        // returns null. For example, a 1,500,000-byte file with 1 MiB blocks decodes to 2,097,152
        // bytes, which are then trimmed to 1,500,000.
        if (!file.IsFile || file.Size > (ulong)maxBytes) return null;
        try
        {
            using var ms = new MemoryStream();
            foreach (var br in ReadBlockTable(file))
            {
                if (br.Sparse)
                {
                    ms.Write(new byte[BlockSize]);
                    continue;
                }
                var res = ReadBlock(br.BlockId, br.Digest);
                if (!res.Ok) return null;
                ms.Write(res.Data!);
            }
            var data = ms.ToArray();
            return data.Length < (int)file.Size ? data : data[..(int)file.Size];
        }
        catch (VbkMetadataException) { return null; }
    }

    public void Dispose()
    {
        // A shifted view is a separate object and is disposed separately. The view as found is
        // always disposed.
        if (!ReferenceEquals(View, _asFound)) View.Dispose();
        _asFound.Dispose();
    }

    /// <summary>Read a directory-entry vector and decode every entry; sub-folders are
    /// followed up to a depth of 8.</summary>
    private List<DirEntry> ReadDirEntries(long root, ulong count, int depth)
    {
        var list = new List<DirEntry>();
        if (count == 0) return list;
        var vec = OpenBlockTable(root, count, VbkConst.DirRecordSize);
        for (long i = 0; i < vec.Length(); i++)
        {
            var raw = vec.ReadAt(i);
            uint type = BinaryPrimitives.ReadUInt32LittleEndian(raw);
            // The name length is capped at 128 bytes, so a corrupt length cannot read past the
            // name area.
            int nameLen = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(4)), 128);
            var name = System.Text.Encoding.UTF8.GetString(raw, 8, nameLen);
            var e = new DirEntry(type, name, BinaryPrimitives.ReadInt64LittleEndian(raw.AsSpan(0x88)), raw);
            // The root level is depth 0, so folders nested more than 8 levels down are listed with
            // no children.
            if (e.IsFolder && depth < 8)
            {
                var (dRoot, dCount) = e.DataLocation;
                e.Children.AddRange(ReadDirEntries(dRoot, dCount, depth + 1));
            }
            list.Add(e);
        }
        return list;
    }
}
