using BelviDor.Vbk;

namespace Archive;

/// <summary>
/// Holds the parsed archive state; the getters return the live collections, so callers change them
/// in place.
/// </summary>
internal sealed class ArchiveManifest
{
    private uint _version;
    private int _count;
    private long _offset;
    private long _totalSize;
    private int _flags;
    private int _headerSize;
    private int _pageSize;

    private readonly List<StoreBlock> _blocks = [];
    private readonly List<BlockGroup> _groups = [];
    /// <summary>
    /// Digests are keyed by a 64-bit number, separately from the digest carried in each StoreBlock.
    /// </summary>
    private readonly Dictionary<long, byte[]> _digestMap = [];
    private readonly List<string> _names = [];

    public uint GetVersion() => _version;

    public void SetVersion(uint version) => _version = version;

    public List<StoreBlock> GetBlocks() => _blocks;

    public List<BlockGroup> GetGroups() => _groups;

    public Dictionary<long, byte[]> GetDigestMap() => _digestMap;

    public List<string> GetNames() => _names;

    public int GetCount() => _count;

    public void SetCount(int count) => _count = count;

    public long GetOffset() => _offset;

    public void SetOffset(long offset) => _offset = offset;

    public long GetTotalSize() => _totalSize;

    public void SetTotalSize(long totalSize) => _totalSize = totalSize;

    internal int GetFlags() => _flags;

    internal void SetFlags(int flags) => _flags = flags;

    /// <summary>
    /// Builds a BlockGroup from an int and an int array; it must be assigned before use, because no
    /// default is set here.
    /// </summary>
    internal Func<int, int[], BlockGroup> Factory { get; set; }

    internal int GetHeaderSize() => _headerSize;

    internal void SetHeaderSize(int headerSize) => _headerSize = headerSize;

    internal int GetPageSize() => _pageSize;

    internal void SetPageSize(int pageSize) => _pageSize = pageSize;
}
