using Belromex.Partitioning;
using Belromex.VolumeAnalysis;
using Xunit;

namespace BelviDor.Tests.Belromex;

public class VolumeAnalysisTests
{
    private static byte[] Volume(VolumeFs fs) => fs == VolumeFs.Ntfs ? DiskImages.NtfsVolume() : DiskImages.FatVolume(fat32: true);

    [Fact]
    public void AnalyzePartition_HealthyFat32_IsHealthy()
    {
        var image = DiskImages.Fat32Disk();
        var partition = PartitionAnalyzer.Analyze(image.Device()).Partitions.Single();

        var report = VolumeAnalyzer.AnalyzePartition(image.Device(), partition);

        Assert.Equal(VolumeFs.Fat32, report.Filesystem);
        Assert.Equal(VolumeState.Healthy, report.State);
        Assert.Equal(image.PartitionStartLba + 6, report.BackupBootLba);
        Assert.True(report.BackupMatchesPrimary);
        Assert.Equal(image.PartitionSectors, report.VolumeSectors);
    }

    // The overall NTFS state is not asserted: MFT record 0 is checked against hidden texts (record
    // tag and $MFT name), so it cannot pass with the stand-in string table.
    [Fact]
    public void Analyze_HealthyNtfs_BootSectorsAndMftLocated()
    {
        var report = VolumeAnalyzer.Analyze(new MemoryBlockDevice(DiskImages.NtfsVolume()), 0, 4096);

        Assert.Equal(VolumeFs.Ntfs, report.Filesystem);
        Assert.True(report.PrimaryBootValid);
        Assert.Equal(4095, report.BackupBootLba);
        Assert.True(report.BackupMatchesPrimary);
        Assert.Equal(4095, report.VolumeSectors);
        Assert.Equal(4 * 8, report.MftLba);
        Assert.Equal(2 * 8, report.MftMirrorLba);
        Assert.Equal("1024", report.Details["MftRecordSizeBytes"]);
    }

    // Damaged bytes-per-sector field (signature still there) or a fully wiped sector 0 (found
    // through the fallback locations): either way the backup copy makes it restorable.
    [Theory]
    [InlineData(VolumeFs.Ntfs, false)]
    [InlineData(VolumeFs.Ntfs, true)]
    [InlineData(VolumeFs.Fat32, false)]
    [InlineData(VolumeFs.Fat32, true)]
    public void Analyze_DamagedPrimaryBoot_RestorableFromBackup(VolumeFs fs, bool wipeSector)
    {
        var volume = Volume(fs);
        long sectors = volume.Length / 512;
        if (wipeSector) Array.Clear(volume, 0, 512);
        else Array.Clear(volume, 11, 2);

        var report = VolumeAnalyzer.Analyze(new MemoryBlockDevice(volume), 0, sectors);

        Assert.Equal(fs, report.Filesystem);
        Assert.Equal(VolumeState.BootSectorDamaged, report.State);
        Assert.False(report.PrimaryBootValid);
        Assert.True(report.BackupBootValid);
        Assert.True(report.BootSectorRestorableFromBackup);
        Assert.Equal(fs == VolumeFs.Ntfs ? sectors - 1 : 6, report.BackupBootLba);
    }

    // Root cluster marked free in both FATs is metadata damage; a second FAT copy that differs is
    // only a warning.
    [Theory]
    [InlineData(true, VolumeState.MetadataDamaged)]
    [InlineData(false, VolumeState.Degraded)]
    public void Analyze_Fat32FatDamage(bool freeRootInBothFats, VolumeState expected)
    {
        var volume = DiskImages.FatVolume(fat32: true);
        int rootEntry = 32 * 512 + BitConverter.ToInt32(volume, 44) * 4;
        Array.Clear(volume, rootEntry + BitConverter.ToInt32(volume, 36) * 512, 4);
        if (freeRootInBothFats) Array.Clear(volume, rootEntry, 4);

        var report = VolumeAnalyzer.Analyze(new MemoryBlockDevice(volume), 0, volume.Length / 512);

        Assert.Equal(expected, report.State);
    }

    // A readable region with no filesystem is Raw; a region past the device end is Unreadable.
    [Theory]
    [InlineData(0, VolumeState.Raw)]
    [InlineData(4096, VolumeState.Unreadable)]
    public void Analyze_NoFilesystem(long startLba, VolumeState expected)
    {
        var report = VolumeAnalyzer.Analyze(new MemoryBlockDevice(new byte[4096 * 512]), startLba, 2048);

        Assert.Equal(VolumeFs.Unknown, report.Filesystem);
        Assert.Equal(expected, report.State);
    }

    [Fact]
    public void LostVolumeScanner_FindsVolumesInUnallocatedRange()
    {
        byte[] ntfs = DiskImages.NtfsVolume(), fat32 = DiskImages.FatVolume(fat32: true);
        var disk = new byte[8192 * 512 + ntfs.Length + fat32.Length];
        ntfs.CopyTo(disk, 8192 * 512);
        fat32.CopyTo(disk, 8192 * 512 + ntfs.Length);
        long fatLba = 8192 + ntfs.Length / 512, diskSectors = disk.Length / 512;

        var found = LostVolumeScanner.Scan(new MemoryBlockDevice(disk), new[] { (1L, diskSectors - 1) });

        Assert.Equal(
            new[] { (8192L, VolumeFs.Ntfs, ntfs.Length / 512L, CandidateConfidence.Verified), (fatLba, VolumeFs.Fat32, fat32.Length / 512L, CandidateConfidence.Verified) },
            found.Select(c => (c.StartLba, c.Filesystem, c.VolumeSectors, c.Confidence)));
    }
}
