using BelviDor.Vbk;

namespace BelviDor.VM;

/// <summary>
/// Per-disk block map of a combined restore point.
///
/// For every block of a disk it remembers which storage that block's content lives in
/// after overlaying the full backup with the increments, resolved only for the disk the
/// caller asks for, over a single pass of each storage.
///
/// The storages are walked newest-last: the first storage's directory gives the disk's
/// full block table (one entry per block), and every later storage overwrites the blocks
/// its increments cover.
/// </summary>
public sealed class DiskMap
{
    // Dense, flat per-block tables (one entry per block of the disk), filled by a forward
    // pass: a later storage simply overwrites the blocks its increment covers.
    //  · _index[b]   storage index holding block b's content, or -1 if that content is zero
    //                (a sparse block in the full backup, or covered by a sparse/whole-storage
    //                entry in an increment). -1 always wins over an earlier storage.
    //  · _blockId[b] block id inside that storage (0..count-1).
    //  · _hashes[16*b..] the block's recorded content hash.
    // Reading a block indexes these arrays — no dictionary lookup, no per-block allocation.
    private int[] _index;
    private ulong[] _blockId;
    private byte[] _hashes;

    private readonly string _vm;
    private readonly string _name;
    private ulong _size;
    private readonly uint _blockSize;

    private DiskMap(string vm, string name, ulong size, uint blockSize, long count)
    {
        _vm = vm;
        _name = name;
        _size = size;
        _blockSize = blockSize;
        _index = new int[count];
        Array.Fill(_index, -1);
        _blockId = new ulong[count];
        _hashes = new byte[count * 16];
    }

    public string Vm => _vm;

    public string Name => _name;

    public ulong Size
    {
        get => _size;
        private set => _size = value;
    }

    public uint BlockSize => _blockSize;

    public long Count => _index.Length;

    public int IncrementsApplied { get; private set; }

    /// <summary>Blocks whose resolved content comes from an increment.</summary>
    public long ChangedBlocks { get; private set; }

    /// <summary>True when the content of the block at <paramref name="index"/> is all zeros — a sparse block.</summary>
    public bool IsEmpty(long index) => _index[index] < 0;

    /// <summary>The block's storage index, block id and recorded content hash.</summary>
    public (int Storage, ulong BlockId, ReadOnlyMemory<byte> Hash) Get(long index) =>
        (_index[index], _blockId[index], _hashes.AsMemory((int)(index * 16), 16));

    public static DiskMap Build(RestorePoint rp, string vmFolder, string fileName,
        CancellationToken ct = default)
    {
        var full = rp.Full;

        // The disk's full size and block list come from the full backup itself.
        var fullDisk = FindEntry(full, vmFolder, fileName)
            ?? throw new RestorePointException($"{fileName} was not found in the VM \"{vmFolder}\" of the full backup.");
        if (!fullDisk.IsFile)
            throw new RestorePointException($"{fileName} in the VM \"{vmFolder}\" of the full backup is not a disk file.");

        uint bs = full.BlockSize;
        long count = (long)((fullDisk.Size + bs - 1) / bs);

        var map = new DiskMap(vmFolder, fileName, fullDisk.Size, bs, count);

        // The full backup's whole block table: block i lives in storage 0.
        long fromFull = 0;
        foreach (var b in full.ReadBlockTable(fullDisk))
        {
            ct.ThrowIfCancellationRequested();
            if (fromFull >= count) break;
            map.Put(fromFull++, 0, b);
        }

        for (int i = 1; i < rp.Storages.Count; i++)
        {
            var storage = rp.Storages[i];
            var disk = FindEntry(storage, vmFolder, fileName);
            if (disk is null) continue;

            if (disk.IsFile)
            {
                // An increment may re-describe the disk as a whole file: its full size
                // and an entry per block.
                long entryCount = (long)((disk.Size + bs - 1) / bs);
                map.Grow(entryCount, disk.Size);

                long written = 0;
                foreach (var b in storage.ReadBlockTable(disk))
                {
                    if (written >= entryCount) break;
                    map.Put(written++, i, b);
                }

                // Blocks the increment doesn't list: absent, not included.
                for (; written < entryCount; written++)
                    map.Put(written, -1, default);

                continue;
            }

            if (!disk.IsIncrement) continue;

            // The increment resized the disk: make sure the map covers all of its blocks.
            if (disk.Size > 0 && disk.Size != map.Size)
                map.Grow((long)((disk.Size + bs - 1) / bs), disk.Size);

            foreach (var (idx, b) in storage.ReadIncrement(disk))
            {
                ct.ThrowIfCancellationRequested();
                if ((long)idx >= map.Count) continue;
                map.Put((long)idx, i, b);
            }

            map.IncrementsApplied++;
        }

        map.ChangedBlocks = map._index.LongCount(s => s > 0);
        return map;
    }

    private void Put(long b, int storage, BlockRef block)
    {
        if (storage < 0 || block.Sparse)
        {
            _index[b] = -1; // content here is zero — no container fetch, zeros stay zeros
            return;
        }

        _index[b] = storage;
        _blockId[b] = block.BlockId;

        // Content hash, copied only when the block carries a 16-byte digest.
        if (block.Digest is { Length: 16 })
            block.Digest.CopyTo(_hashes, (int)(b * 16));
    }

    /// <summary>
    /// Resizes the flat arrays to cover <paramref name="count"/> blocks, new blocks
    /// initially absent, and records the disk's new size.
    /// </summary>
    private void Grow(long count, ulong size)
    {
        long oldCount = _index.Length;
        if (count != oldCount)
        {
            int newCount = checked((int)count);
            Array.Resize(ref _index, newCount);
            Array.Resize(ref _blockId, newCount);
            Array.Resize(ref _hashes, checked(newCount * 16));
            for (long i = oldCount; i < count; i++) _index[i] = -1;
        }

        Size = size;
    }

    /// <summary>
    /// Finds a disk file by name inside a named directory entry (the VM folder).
    /// </summary>
    internal static DirEntry FindEntry(VbkStorage s, string folderName, string fileName)
    {
        return s.ReadDirectory()
            .Where(d => d.IsFolder && d.Name == folderName)
            .SelectMany(d => d.Children)
            .FirstOrDefault(d => d.Name == fileName);
    }
}
