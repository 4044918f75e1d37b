/*
 * Decodes the four primary partition slots of a 512-byte MBR sector. HasSignature checks the two
 * signature bytes at the end of the sector. Parse copies each 16-byte slot's status byte, type
 * byte, start sector and sector count into an MbrPartitionEntry value, and that struct answers
 * simple questions about one slot. GetTypeName maps known type bytes to display strings, falling
 * back to a table prefix plus the byte formatted with a table format string. Calling HasSignature
 * before Parse guarantees the span is long enough for Parse.
 */
using System;
using System.Collections.Generic;
using Belromex.Core;
using Resources.Text;

namespace DiskProbe
{
    /// <summary>A decoded MBR partition table entry (the raw 16-byte slot).</summary>
    internal struct MbrPartitionEntry : IEquatable<MbrPartitionEntry>
    {
        // Generated record -----------------------------------------------------

        public MbrPartitionEntry(int index, byte status, byte partitionType, uint startLba, uint sectorCount)
        {
            // Stores values as given. Parse sets index to the slot position, 0 to 3, but any int
            // is accepted.
            this.index = index;
            this.status = status;
            this.partitionType = partitionType;
            this.startLba = startLba;
            this.sectorCount = sectorCount;
        }

        public int GetIndex()
            => index;

        /// <summary>
        /// Setters change only the copy they are called on. Calling one on an array element updates
        /// that element, but calling it on a value already copied out leaves the stored slot
        /// untouched.
        /// </summary>
        public void SetIndex(int value)
            => index = value;

        public byte GetStatus()
            => status;

        public void SetStatus(byte value)
            => status = value;

        public byte GetPartitionType()
            => partitionType;

        public void SetPartitionType(byte value)
            => partitionType = value;

        public uint GetStartLba()
            => startLba;

        public void SetStartLba(uint value)
            => startLba = value;

        public uint GetSectorCount()
            => sectorCount;

        public void SetSectorCount(uint value)
            => sectorCount = value;

        public byte BootIndicator => status;
        public byte PartitionType => partitionType;
        public uint FirstLba => startLba;
        public uint SectorCount => sectorCount;

        /// <summary>
        /// True only when type, sector count and start are all zero. Status and index are ignored,
        /// so a slot whose only nonzero field is its status byte still counts as empty.
        /// </summary>
        public bool IsEmpty
            => this.GetPartitionType() == 0 && this.GetSectorCount() == 0 && this.GetStartLba() == 0;

        /// <summary>
        /// Accepts exactly the two status values 0x00 and 0x80; any other byte, such as 0x01,
        /// returns false.
        /// </summary>
        public bool HasValidBootIndicator()
        {
            byte value = GetStatus();
            return value == 0 || value == 0x80;
        }

        /// <summary>
        /// True for any of three type bytes; the start and size fields are not consulted.
        /// </summary>
        public bool IsExtended()
        {
            byte value = this.GetPartitionType();
            return value is 0x05 or 0x0F or 0x85;
        }

        /// <summary>
        /// Matches the single type byte 0xEE regardless of start, size or status.
        /// </summary>
        public bool IsGptProtective()
            => this.GetPartitionType() == 0xEE;

        /// <summary>
        /// Besides the five stored fields, the text includes the four derived flags, each
        /// recomputed from the fields at call time.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new();
            builder.Append(StringTable.GetString38());
            builder.Append(StringTable.GetString1());
            if (this.AppendMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendMembers(System.Text.StringBuilder builder)
        {
            builder.Append(StringTable.GetString39());
            builder.Append(this.GetIndex());
            builder.Append(StringTable.GetString40());
            builder.Append(GetStatus());
            builder.Append(StringTable.GetString41());
            builder.Append(this.GetPartitionType());
            builder.Append(StringTable.GetString9());
            builder.Append(this.GetStartLba());
            builder.Append(StringTable.GetString21());
            builder.Append(this.GetSectorCount());
            builder.Append(StringTable.GetString42());
            builder.Append(this.IsEmpty);
            builder.Append(StringTable.GetString43());
            builder.Append(this.HasValidBootIndicator());
            builder.Append(StringTable.GetString44());
            builder.Append(this.IsExtended());
            builder.Append(StringTable.GetString45());
            builder.Append(this.IsGptProtective());
            return true;
        }

        public static bool operator !=(MbrPartitionEntry left, MbrPartitionEntry right)
            => !(left == right);

        /// <summary>
        /// A struct is never null, so == simply compares all five fields through Equals.
        /// </summary>
        public static bool operator ==(MbrPartitionEntry left, MbrPartitionEntry right)
            => left.Equals(right);

        /// <summary>
        /// Folds the five field hashes with the same multiplier as the GPT records, but without a
        /// type seed.
        /// </summary>
        public override int GetHashCode()
            => (((EqualityComparer<int>.Default.GetHashCode(index) * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(status)) * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(partitionType)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(startLba)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(sectorCount);

        /// <summary>
        /// A null or a boxed value of another type gives false; a boxed MbrPartitionEntry is
        /// unboxed and compared field by field.
        /// </summary>
        public override bool Equals(object obj)
            => obj is MbrPartitionEntry && Equals((MbrPartitionEntry)obj);

        /// <summary>
        /// index takes part in equality, so two slots with identical contents at different
        /// positions compare unequal.
        /// </summary>
        public bool Equals(MbrPartitionEntry other)
            => EqualityComparer<int>.Default.Equals(index, other.index) && EqualityComparer<byte>.Default.Equals(status, other.status) && EqualityComparer<byte>.Default.Equals(partitionType, other.partitionType) && EqualityComparer<uint>.Default.Equals(startLba, other.startLba) && EqualityComparer<uint>.Default.Equals(sectorCount, other.sectorCount);

        /// <summary>
        /// Outputs the five fields in constructor order.
        /// </summary>
        public void Deconstruct(out int index, out byte status, out byte partitionType, out uint startLba, out uint sectorCount)
        {
            index = this.GetIndex();
            status = GetStatus();
            partitionType = this.GetPartitionType();
            startLba = this.GetStartLba();
            sectorCount = this.GetSectorCount();
        }
        /// <summary>
        /// Backing fields that every accessor and derived flag reads; they are mutable through the
        /// setters.
        /// </summary>
        private int index;
        private byte status;
        private byte partitionType;
        private uint startLba;
        private uint sectorCount;
    }

    /// <summary>
    /// Stateless helpers that work on a caller-supplied sector span and keep no reference to it.
    /// </summary>
    internal static class MbrParser
    {
        /// <summary>
        /// Needs at least 512 bytes, with 0x55 at offset 510 and 0xAA at offset 511. A shorter span
        /// returns false before any byte is read, because &amp;&amp; stops at the failed length
        /// test.
        /// </summary>
        public static bool HasSignature(ReadOnlySpan<byte> sector)
            => sector.Length >= 512 && sector[510] == 0x55 && sector[511] == 0xAA;

        public static MbrPartitionEntry[] Parse(ReadOnlySpan<byte> sector)
        {
            // Always returns four entries, empty slots included, so callers filter them with
            // IsEmpty. The span must hold at least 510 bytes because slot 3 ends at offset 509; a
            // shorter span throws on indexing or Slice.
            MbrPartitionEntry[] entries = new MbrPartitionEntry[4];
            for (int i = 0; i < 4; i++)
            {
                // Slot i starts at 446 + i * 16, so slot 0 is at 446 and slot 3 at 494. Within a
                // slot, byte 0 is the status and byte 4 the type. Bytes 8 to 11 hold the start
                // sector and bytes 12 to 15 the count, both read by BitConverter in the host byte
                // order.
                int offset = 446 + i * 16;
                entries[i] = new MbrPartitionEntry(
                    i,
                    sector[offset],
                    sector[offset + 4],
                    System.BitConverter.ToUInt32(sector.Slice(offset + 8, 4)),
                    System.BitConverter.ToUInt32(sector.Slice(offset + 12, 4)));
            }
            return entries;
        }

        // Human-readable type name for well-known MBR type bytes (informational only).
        public static string GetTypeName(byte type)
            => type switch
            {
                0x01 => StringTable.GetString46(),
                0x04 => StringTable.GetString47(),
                0x05 => StringTable.GetString48(),
                0x06 => StringTable.GetString49(),
                0x07 => StringTable.GetString50(),
                0x0B => StringTable.GetString51(),
                0x0C => StringTable.GetString52(),
                0x0E => StringTable.GetString53(),
                0x0F => StringTable.GetString54(),
                0x27 => StringTable.GetString55(),
                0x82 => StringTable.GetString56(),
                0x83 => StringTable.GetString57(),
                0x85 => StringTable.GetString58(),
                0x8E => StringTable.GetString59(),
                0xA5 => StringTable.GetString60(),
                0xAF => StringTable.GetString61(),
                0xEE => StringTable.GetString62(),
                0xEF => StringTable.GetString63(),
                0xFD => StringTable.GetString64(),
                _ => StringTable.GetString65() + type.ToString(StringTable.GetString66()),
            };

        // MBR type bytes of common data partitions.
        public static bool IsExpectedToHoldFilesystem(byte type)
            => type is 0x01 or 0x04 or 0x06 or 0x07 or 0x0B or 0x0C or 0x0E or 0x27 or 0xEF;
    }

}
