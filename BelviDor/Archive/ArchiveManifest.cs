/*
 * Holds the block table, block groups, carved block bytes, messages and counters gathered for an
 * archive. Everything is exposed through plain get and set methods, with no validation and no
 * derived values. The collection getters return the manifest's own lists and dictionary, so
 * callers fill them in place. The counters are stored exactly as given, and nothing here keeps
 * them in step with the lists.
 */
using BelviDor.Vbk;

namespace Archive;

internal sealed class ArchiveManifest
{
    private uint _blockSize;
    private int _runCount;
    private long _referencedCount;
    private long _missingCount;
    private int _firstSlot;
    private int _orphanCount;
    private int _preChainSlotCount;

    /// <summary>
    /// Readonly only fixes the reference, so the contents still change through GetBlocks.
    /// </summary>
    private readonly List<StoreBlock> _blocks = [];
    private readonly List<BlockGroup> _groups = [];
    /// <summary>
    /// Synthesized block bytes, keyed by the negative offset that their StoreBlock carries in place
    /// of a file position.
    /// </summary>
    private readonly Dictionary<long, byte[]> _carvedBlocks = [];
    private readonly List<string> _messages = [];

    public uint GetBlockSize() => _blockSize;

    public void SetBlockSize(uint blockSize) => _blockSize = blockSize;

    public List<StoreBlock> GetBlocks() => _blocks;

    public List<BlockGroup> GetGroups() => _groups;

    public Dictionary<long, byte[]> GetCarvedBlocks() => _carvedBlocks;

    public List<string> GetMessages() => _messages;

    public int GetRunCount() => _runCount;

    public void SetRunCount(int runCount) => _runCount = runCount;

    public long GetReferencedCount() => _referencedCount;

    public void SetReferencedCount(long referencedCount) => _referencedCount = referencedCount;

    public long GetMissingCount() => _missingCount;

    public void SetMissingCount(long missingCount) => _missingCount = missingCount;

    internal int GetFirstSlot() => _firstSlot;

    internal void SetFirstSlot(int firstSlot) => _firstSlot = firstSlot;

    /// <summary>
    /// No value is assigned here, so it stays null until a caller sets it, and invoking it before
    /// then throws NullReferenceException.
    /// </summary>
    internal Func<int, int[], BlockGroup> Factory { get; set; }

    internal int GetOrphanCount() => _orphanCount;

    internal void SetOrphanCount(int orphanCount) => _orphanCount = orphanCount;

    internal int GetPreChainSlotCount() => _preChainSlotCount;

    internal void SetPreChainSlotCount(int preChainSlotCount) => _preChainSlotCount = preChainSlotCount;
}
