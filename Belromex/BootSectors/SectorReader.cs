namespace BootSectors;

/// <summary>
/// Bounded reader over one volume of a backing device.
/// Reads are addressed in the logical sector size of the backing device.
/// </summary>
internal sealed class SectorReader
{
	private readonly Belromex.Core.Contracts.IBlockDevice _device;
	private readonly long _startSector;
	private readonly long _sectorCount;

	/// <summary>Creates a reader for a volume whose boot sector begins at <paramref name="startLba"/>.</summary>
	public SectorReader(Belromex.Core.Contracts.IBlockDevice device, long startLba, long sectorCount)
	{
		_device = device;
		_startSector = startLba;
		_sectorCount = sectorCount;
	}

	/// <summary>The backing device.</summary>
	public Belromex.Core.Contracts.IBlockDevice GetDevice() => _device;

	/// <summary>First LBA of the volume.</summary>
	public long GetStartSector() => _startSector;

	/// <summary>Volume span in sectors.</summary>
	public long GetSectorCount() => _sectorCount;

	/// <summary>Logical sector size of the backing device.</summary>
	public int GetSectorSize() => GetDevice().LogicalSectorSize;

	/// <summary>
	/// Reads <paramref name="count"/> bytes at a volume-relative byte offset. Returns <c>null</c> on
	/// failure or out-of-range.
	/// </summary>
	public byte[]? ReadBytes(long volumeByteOffset, int count)
	{
		if (volumeByteOffset < 0 || count <= 0)
		{
			return null;
		}
		// The volume start is converted to bytes using the device's logical sector size, so
		// StartLba must be in that unit.
		long absoluteBytes = GetStartSector() * GetSectorSize() + volumeByteOffset;
		// Bounds are checked against the device capacity, not the volume span, so reads past the
		// volume end still succeed while they stay on the device.
		if (absoluteBytes + count > GetDevice().CapacityBytes)
		{
			return null;
		}

		// A read that starts mid-sector is widened to whole sectors and sliced. With 512-byte
		// sectors, absolute byte 1000 and count 100 give first sector 1, inner offset 488 and 2
		// sectors read.
		long firstSector = absoluteBytes / GetSectorSize();
		int innerOffset = (int)(absoluteBytes % GetSectorSize());
		int sectorsToRead = (innerOffset + count + GetSectorSize() - 1) / GetSectorSize();
		try
		{
			byte[] raw = GetDevice().ReadSectors(firstSector, sectorsToRead);
			// Aligned reads whose length is an exact sector multiple are returned without copying.
			if (innerOffset == 0 && raw.Length == count)
			{
				return raw;
			}
			byte[] sliced = new byte[count];
			Array.Copy(raw, innerOffset, sliced, 0, count);
			return sliced;
		}
		catch (Exception ex) when (ex is IOException or ArgumentOutOfRangeException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>Reads the sector at the given <b>volume-relative</b> sector index.</summary>
	public byte[]? ReadSector(long volumeSectorIndex)
		=> ReadBytes(volumeSectorIndex * GetSectorSize(), GetSectorSize());
}

internal static class ByteFieldReader
{
	/// <summary>
	/// BitConverter uses host byte order, so these match little-endian on-disk fields only on
	/// little-endian hosts.
	/// </summary>
	public static ushort ReadUInt16(byte[] buf, int offset) => BitConverter.ToUInt16(buf, offset);
	public static uint ReadUInt32(byte[] buf, int offset) => BitConverter.ToUInt32(buf, offset);
	public static ulong ReadUInt64(byte[] buf, int offset) => BitConverter.ToUInt64(buf, offset);

	public static bool MatchesAscii(byte[] buf, int offset, string ascii)
	{
		// Each character is compared as its low byte, so only ASCII text matches reliably.
		if (offset + ascii.Length > buf.Length)
		{
			return false;
		}
		for (int i = 0; i < ascii.Length; i++)
		{
			if (buf[offset + i] != (byte)ascii[i])
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Zero and negative values are never powers of two.
	/// </summary>
	public static bool IsPowerOfTwo(long value) => value > 0 && (value & (value - 1)) == 0;
}
