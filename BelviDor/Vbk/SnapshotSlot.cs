/*
 * Parses one snapshot slot from a SourceView: a 124-byte header with a CRC, a version-1 marker,
 * counters, roots and bank limits, followed by 16-byte bank entries. A slot that fails the marker
 * or bounds checks gives null. A checksum mismatch still gives a slot, flagged through CrcOk.
 */
using System.Buffers.Binary;

namespace BelviDor.Vbk;

public sealed record BankRef(long Offset, uint Size);

public sealed record SnapshotSlot(
    long Offset,
    bool CrcOk,
    ulong Version,
    ulong StorageEof,
    long DirRoot,
    ulong DirCount,
    long StoreRoot,
    ulong StoreCount,
    uint MaxBanks,
    IReadOnlyList<BankRef> Banks)
{
    /// <summary>Bytes a snapshot of the given capacity occupies on disk, page-aligned.</summary>
    public static int SizeFor(uint maxBanks)
        => (int)((116u + (maxBanks * 16u) + 4096u - 1u) / 4096u)
        * 4096;

    public static SnapshotSlot? TryParse(SourceView view, long offset)
    {
        byte[] head = view.Read(offset, 124);
        if (head.Length < 124) return null;
        uint crc = BinaryPrimitives.ReadUInt32LittleEndian(head);
        if (BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4)) != 1) return null;
        uint maxB = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(116));
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(120));
        if (maxB > 32512u || count > maxB) return null;  // corrupt slot
        // The CRC covers everything after the stored CRC through the whole MaxBanks-sized table,
        // not just the used entries; for example, maxB 2 covers 120 + 32 = 152 bytes. A short read
        // leaves CrcOk false, and either CRC variant is accepted.
        byte[] covered = view.Read(offset + 4, 120 + (int)maxB * 16);
        var crcOk = covered.Length == 120 + (int)maxB * 16
            && (Checksums.Crc32(covered) == crc || Checksums.Crc32C(covered) == crc);
        var banks = new List<BankRef>((int)count);
        byte[] bankTable = view.Read(offset + 124, (int)count * 16);
        // Each entry has its offset at +4 and its size at +12; a short read gives fewer banks than
        // count.
        for (int i = 0; i + 16 <= bankTable.Length; i += 16)
            banks.Add(new BankRef(BinaryPrimitives.ReadInt64LittleEndian(bankTable.AsSpan(i + 4)),
                                  BinaryPrimitives.ReadUInt32LittleEndian(bankTable.AsSpan(i + 12))));
        return new SnapshotSlot(offset, crcOk,
            BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(8)),
            BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(16)),
            BinaryPrimitives.ReadInt64LittleEndian(head.AsSpan(28)),
            BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(36)),
            BinaryPrimitives.ReadInt64LittleEndian(head.AsSpan(44)),
            BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(52)),
            maxB,
            banks);
    }
}
