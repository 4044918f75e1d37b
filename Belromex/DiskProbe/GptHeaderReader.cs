/*
 * Decodes a GPT header and its partition entry array from raw little-endian bytes. ParseHeader
 * checks the signature and recomputes the header CRC. HasValidLayout bounds the entry size and
 * count, and ValidatesEntryArray checks the array's length and CRC. ReadEntries has no length
 * check of its own, so those checks are what keep its slices in range. PartitionTypeName and
 * IsExpectedToHoldFilesystem interpret the type GUIDs of the decoded entries.
 */
using System.Text;
using Resources.Text;

namespace DiskProbe;

internal static class GptHeaderReader
{
    public const int HeaderSize = 92;
    /// <summary>
    /// HasSignature compares these ASCII bytes with bytes 0 to 7 of a candidate header.
    /// </summary>
    private static readonly byte[] Signature = Encoding.ASCII.GetBytes(StringTable.GetString80());

    public static readonly Guid EfiSystemTypeGuid = new(StringTable.GetString81());
    public static readonly Guid SecondKnownTypeGuid = new(StringTable.GetString82());
    public static readonly Guid BasicDataTypeGuid = new(StringTable.GetString83());

    /// <summary>
    /// Indexer initializers assign rather than add, so a repeated GUID would keep the last name
    /// instead of throwing.
    /// </summary>
    private static readonly Dictionary<Guid, string> KnownTypeNames = new()
    {
        [EfiSystemTypeGuid] = StringTable.GetString63(),
        [SecondKnownTypeGuid] = StringTable.GetString84(),
        [BasicDataTypeGuid] = StringTable.GetString85(),
        [new Guid(StringTable.GetString86())] = StringTable.GetString55(),
        [new Guid(StringTable.GetString87())] = StringTable.GetString88(),
        [new Guid(StringTable.GetString89())] = StringTable.GetString90(),
        [new Guid(StringTable.GetString91())] = StringTable.GetString92(),
        [new Guid(StringTable.GetString93())] = StringTable.GetString94(),
        [new Guid(StringTable.GetString95())] = StringTable.GetString96(),
        [new Guid(StringTable.GetString97())] = StringTable.GetString59(),
        [new Guid(StringTable.GetString98())] = StringTable.GetString64(),
        [new Guid(StringTable.GetString99())] = StringTable.GetString100(),
        [new Guid(StringTable.GetString101())] = StringTable.GetString102(),
        [new Guid(StringTable.GetString103())] = StringTable.GetString104(),
    };

    /// <summary>
    /// The 92-byte minimum keeps every fixed read in ParseHeader, the last being bytes 88 to 91,
    /// inside the buffer.
    /// </summary>
    public static bool HasSignature(ReadOnlySpan<byte> sector)
        => sector.Length >= HeaderSize
           && sector.Slice(0, 8).SequenceEqual(Signature);

    public static GptHeader? ParseHeader(ReadOnlySpan<byte> buffer)
    {
        if (!HasSignature(buffer)) return null;
        var headerSize = BitConverter.ToUInt32(buffer.Slice(12, 4));
        var crcValid = false;
        // A header size below 92 or beyond the buffer skips the CRC check, leaving crcValid false,
        // but the header is still returned.
        if (headerSize >= HeaderSize && headerSize <= (uint)buffer.Length)
        {
            // The CRC is taken over a copy whose stored CRC field, bytes 16 to 19, is zeroed; a
            // span is read-only, and the caller's bytes stay untouched. With headerSize 92, bytes
            // 0 to 91 are hashed.
            var copy = buffer.Slice(0, (int)headerSize).ToArray();
            var stored = BitConverter.ToUInt32(copy, 16);
            copy[16] = copy[17] = copy[18] = copy[19] = 0;
            crcValid = Crc32.Compute(copy) == stored;
        }

        return new GptHeader(
            revision: BitConverter.ToUInt32(buffer.Slice(8, 4)),
            headerSize: headerSize,
            headerCrcValid: crcValid,
            currentLba: BitConverter.ToInt64(buffer.Slice(24, 8)),
            backupLba: BitConverter.ToInt64(buffer.Slice(32, 8)),
            firstUsableLba: BitConverter.ToInt64(buffer.Slice(40, 8)),
            lastUsableLba: BitConverter.ToInt64(buffer.Slice(48, 8)),
            diskGuid: new Guid(buffer.Slice(56, 16)),
            partitionEntriesLba: BitConverter.ToInt64(buffer.Slice(72, 8)),
            partitionEntryCount: BitConverter.ToUInt32(buffer.Slice(80, 4)),
            partitionEntrySize: BitConverter.ToUInt32(buffer.Slice(84, 4)),
            partitionArrayCrc32: BitConverter.ToUInt32(buffer.Slice(88, 4)));
    }

    public static bool HasValidLayout(GptHeader header)
    {
        // Entry sizes must be multiples of 8 from 128 to 4096 (136 passes, 130 fails). With at
        // most 65536 entries the array is at most 268,435,456 bytes, which fits the int casts in
        // ReadEntries.
        if (header.SizeOfPartitionEntry < 128
            || header.SizeOfPartitionEntry % 8 != 0
            || header.SizeOfPartitionEntry > 4096) return false;
        var count = header.NumberOfPartitionEntries;
        return count > 0 && count <= 65536;
    }

    public static bool ValidatesEntryArray(GptHeader header, ReadOnlySpan<byte> entryArray)
        => entryArray.Length == (long)header.NumberOfPartitionEntries * header.SizeOfPartitionEntry
           && Crc32.Compute(entryArray) == header.PartitionEntryArrayCrc32;

    public static List<GptPartitionEntry> ReadEntries(GptHeader header, ReadOnlySpan<byte> entryArray)
    {
        var partitions = new List<GptPartitionEntry>();
        for (var i = 0; i < header.NumberOfPartitionEntries; i++)
        {
            var entry = entryArray.Slice((int)(i * (long)header.SizeOfPartitionEntry), (int)header.SizeOfPartitionEntry);
            var typeGuid = new Guid(entry.Slice(0, 16));
            // Slots with an empty type GUID are skipped, so list positions do not match slot
            // numbers.
            if (typeGuid == Guid.Empty) continue;

            // The name is UTF-16LE in up to 72 bytes from offset 56, which is 36 characters in a
            // 128-byte entry. Trailing NULs are trimmed.
            var nameBytes = entry.Slice(56, Math.Min(72, entry.Length - 56)).ToArray();
            var name = Encoding.Unicode.GetString(nameBytes).TrimEnd('\0');

            partitions.Add(new GptPartitionEntry(
                typeGuid: typeGuid,
                uniqueGuid: new Guid(entry.Slice(16, 16)),
                firstLba: BitConverter.ToInt64(entry.Slice(32, 8)),
                lastLba: BitConverter.ToInt64(entry.Slice(40, 8)),
                attributes: BitConverter.ToUInt64(entry.Slice(48, 8)),
                name: name));
        }
        return partitions;
    }

    public static string PartitionTypeName(Guid typeGuid)
        => KnownTypeNames.TryGetValue(typeGuid, out var name)
            ? name
            : $"{StringTable.GetString79()}{typeGuid}";

    public static bool IsExpectedToHoldFilesystem(Guid typeGuid)
        => typeGuid == BasicDataTypeGuid || typeGuid == EfiSystemTypeGuid;
}
