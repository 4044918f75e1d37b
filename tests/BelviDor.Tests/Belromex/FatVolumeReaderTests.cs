/*
 * Checks the FAT volume reader against generated FAT16 and FAT32 disk images. One test covers
 * enumerating live and deleted entries, long names and modified times, and where each entry's 8.3
 * record sits on the device. It also reads each file's data extents from the image bytes and
 * compares them with the known sample content. A second test checks that boot-sector detection
 * accepts FAT and rejects NTFS and exFAT volumes.
 */
using System.Text;
using Belromex.Engines.Filesystem;
using Belromex.Engines.Filesystem.Fat;
using Xunit;

namespace BelviDor.Tests;

public class FatVolumeReaderTests
{
    /// <summary>
    /// Joins the bytes of each extent in order, so a fragmented file comes back whole; offsets and
    /// lengths are cast to int, so the image must fit in an int-indexed array.
    /// </summary>
    private static byte[] Read(MemoryBlockDevice device, IEnumerable<DataExtent> extents) =>
        extents.SelectMany(e => device.Image.AsSpan((int)e.PhysicalOffset, (int)e.Length).ToArray()).ToArray();

    /// <summary>
    /// Single throws unless exactly one sample file has this path.
    /// </summary>
    private static byte[] Content(string path) => DiskImages.SampleFiles.Single(f => f.Path == path).Content;

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Reads_live_and_deleted_entries_long_names_extents_and_entry_offsets(bool fat32)
    {
        var image = fat32 ? DiskImages.Fat32Disk() : DiskImages.Fat16Disk();
        var device = image.Device();
        var reader = new FatVolumeReader(device, image.PartitionByteOffset);

        // ToDictionary throws on a repeated path, so this line also asserts that every enumerated
        // path is unique.
        var entries = reader.EnumerateEntries().ToDictionary(e => e.Path);

        Assert.Equal(fat32, reader.IsFat32);
        var longName = entries["/Long File Name Example.bin"];
        // The deleted entry's first name character is lost, so it surfaces with an underscore and
        // is flagged NameIncomplete.
        var deleted = entries["/_eleted.dat"];
        Assert.True(entries["/Docs"].IsDirectory);
        // Dot and dot-dot directory records must be skipped, not reported as entries.
        Assert.DoesNotContain(entries.Keys, path => path.EndsWith("/.") || path.EndsWith("/.."));
        Assert.True(longName.InUse && !longName.NameIncomplete);
        Assert.Equal(DiskImages.FileTime, longName.Modified);
        Assert.True(!deleted.InUse && deleted.NameIncomplete);
        Assert.Equal(2500, deleted.Size);
        // Each entry offset points at that entry's 8.3 record on the device (root region, root or sub-folder cluster).
        foreach (var (path, shortName) in new[]
                 {
                     ("/readme.txt", "README  TXT"), ("/Long File Name Example.bin", "LONGFI~1BIN"),
                     ("/Docs/notes.txt", "NOTES   TXT"), ("/_eleted.dat", "\u00E5ELETED DAT"),
                 })
            Assert.Equal(shortName, Encoding.Latin1.GetString(device.Image, (int)entries[path].PrimaryEntryPhysicalOffset, 11));

        // The live file is fragmented: its FAT chain gives two extents. The deleted file is assumed contiguous.
        Assert.Equal(2, reader.GetDataExtents(longName).Count);
        Assert.Equal(Content("Long File Name Example.bin"), Read(device, reader.GetDataExtents(longName)));
        Assert.Equal(Content("Docs/notes.txt"), Read(device, reader.GetDataExtents(entries["/Docs/notes.txt"])));
        Assert.Equal(Content("deleted.dat"), Read(device, reader.GetDataExtents(deleted)));
        // The deleted file's clusters are free in the FAT, while the live file's chain still holds
        // them.
        Assert.False(reader.AnyClusterAllocated(deleted));
        Assert.True(reader.AnyClusterAllocated(longName));
    }

    [Fact]
    public void Only_fat_boot_sectors_look_like_fat()
    {
        // The range copies the first 512 bytes, the boot sector, which is all LooksLikeFat
        // receives.
        byte[] Boot(byte[] volume) => volume[..512];

        Assert.True(FatVolumeReader.LooksLikeFat(Boot(DiskImages.FatVolume(false))));
        Assert.False(FatVolumeReader.LooksLikeFat(Boot(DiskImages.NtfsVolume())));
        Assert.False(FatVolumeReader.LooksLikeFat(Boot(DiskImages.ExFatVolume())));
    }
}
