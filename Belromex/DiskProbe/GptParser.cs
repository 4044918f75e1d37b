/*
 * Defines two mutable record-style classes that carry decoded GPT data: one partition entry, and
 * the header fields kept from a GPT header. Each stores its values in private fields that a
 * constructor sets and setters can change, exposes them again as read-only properties, and offers
 * value equality, a matching hash, a shallow Clone, positional deconstruction and a ToString built
 * from labels in the string table. Nothing here reads a disk, checks a CRC or validates ranges, so
 * callers supply values that are already decoded. Because equality and hashing cover every field,
 * changing a field through a setter also changes the instance's hash.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Belromex.Core;
using Resources.Text;

namespace DiskProbe
{
    /// <summary>A decoded GPT partition entry.</summary>
    internal sealed class GptPartitionEntry : IEquatable<GptPartitionEntry>
    {
        // Generated record -----------------------------------------------------

        public GptPartitionEntry(Guid typeGuid, Guid uniqueGuid, long firstLba, long lastLba, ulong attributes, string name)
        {
            // Stores each argument unchanged with no range check, so firstLba may exceed lastLba
            // and name may be null; equality, hashing and ToString all accept a null name.
            this.typeGuid = typeGuid;
            this.uniqueGuid = uniqueGuid;
            this.firstLba = firstLba;
            this.lastLba = lastLba;
            this.attributes = attributes;
            this.name = name;
        }

        /// <summary>
        /// Seeds the hash and is compared in Equals. Because the class is sealed, it is always
        /// typeof(GptPartitionEntry), so this check never fails for two non-null instances.
        /// </summary>
        private Type EqualityContract
            => typeof(GptPartitionEntry);

        public Guid GetTypeGuid()
            => typeGuid;

        /// <summary>
        /// Setters mutate the instance in place. An instance held as a dictionary key or in a hash
        /// set must not be changed while stored, or later lookups would use a stale hash.
        /// </summary>
        public void SetTypeGuid(Guid value)
            => typeGuid = value;

        public Guid GetUniqueGuid()
            => uniqueGuid;

        public void SetUniqueGuid(Guid value)
            => uniqueGuid = value;

        public long GetFirstLba()
            => firstLba;

        public void SetFirstLba(long value)
            => firstLba = value;

        public long GetLastLba()
            => lastLba;

        public void SetLastLba(long value)
            => lastLba = value;

        public ulong GetAttributes()
            => attributes;

        public void SetAttributes(ulong value)
            => attributes = value;

        public string GetName()
            => name;

        public void SetName(string value)
            => name = value;

        /// <summary>
        /// These read-only views return the same fields as the getters, so a value read here
        /// reflects any earlier setter call.
        /// </summary>
        public Guid TypeGuid => typeGuid;
        public Guid UniqueGuid => uniqueGuid;
        public long FirstLba => firstLba;
        public long LastLba => lastLba;
        public ulong Attributes => attributes;
        public string Name => name;

        /// <summary>
        /// Writes two table strings, then the members, then a space and '}'. AppendMembers always
        /// returns true, so the space is always written.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(StringTable.GetString67());
            builder.Append(StringTable.GetString1());
            if (this.AppendMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Writes a table label before each of the six values in field order, using each value's
        /// default text form. A null name adds nothing after its label.
        /// </summary>
        private bool AppendMembers(StringBuilder builder)
        {
            builder.Append(StringTable.GetString68());
            builder.Append(this.GetTypeGuid());
            builder.Append(StringTable.GetString69());
            builder.Append(this.GetUniqueGuid());
            builder.Append(StringTable.GetString70());
            builder.Append(this.GetFirstLba());
            builder.Append(StringTable.GetString71());
            builder.Append(this.GetLastLba());
            builder.Append(StringTable.GetString72());
            builder.Append(this.GetAttributes());
            builder.Append(StringTable.GetString15());
            builder.Append(this.GetName());
            return true;
        }

        /// <summary>
        /// Defined as the negation of ==, so the two operators can never disagree.
        /// </summary>
        public static bool operator !=(GptPartitionEntry left, GptPartitionEntry right)
            => !(left == right);

        /// <summary>
        /// Two nulls are equal, and a null on only one side gives false. A null left fails the
        /// is-not-null test, and a non-null left calls Equals, which rejects a null argument.
        /// </summary>
        public static bool operator ==(GptPartitionEntry left, GptPartitionEntry right)
            => ReferenceEquals(left, right) || left is not null && left.Equals(right);

        /// <summary>
        /// Folds the type hash and then the six field hashes in field order. At each step the
        /// running value is multiplied by -1521134295 and the next field hash is added, with int
        /// overflow wrapping in an unchecked context. A null name contributes 0. The fields hashed
        /// here are exactly those Equals compares, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode()
            => (((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<Guid>.Default.GetHashCode(typeGuid)) * -1521134295 + EqualityComparer<Guid>.Default.GetHashCode(uniqueGuid)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(firstLba)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(lastLba)) * -1521134295 + EqualityComparer<ulong>.Default.GetHashCode(attributes)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(name);

        /// <summary>
        /// A null, or an object of another type, becomes null through the as cast and so compares
        /// unequal.
        /// </summary>
        public override bool Equals(object obj)
            => Equals(obj as GptPartitionEntry);

        /// <summary>
        /// The same reference is equal at once. Otherwise every field must match, with names
        /// compared ordinally and case-sensitively, and the first mismatch ends the check.
        /// </summary>
        public bool Equals(GptPartitionEntry other)
            => ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract && EqualityComparer<Guid>.Default.Equals(typeGuid, other.typeGuid) && EqualityComparer<Guid>.Default.Equals(uniqueGuid, other.uniqueGuid) && EqualityComparer<long>.Default.Equals(firstLba, other.firstLba) && EqualityComparer<long>.Default.Equals(lastLba, other.lastLba) && EqualityComparer<ulong>.Default.Equals(attributes, other.attributes) && EqualityComparer<string>.Default.Equals(name, other.name);

        /// <summary>
        /// Returns a new instance holding the same field values. All fields are value types or a
        /// string, which cannot change in place, so setters on the copy never affect the original.
        /// </summary>
        public GptPartitionEntry Clone()
            => new GptPartitionEntry(this);

        /// <summary>
        /// Private copy constructor called by Clone; it copies the fields directly rather than
        /// going through the getters.
        /// </summary>
        private GptPartitionEntry(GptPartitionEntry original)
        {
            typeGuid = original.typeGuid;
            uniqueGuid = original.uniqueGuid;
            firstLba = original.firstLba;
            lastLba = original.lastLba;
            attributes = original.attributes;
            name = original.name;
        }

        /// <summary>
        /// Outputs the fields in constructor order, so var (type, unique, first, last, attrs, name)
        /// = entry mirrors the constructor call.
        /// </summary>
        public void Deconstruct(out Guid typeGuid, out Guid uniqueGuid, out long firstLba, out long lastLba, out ulong attributes, out string name)
        {
            typeGuid = this.GetTypeGuid();
            uniqueGuid = this.GetUniqueGuid();
            firstLba = this.GetFirstLba();
            lastLba = this.GetLastLba();
            attributes = this.GetAttributes();
            name = this.GetName();
        }
        /// <summary>
        /// Backing state for every member above. The fields are not readonly, so all members read
        /// whatever values the setters last stored.
        /// </summary>
        private Guid typeGuid;
        private Guid uniqueGuid;
        private long firstLba;
        private long lastLba;
        private ulong attributes;
        private string name;
    }

    /// <summary>
    /// The fields we care about in a GPT header (spec §5.3).
    /// </summary>
    internal sealed class GptHeader : IEquatable<GptHeader>
    {
        // Generated record -----------------------------------------------------

        public GptHeader(
            uint revision,
            uint headerSize,
            bool headerCrcValid,
            long currentLba,
            long backupLba,
            long firstUsableLba,
            long lastUsableLba,
            Guid diskGuid,
            long partitionEntriesLba,
            uint partitionEntryCount,
            uint partitionEntrySize,
            uint partitionArrayCrc32)
        {
            // Stores each argument unchanged. headerCrcValid is a flag decided by the caller: this
            // class holds no header bytes and never computes a CRC, so the flag only reflects
            // whatever the constructing code decided.
            this.revision = revision;
            this.headerSize = headerSize;
            this.headerCrcValid = headerCrcValid;
            this.currentLba = currentLba;
            this.backupLba = backupLba;
            this.firstUsableLba = firstUsableLba;
            this.lastUsableLba = lastUsableLba;
            this.diskGuid = diskGuid;
            this.partitionEntriesLba = partitionEntriesLba;
            this.partitionEntryCount = partitionEntryCount;
            this.partitionEntrySize = partitionEntrySize;
            this.partitionArrayCrc32 = partitionArrayCrc32;
        }

        /// <summary>
        /// Always typeof(GptHeader) because the class is sealed; it seeds the hash and is compared
        /// in Equals.
        /// </summary>
        private Type EqualityContract
            => typeof(GptHeader);

        public uint GetRevision()
            => revision;

        public void SetRevision(uint value)
            => revision = value;

        public uint GetHeaderSize()
            => headerSize;

        public void SetHeaderSize(uint value)
            => headerSize = value;

        /// <summary>
        /// Returns the stored flag; no check is repeated here.
        /// </summary>
        public bool IsHeaderCrcValid()
            => headerCrcValid;

        public void SetHeaderCrcValid(bool value)
            => headerCrcValid = value;

        public long GetCurrentLba()
            => currentLba;

        public void SetCurrentLba(long value)
            => currentLba = value;

        public long GetBackupLba()
            => backupLba;

        public void SetBackupLba(long value)
            => backupLba = value;

        public long GetFirstUsableLba()
            => firstUsableLba;

        public void SetFirstUsableLba(long value)
            => firstUsableLba = value;

        public long GetLastUsableLba()
            => lastUsableLba;

        public void SetLastUsableLba(long value)
            => lastUsableLba = value;

        public Guid GetDiskGuid()
            => diskGuid;

        public void SetDiskGuid(Guid value)
            => diskGuid = value;

        public long GetPartitionEntriesLba()
            => partitionEntriesLba;

        public void SetPartitionEntriesLba(long value)
            => partitionEntriesLba = value;

        public uint GetPartitionEntryCount()
            => partitionEntryCount;

        public void SetPartitionEntryCount(uint value)
            => partitionEntryCount = value;

        public uint GetPartitionEntrySize()
            => partitionEntrySize;

        public void SetPartitionEntrySize(uint value)
            => partitionEntrySize = value;

        public uint GetPartitionArrayCrc32()
            => partitionArrayCrc32;

        public void SetPartitionArrayCrc32(uint value)
            => partitionArrayCrc32 = value;

        /// <summary>
        /// These read-only views use other names. PartitionEntryLba, NumberOfPartitionEntries,
        /// SizeOfPartitionEntry and PartitionEntryArrayCrc32 read partitionEntriesLba,
        /// partitionEntryCount, partitionEntrySize and partitionArrayCrc32. The revision has no
        /// property and is read only through GetRevision.
        /// </summary>
        public uint HeaderSize => headerSize;
        public bool HeaderCrcValid => headerCrcValid;
        public long CurrentLba => currentLba;
        public long BackupLba => backupLba;
        public long FirstUsableLba => firstUsableLba;
        public long LastUsableLba => lastUsableLba;
        public Guid DiskGuid => diskGuid;
        public long PartitionEntryLba => partitionEntriesLba;
        public uint NumberOfPartitionEntries => partitionEntryCount;
        public uint SizeOfPartitionEntry => partitionEntrySize;
        public uint PartitionEntryArrayCrc32 => partitionArrayCrc32;

        /// <summary>
        /// Same layout as the partition entry's ToString: two table strings, the members, a space
        /// and '}'.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append(StringTable.GetString73());
            builder.Append(StringTable.GetString1());
            if (this.AppendMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Writes twelve labelled values in field order. The CRC flag goes through Append(bool) as
        /// True or False, and the CRC value is written as a plain decimal number.
        /// </summary>
        private bool AppendMembers(StringBuilder builder)
        {
            builder.Append(StringTable.GetString74());
            builder.Append(this.GetRevision());
            builder.Append(StringTable.GetString75());
            builder.Append(this.GetHeaderSize());
            builder.Append(StringTable.GetString36());
            builder.Append(this.IsHeaderCrcValid());
            builder.Append(StringTable.GetString28());
            builder.Append(this.GetCurrentLba());
            builder.Append(StringTable.GetString29());
            builder.Append(this.GetBackupLba());
            builder.Append(StringTable.GetString76());
            builder.Append(this.GetFirstUsableLba());
            builder.Append(StringTable.GetString77());
            builder.Append(this.GetLastUsableLba());
            builder.Append(StringTable.GetString32());
            builder.Append(this.GetDiskGuid());
            builder.Append(StringTable.GetString33());
            builder.Append(this.GetPartitionEntriesLba());
            builder.Append(StringTable.GetString34());
            builder.Append(this.GetPartitionEntryCount());
            builder.Append(StringTable.GetString35());
            builder.Append(this.GetPartitionEntrySize());
            builder.Append(StringTable.GetString78());
            builder.Append(this.GetPartitionArrayCrc32());
            return true;
        }

        public static bool operator !=(GptHeader left, GptHeader right)
            => !(left == right);

        /// <summary>
        /// Null handling matches the partition entry: two nulls are equal, a single null is
        /// unequal, and otherwise Equals decides.
        /// </summary>
        public static bool operator ==(GptHeader left, GptHeader right)
            => ReferenceEquals(left, right) || left is not null && left.Equals(right);

        /// <summary>
        /// Uses the same multiply-and-add fold as the partition entry's hash, over the type and all
        /// twelve fields, so every field that Equals compares also contributes here.
        /// </summary>
        public override int GetHashCode()
            => (((((((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(revision)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(headerSize)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(headerCrcValid)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(currentLba)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(backupLba)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(firstUsableLba)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(lastUsableLba)) * -1521134295 + EqualityComparer<Guid>.Default.GetHashCode(diskGuid)) * -1521134295 + EqualityComparer<long>.Default.GetHashCode(partitionEntriesLba)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(partitionEntryCount)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(partitionEntrySize)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(partitionArrayCrc32);

        public override bool Equals(object obj)
            => Equals(obj as GptHeader);

        /// <summary>
        /// All twelve fields must match, including headerCrcValid. A header decoded twice with
        /// different CRC outcomes therefore compares unequal even when every number agrees.
        /// </summary>
        public bool Equals(GptHeader other)
            => ReferenceEquals(this, other) || other is not null && EqualityContract == other.EqualityContract && EqualityComparer<uint>.Default.Equals(revision, other.revision) && EqualityComparer<uint>.Default.Equals(headerSize, other.headerSize) && EqualityComparer<bool>.Default.Equals(headerCrcValid, other.headerCrcValid) && EqualityComparer<long>.Default.Equals(currentLba, other.currentLba) && EqualityComparer<long>.Default.Equals(backupLba, other.backupLba) && EqualityComparer<long>.Default.Equals(firstUsableLba, other.firstUsableLba) && EqualityComparer<long>.Default.Equals(lastUsableLba, other.lastUsableLba) && EqualityComparer<Guid>.Default.Equals(diskGuid, other.diskGuid) && EqualityComparer<long>.Default.Equals(partitionEntriesLba, other.partitionEntriesLba) && EqualityComparer<uint>.Default.Equals(partitionEntryCount, other.partitionEntryCount) && EqualityComparer<uint>.Default.Equals(partitionEntrySize, other.partitionEntrySize) && EqualityComparer<uint>.Default.Equals(partitionArrayCrc32, other.partitionArrayCrc32);

        /// <summary>
        /// All twelve fields are value types, so the clone is fully independent of the original.
        /// </summary>
        public GptHeader Clone()
            => new GptHeader(this);

        private GptHeader(GptHeader original)
        {
            revision = original.revision;
            headerSize = original.headerSize;
            headerCrcValid = original.headerCrcValid;
            currentLba = original.currentLba;
            backupLba = original.backupLba;
            firstUsableLba = original.firstUsableLba;
            lastUsableLba = original.lastUsableLba;
            diskGuid = original.diskGuid;
            partitionEntriesLba = original.partitionEntriesLba;
            partitionEntryCount = original.partitionEntryCount;
            partitionEntrySize = original.partitionEntrySize;
            partitionArrayCrc32 = original.partitionArrayCrc32;
        }

        /// <summary>
        /// Outputs the fields in constructor order for positional deconstruction.
        /// </summary>
        public void Deconstruct(out uint revision, out uint headerSize, out bool headerCrcValid, out long currentLba, out long backupLba, out long firstUsableLba, out long lastUsableLba, out Guid diskGuid, out long partitionEntriesLba, out uint partitionEntryCount, out uint partitionEntrySize, out uint partitionArrayCrc32)
        {
            revision = this.GetRevision();
            headerSize = this.GetHeaderSize();
            headerCrcValid = this.IsHeaderCrcValid();
            currentLba = this.GetCurrentLba();
            backupLba = this.GetBackupLba();
            firstUsableLba = this.GetFirstUsableLba();
            lastUsableLba = this.GetLastUsableLba();
            diskGuid = this.GetDiskGuid();
            partitionEntriesLba = this.GetPartitionEntriesLba();
            partitionEntryCount = this.GetPartitionEntryCount();
            partitionEntrySize = this.GetPartitionEntrySize();
            partitionArrayCrc32 = this.GetPartitionArrayCrc32();
        }
        /// <summary>
        /// Mutable backing fields. The revision is stored here and used in equality, hashing and
        /// ToString, even though no property exposes it.
        /// </summary>
        private uint revision;
        private uint headerSize;
        private bool headerCrcValid;
        private long currentLba;
        private long backupLba;
        private long firstUsableLba;
        private long lastUsableLba;
        private Guid diskGuid;
        private long partitionEntriesLba;
        private uint partitionEntryCount;
        private uint partitionEntrySize;
        private uint partitionArrayCrc32;
    }
}
