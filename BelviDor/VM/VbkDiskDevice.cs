using Belromex.Core.Contracts;
using Belromex.Core.Safety;
using BelviDor.Utilities;
using BelviDor.Vbk;

namespace BelviDor.VM;

/// <summary>
/// A recovered VM disk as a block device. All I/O goes through the resolved
/// restore point: reads fetch each block from the storage the map assigns it to,
/// writes are refused outright (the storage is offline and shared).
/// </summary>
public sealed class VbkDiskDevice : IBlockDevice, ISourceHandle
{
    private const int CacheCap = 48; // blocks kept in the cache

    private readonly RestorePoint _rp;
    private readonly DiskMap _map;
    private readonly long _capacity;

    public VbkDiskDevice(RestorePoint rp, DiskMap map, long? fullDiskSize = null)
    {
        _rp = rp;
        _map = map;
        _capacity = Math.Max((long)map.Size, fullDiskSize ?? 0);
    }

    public long BackedUpBytes => (long)_map.Size;

    public string Id => $"vm:{_rp.PointPath}:{_map.Vm}/{_map.Name}";
    public string DisplayName => $"{_map.Name} ({Path.GetFileName(_rp.PointPath)} point)";
    public long CapacityBytes => _capacity;
    public bool IsWritable => false; // the recovery storage is offline and shared; never writable
    public int LogicalSectorSize => 512;  // virtual disk: report sectors like a real disk
    public int PhysicalSectorSize => 512;
    public bool? PredictedFailure => null;

    // ------------------------------------------------------------------

    private readonly object _cacheLock = new();
    private readonly Dictionary<long, byte[]> _cache = new();
    private readonly LinkedList<long> _lru = new(); // most-recently-used first
    private readonly Dictionary<long, string> _failed = new(); // block index → load failure, for remediation

    /// <summary>
    /// Blocks that failed to load, with the reason of each failure.
    /// </summary>
    public IReadOnlyDictionary<long, string> FailedBlocks
    {
        get { lock (_cacheLock) return new Dictionary<long, string>(_failed); }
    }

    /// <summary>
    /// Reads sectors of the reconstructed disk. Blocks whose content is all zeros
    /// read back as zeros without fetching anything.
    /// </summary>
    public byte[] ReadSectors(long startLba, int sectorCount)
    {
        if (startLba < 0 || sectorCount < 0)
            throw new ArgumentOutOfRangeException();

        long off = startLba * 512L;
        long len = (long)sectorCount * 512;
        if (off + len > CapacityBytes)
            throw new ArgumentOutOfRangeException(nameof(sectorCount), "Read extends past the end of the disk.");

        // Bytes past BackedUpBytes have no backing data.
        // Refuse rather than read zero-filled content as if it were real.
        if (off + len > BackedUpBytes)
            throw new IOException(
                $"Read of {ByteSize.Format(Math.Max(off, BackedUpBytes))} is past the end of the backed-up data " +
                $"({ByteSize.Format(BackedUpBytes)} of {ByteSize.Format(CapacityBytes)}). Ask for fewer sectors.");

        var result = new byte[len];
        uint bs = _map.BlockSize;
        long pos = off;
        while (pos < off + len)
        {
            long b = pos / bs;
            int within = (int)(pos % bs);
            int take = (int)Math.Min(bs - within, off + len - pos);

            var block = GetBlock(b);
            if (block != null && within < block.Length)
                block.AsSpan(within, Math.Min(take, Math.Max(0, block.Length - within)))
                     .CopyTo(result.AsSpan((int)(pos - off)));
            // else: sparse/absent, or past the end of a short block — result already zeros.

            pos += take;
        }

        return result;
    }

    public void WriteSectors(long startLba, byte[] data, AccessGrant? writeGrant) =>
        throw new NotSupportedException("The recovery storage is offline and shared — it is never writable.");

    /// <summary>
    /// Returns the reconstructed content of a map block, or null for a block that is all zeros.
    /// </summary>
    public byte[]? GetBlock(long index)
    {
        if (index < 0 || index >= _map.Count) return null;
        if (_map.IsEmpty(index)) return null; // sparse everywhere — all zeros

        lock (_cacheLock)
        {
            if (_failed.TryGetValue(index, out var reason))
                throw new IOException($"Block {index} could not be read from the backup ({reason}).");

            if (_cache.TryGetValue(index, out var cached))
            {
                _lru.Remove(index); _lru.AddFirst(index);
                return cached;
            }

            var (store, blockId, hash) = _map.Get(index);
            var r = _rp.Storages[store].ReadBlock(blockId, hash.Span);
            if (!r.Ok)
            {
                _failed[index] = r.Failure!;
                throw new IOException($"Block {index} could not be read from the backup ({r.Failure}).");
            }

            _cache[index] = r.Data!;
            _lru.AddFirst(index);
            if (_lru.Count > CacheCap)
            {
                _cache.Remove(_lru.Last!.Value);
                _lru.RemoveLast();
            }

            return r.Data;
        }
    }
}
