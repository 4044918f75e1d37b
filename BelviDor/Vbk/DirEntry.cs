using System.Buffers.Binary;

namespace BelviDor.Vbk;

/// <summary>Directory node. Kind values: 1 = folder, 3 = file, 5 = increment.</summary>
public sealed class DirEntry
{
    private readonly byte[] _raw;
    private readonly List<DirEntry> _children = [];
    internal DirEntry(uint kind, string name, long propsPage, byte[] raw)
    { Kind = kind; Name = name; PropsPage = propsPage; _raw = raw; }

    public uint Kind { get; }
    public string Name { get; }
    public long PropsPage { get; }
    internal byte[] GetRawData() => _raw;
    public List<DirEntry> Children => _children;

    public bool IsFolder => Kind == VbkConst.DirSubFolder;
    public bool IsFile => Kind == VbkConst.DirIntFib;
    public bool IsIncrement => Kind == VbkConst.DirIncrement;

    // File/folder body layout: data location root at +148 and count at +156;
    // blocks root at +152; block count at +160; logical size at +168.
    public long BlocksRoot => BinaryPrimitives.ReadInt64LittleEndian(GetRawData().AsSpan(152));
    public ulong BlocksCount => BinaryPrimitives.ReadUInt64LittleEndian(GetRawData().AsSpan(160));
    public ulong Size => BinaryPrimitives.ReadUInt64LittleEndian(GetRawData().AsSpan(168));
    /// <summary>
    /// Root and count overlap the blocks fields: root spans +148..+155, which includes the start of
    /// BlocksRoot at +152.
    /// </summary>
    internal (long Root, uint Count) DataLocation =>
        (BinaryPrimitives.ReadInt64LittleEndian(GetRawData().AsSpan(148)),
         BinaryPrimitives.ReadUInt32LittleEndian(GetRawData().AsSpan(156)));
    /// <summary>
    /// True when the name ends with a bank or virtual-disk extension.
    /// </summary>
    public bool IsVirtualDisk
    {
        get
        {
            // Matching is case-insensitive via invariant lowercasing; the check uses the name
            // only, not Kind.
            string lower = Name.ToLowerInvariant();
            if (lower.EndsWith(".bank")) return true;
            return lower.EndsWith(".vdisk") || lower.EndsWith(".vhdx") || lower.EndsWith(".vhd");
        }
    }
}
