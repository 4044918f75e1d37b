using System;
using DiskProbe;

namespace Belromex.Partitioning;

/// <summary>
/// A single partition table entry translated into a partition-type-agnostic shape.
/// For a GPT entry, <see cref="TypeId"/> is the type GUID; for an MBR entry it is
/// the hex type byte with a two-character prefix. The type of the producing table
/// -- and therefore how to interpret <see cref="TypeId"/> -- is carried in
/// <see cref="TableType"/>.
/// </summary>
/// <param name="StartLba">First allocated sector, inclusive.</param>
/// <param name="EndLba">Last allocated sector, inclusive.</param>
/// <param name="IsExtendedContainer">
/// <c>true</c> when this entry is an extended container; such an entry is never
/// expected to hold a filesystem.
/// </param>
public sealed record PartitionInfo(
	int Index,
	string TableType,
	long StartLba,
	long EndLba,
	string TypeName,
	string TypeId,
	bool IsEfiSystem,
	bool IsBootable,
	string? Name,
	Guid? UniqueId,
	ulong GptAttributes,
	bool IsExtendedContainer,
	FilesystemHint Filesystem,
	bool FirstSectorReadable)
{
	/// <summary>Sector span, inclusive of both endpoints.</summary>
	public long SectorCount => EndLba - StartLba + 1;

	/// <summary>
	/// <c>true</c> when this entry is expected to contain a volume. Extended
	/// containers answer <c>false</c> here.
	/// </summary>
	public bool ExpectsFilesystem
	{
		get
		{
			// Extended containers are ruled out first, whatever their type identifier says.
			if (IsExtendedContainer)
			{
				return false;
			}
			// Only entries from the table type named by this resource string carry a GUID in
			// TypeId; every other table type falls through to the type-byte check below.
			if (TableType == global::Resources.Text.StringTable.GetString5())
			{
				// A TypeId that fails to parse as a GUID answers false rather than throwing, so a
				// malformed entry simply counts as not expecting a volume.
				return Guid.TryParse(TypeId, out Guid guid)
					&& GptHeaderReader.IsExpectedToHoldFilesystem(guid);
			}
			// The length check limits TypeId to a two-character prefix plus exactly two hex
			// digits, and parsing starts after the prefix; for example "0x83" parses as byte 0x83,
			// while a shorter, longer or non-hex value answers false.
			return TypeId.Length == 4
				&& byte.TryParse(TypeId.AsSpan(2), System.Globalization.NumberStyles.HexNumber,
					null, out byte typeByte)
				&& MbrParser.IsExpectedToHoldFilesystem(typeByte);
		}
	}
}

/// <summary>
/// An unallocated gap between partitions.
/// </summary>
/// <param name="StartLba">First unallocated sector, inclusive.</param>
/// <param name="EndLba">Last unallocated sector, inclusive.</param>
public sealed record UnallocatedRange(long StartLba, long EndLba)
{
	/// <summary>Sector span, inclusive of both endpoints.</summary>
	public long SectorCount => EndLba - StartLba + 1;
}

/// <summary>
/// The fields read from one GPT header, together with the state it was found in.
/// </summary>
public sealed record GptHeaderInfo(
	HeaderState State,
	long HeaderLba,
	long? MyLba,
	long? AlternateLba,
	long? FirstUsableLba,
	long? LastUsableLba,
	Guid? DiskGuid,
	long? EntriesLba,
	uint? EntryCount,
	uint? EntrySize,
	bool? HeaderCrcValid,
	bool? EntriesCrcValid);

/// <summary>
/// A shape-level observation about a partition layout.
/// </summary>
/// <param name="Severity">How serious the observation is.</param>
/// <param name="Code">Machine-readable identifier.</param>
/// <param name="Message">Human-readable detail.</param>
public sealed record PartitionFinding(FindingSeverity Severity, string Code, string Message);
