using System.Text;

namespace Belromex.Engines.Filesystem.Ntfs;

/// <summary>
/// Parses raw MFT file records: applies the fixup (USA) array, reads
/// the record flags and walks the attribute chain collecting the standard
/// information (modification time), file name, data size and data runs.
/// </summary>
public static class NtfsFileRecordParser
{
    /// <summary>
    /// The attribute type that marks the end of the attribute chain.
    /// </summary>
    private const uint EndMarker = 0xFFFFFFFF;
    private const uint StandardInformationType = 0x10;
    private const uint FileNameType = 0x30;
    private const uint DataType = 0x80;

    public static NtfsFileRecord? Parse(byte[] record, long recordNumber, int bytesPerSector)
    {
        // 48 bytes covers the header fields read below (flags at 22, base reference at 32);
        // anything not starting with the "FILE" signature is rejected as a non-record.
        if (record.Length < 48 || Encoding.ASCII.GetString(record, 0, 4) != "FILE")
            return null;

        // Fixups must be applied before any attribute is read, because the last two bytes of every
        // 512-byte stride hold check values instead of record data until restored.
        bool fixupOk = ApplyFixups(record, bytesPerSector);

        ushort flags = BitConverter.ToUInt16(record, 22);
        bool inUse = (flags & 0x0001) != 0;
        bool isDirectory = (flags & 0x0002) != 0;
        ushort firstAttributeOffset = BitConverter.ToUInt16(record, 20);
        // The low 48 bits are the record number; the upper 16 bits of a file reference are the
        // sequence number and are dropped here.
        ulong baseRef = BitConverter.ToUInt64(record, 32) & 0x0000FFFFFFFFFFFF;

        var result = new NtfsFileRecord
        {
            RecordNumber = recordNumber,
            InUse = inUse,
            IsDirectory = isDirectory,
            BaseRecordNumber = (long)baseRef,
            FixupValid = fixupOk
        };

        int offset = firstAttributeOffset;
        while (offset + 8 <= record.Length)
        {
            uint type = BitConverter.ToUInt32(record, offset);
            if (type == EndMarker)
                break;

            uint length = BitConverter.ToUInt32(record, offset + 4);
            // An attribute shorter than its 24-byte common header, or one running past the buffer,
            // means a corrupt chain; stopping here prevents reading out of bounds or looping on a
            // zero length.
            if (length < 24 || offset + length > record.Length)
                break;

            byte nonResident = record[offset + 8];
            byte nameLength = record[offset + 9];

            // Type 0x20 is the attribute list; it means further attributes live in other records,
            // so this record alone may be incomplete.
            if (type == 0x20)
                result.HasAttributeList = true;

            if (type == StandardInformationType && nonResident == 0)
                ParseStandardInformation(record, offset, result);
            else if (type == FileNameType && nonResident == 0)
                ParseFileName(record, offset, result);
            else if (type == DataType && nameLength == 0)
                ParseData(record, offset, (int)length, nonResident, result);

            offset += (int)length;
        }

        return result;
    }

    private static void ParseStandardInformation(byte[] rec, int attrOffset, NtfsFileRecord target)
    {
        ushort valueOffset = BitConverter.ToUInt16(rec, attrOffset + 20);
        int valuePos = attrOffset + valueOffset;
        if (valuePos + 16 > rec.Length)
            return;

        long modifiedFt = BitConverter.ToInt64(rec, valuePos + 8);
        // Rejects zero, negative and implausibly large FILETIME values, which would otherwise
        // throw or give a meaningless date.
        if (modifiedFt > 0 && modifiedFt < 2650467743999999999L)
            target.Modified = DateTime.FromFileTimeUtc(modifiedFt);
    }

    private static void ParseFileName(byte[] rec, int attrOffset, NtfsFileRecord target)
    {
        ushort valueOffset = BitConverter.ToUInt16(rec, attrOffset + 20);
        int valuePos = attrOffset + valueOffset;
        if (valuePos + 0x42 > rec.Length)
            return;

        // $FILE_NAME value layout:
        // 0x00: parent directory reference (8 bytes), 0x08..0x27: timestamps,
        // 0x28: allocated size, 0x30: real size, 0x38: flags(4),
        // 0x3C: reparse/EA(4), 0x40: name length in chars, 0x41: namespace,
        // 0x42: name in UTF-16.
        ulong parentRef = BitConverter.ToUInt64(rec, valuePos) & 0x0000FFFFFFFFFFFF;
        ulong realSize = BitConverter.ToUInt64(rec, valuePos + 0x30);
        int nameLen = rec[valuePos + 0x40];
        byte nameSpace = rec[valuePos + 0x41];
        if (valuePos + 0x42 + nameLen * 2 > rec.Length)
            return;
        string name = Encoding.Unicode.GetString(rec, valuePos + 0x42, nameLen * 2);

        // Prefer the Win32 or Win32+DOS namespace; fall back to others.
        bool better = target.FileName == null || (nameSpace == 1 || nameSpace == 3);
        if (better)
        {
            target.FileName = name;
            target.ParentRecordNumber = (long)parentRef;
            target.RealSize = (long)realSize;
        }
    }

    private static void ParseData(byte[] rec, int attrOffset, int attrLength, byte nonResident, NtfsFileRecord target)
    {
        target.HasData = true;
        if (nonResident == 0)
        {
            uint length = BitConverter.ToUInt32(rec, attrOffset + 16);
            ushort valueOffset = BitConverter.ToUInt16(rec, attrOffset + 20);
            // The resident value must fit inside its own attribute; otherwise the data is ignored
            // apart from HasData.
            if (valueOffset + (long)length > attrLength)
                return;
            target.DataResident = true;
            target.ResidentData = rec.Skip(attrOffset + valueOffset).Take((int)length).ToArray();
            target.RealSize = length;
        }
        else
        {
            // The non-resident header reads up to offset 56 (real size at 48), so shorter
            // attributes are treated as corrupt.
            if (attrLength < 64)
                return;
            ushort dataRunOffset = BitConverter.ToUInt16(rec, attrOffset + 32);
            ulong realSize = BitConverter.ToUInt64(rec, attrOffset + 48);
            ushort compressionUnit = BitConverter.ToUInt16(rec, attrOffset + 12);
            // Bit 0x0001 marks compression and 0x8000/0x4000 mark encryption or sparse flags; such
            // content cannot be read raw as plain bytes.
            target.DataCompressedOrEncrypted = (compressionUnit & 0xC001) != 0;
            target.DataResident = false;
            target.DataRuns = NtfsDataRuns.Decode(rec, attrOffset + dataRunOffset, attrOffset + attrLength);
            target.RealSize = (long)realSize;
        }
    }

    /// <summary>Applies the fixup array. Returns false when torn-write check values mismatch.</summary>
    private static bool ApplyFixups(byte[] rec, int bytesPerSector)
    {
        ushort usaOffset = BitConverter.ToUInt16(rec, 4);
        ushort usaCount = BitConverter.ToUInt16(rec, 6);
        // With no array or an unusable sector size the record is left as read and reported valid.
        if (usaCount == 0 || usaOffset + 2 > rec.Length || bytesPerSector < 2)
            return true; // nothing to apply

        byte checkLow = rec[usaOffset];
        byte checkHigh = rec[usaOffset + 1];
        bool valid = true;

        // The first array entry is the check value, so count - 1 strides are fixed.
        for (int i = 0; i < usaCount - 1; i++)
        {
            // Each 512-byte stride's last two bytes, whatever the sector size: stride 0 ends at 510
            // and stride 1 at 1022.
            int sectorEnd = (i + 1) * 512 - 2;
            int fixupPos = usaOffset + 2 + i * 2;
            if (sectorEnd + 2 > rec.Length || fixupPos + 2 > rec.Length)
                break;

            // A mismatch means the sectors were not all written together; the bytes are still
            // restored so the record remains readable, and the result is reported through
            // FixupValid.
            if (rec[sectorEnd] != checkLow || rec[sectorEnd + 1] != checkHigh)
                valid = false;

            rec[sectorEnd] = rec[fixupPos];
            rec[sectorEnd + 1] = rec[fixupPos + 1];
        }

        return valid;
    }
}
