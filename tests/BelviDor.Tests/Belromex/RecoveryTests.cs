/*
 * Tests RecoverySession on disk images made by DiskImages: listing, reading and exporting files on
 * NTFS, FAT and exFAT volumes, grading a deleted exFAT entry whose cluster a live file uses, and
 * handling sectors that fail to read. ThreeVolumeDisk lays volumes back to back and writes their
 * MBR entries, FailingDevice throws for chosen sectors, and ListedPath turns a sample path into
 * the form the session lists. Exporting tests write into a fresh temp folder that is deleted in a
 * finally block.
 */
using Belromex.Core.Contracts;
using Belromex.Core.Safety;
using Belromex.Engines.Filesystem.ExFat;
using Belromex.Engines.Filesystem.Ntfs;
using Belromex.Recovery;
using Xunit;

namespace BelviDor.Tests.Belromex;

public class RecoveryTests
{
    /// <summary>An MBR disk with an NTFS, a FAT16 and an exFAT partition, one after another, each holding the sample files.</summary>
    private static MemoryBlockDevice ThreeVolumeDisk()
    {
        // Each builder receives its start LBA because the volume is built for that position on the
        // disk.
        var builders = new (Func<long, byte[]> Build, byte Type)[]
        {
            (start => DiskImages.NtfsVolume(null, start), 0x07),
            (start => DiskImages.FatVolume(false, null, start), 0x0E),
            (start => DiskImages.ExFatVolume(null, start), 0x07),
        };
        var parts = new List<(long Start, byte[] Volume, byte Type)>();
        // Each volume starts right after the previous one: next advances by the volume's sector
        // count.
        long next = DiskImages.DefaultPartitionStartLba;
        foreach (var (build, type) in builders)
        {
            var volume = build(next);
            parts.Add((next, volume, type));
            next += volume.Length / DiskImages.SectorSize;
        }
        // The disk ends exactly where the last volume ends.
        var disk = new byte[next * DiskImages.SectorSize];
        for (int i = 0; i < parts.Count; i++)
        {
            parts[i].Volume.CopyTo(disk, parts[i].Start * DiskImages.SectorSize);
            // Entry i is at 446 + i * 16, with the type at +4, start LBA at +8 and sector count at
            // +12.
            disk[446 + i * 16 + 4] = parts[i].Type;
            BitConverter.GetBytes((uint)parts[i].Start).CopyTo(disk, 446 + i * 16 + 8);
            BitConverter.GetBytes((uint)(parts[i].Volume.Length / DiskImages.SectorSize)).CopyTo(disk, 446 + i * 16 + 12);
        }
        disk[510] = 0x55;
        disk[511] = 0xAA;
        return new MemoryBlockDevice(disk);
    }

    /// <summary>FAT keeps a deleted name without its first character.</summary>
    private static string ListedPath(DiskImages.ImageFile file, RecoveryFilesystem fs)
        => (fs == RecoveryFilesystem.Fat && file.Deleted ? "_" + file.Path[1..] : file.Path).Replace('/', '\\');

    [Fact]
    public void Lists_reads_and_exports_the_files_of_every_volume_of_an_mbr_disk()
    {
        var session = new RecoverySession(ThreeVolumeDisk());
        // Volumes appear in partition-table order.
        Assert.Equal([RecoveryFilesystem.Ntfs, RecoveryFilesystem.Fat, RecoveryFilesystem.ExFat], session.Volumes.Select(v => v.Filesystem));

        string root = Path.Combine(Path.GetTempPath(), "belromex-recovery-" + Guid.NewGuid().ToString("N"));
        try
        {
            foreach (var volume in session.Volumes)
            {
                var listing = session.Scan(volume);
                Assert.Empty(listing.Warnings);
                // The only directory is Docs at the root, whose Directory is the empty string.
                var docs = Assert.Single(listing.Files, f => f.IsDirectory);
                Assert.Equal(("Docs", "Docs", ""), (docs.Name, docs.Path, docs.Directory));
                var files = listing.Files.Where(f => !f.IsDirectory).ToDictionary(f => f.Path);
                Assert.Equal(DiskImages.SampleFiles.Count, files.Count);
                Assert.Equal(".txt", files["readme.txt"].Extension);
                Assert.Equal("Docs", files[@"Docs\notes.txt"].Directory);
                foreach (var sample in DiskImages.SampleFiles)
                {
                    var file = files[ListedPath(sample, volume.Filesystem)];
                    // Deleted samples grade Recoverable and live ones Intact, each with its full
                    // length as size.
                    Assert.Equal((sample.Deleted, sample.Deleted ? RecoveryQuality.Recoverable : RecoveryQuality.Intact, (long)sample.Content.Length),
                        (file.IsDeleted, file.Quality, file.Size));
                    // int.MaxValue as the count reads the whole file; backedUp counts bytes that
                    // came from disk and equals the length when no read fails.
                    Assert.Equal(sample.Content, session.ReadContent(file, 0, int.MaxValue, out long backedUp));
                    Assert.Equal(sample.Content.Length, backedUp);
                }
                // A read from an offset across a cluster (and, for the long-named file, a fragment) boundary.
                Assert.Equal(DiskImages.SampleFiles[1].Content[4000..4600], session.ReadContent(files["Long File Name Example.bin"], 4000, 600, out _));

                // true keeps the directory tree, false puts every file straight into the folder.
                foreach (bool keep in new[] { true, false })
                {
                    string folder = Path.Combine(root, volume.Filesystem + "-" + keep);
                    var summary = session.Export(listing.Files, folder, keep, new Progress<ExportProgress>(), CancellationToken.None);

                    // Counts for the whole listing, directory entry included.
                    Assert.Equal((4, 0, 1, 0), (summary.Complete, summary.Partial, summary.Skipped, summary.Failed));
                    foreach (var sample in DiskImages.SampleFiles)
                    {
                        string relative = ListedPath(sample, volume.Filesystem);
                        // With keep, backslashes become the platform separator; otherwise the name
                        // after the last backslash is used, and for a root file LastIndexOf gives
                        // -1 so the whole name stays.
                        relative = keep ? relative.Replace('\\', Path.DirectorySeparatorChar) : relative[(relative.LastIndexOf('\\') + 1)..];
                        Assert.Equal(sample.Content, File.ReadAllBytes(Path.Combine(folder, relative)));
                    }
                    // The manifest has one line for each item plus one more.
                    Assert.Equal(summary.Items.Count + 1, File.ReadAllLines(summary.ManifestPath).Length);
                }
            }
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }

    /// <summary>A device whose listed sectors fail to read.</summary>
    private sealed class FailingDevice(MemoryBlockDevice inner, HashSet<long> bad) : IBlockDevice
    {
        public string Id => inner.Id;
        public string DisplayName => inner.DisplayName;
        public long CapacityBytes => inner.CapacityBytes;
        public bool IsWritable => false;
        public int LogicalSectorSize => 512;
        public int PhysicalSectorSize => 512;
        public bool? PredictedFailure => null;
        public void WriteSectors(long startLba, byte[] data, AccessGrant writeGrant) => throw new NotSupportedException();

        /// <summary>
        /// A read fails as a whole if any requested sector is in the bad set, even when the rest
        /// are good.
        /// </summary>
        public byte[] ReadSectors(long startLba, int sectorCount) =>
            Enumerable.Range(0, sectorCount).Any(s => bad.Contains(startLba + s))
                ? throw new IOException($"bad sector in LBA {startLba} + {sectorCount}")
                : inner.ReadSectors(startLba, sectorCount);
    }

    [Fact]
    public void ExFat_deleted_file_whose_cluster_a_live_file_took_is_overwritten()
    {
        // Adds a deleted file to the standard samples so its entry can be pointed at a live file's
        // cluster.
        var image = DiskImages.ExFatDisk([.. DiskImages.SampleFiles, new("reused.dat", DiskImages.Pattern(100, 17), Deleted: true)]);
        // The reader supplies readme.txt's first cluster and the byte offset of reused.dat's
        // primary entry.
        var entries = new ExFatVolumeReader(image.Device(), image.PartitionByteOffset).EnumerateEntries().ToDictionary(e => e.Path);
        // The deleted entry's first cluster (in its stream extension, 32 bytes on) now holds readme.txt.
        BitConverter.GetBytes(entries[@"\readme.txt"].FirstCluster).CopyTo(image.Bytes, entries[@"\reused.dat"].PrimaryEntryPhysicalOffset + 32 + 20);
        // Built after the bytes are patched, so its scan sees the changed entry.
        var session = new RecoverySession(image.Device());

        var files = session.Scan(session.Volumes.Single()).Files.ToDictionary(f => f.Path);

        // The reused cluster makes reused.dat Overwritten, while the untouched deleted.dat stays
        // Recoverable.
        Assert.Equal((RecoveryQuality.Overwritten, RecoveryQuality.Recoverable), (files["reused.dat"].Quality, files["deleted.dat"].Quality));
    }

    [Fact]
    public void Unreadable_sectors_are_zero_filled_and_a_wholly_unreadable_file_fails()
    {
        var image = DiskImages.NtfsDisk();
        var reader = new NtfsVolumeReader(image.Device(), image.PartitionByteOffset);
        var records = reader.EnumerateRecords().Where(r => r.FileName is not null).ToDictionary(r => r.FileName!);
        // The second sector of the long-named file and every sector of notes.txt fail.
        var bad = new HashSet<long> { reader.GetDataExtents(records["Long File Name Example.bin"])[0].PhysicalOffset / DiskImages.SectorSize + 1 };
        // Marks every sector of every notes.txt extent, so none of that file can be read.
        foreach (var extent in reader.GetDataExtents(records["notes.txt"]))
            for (long at = extent.PhysicalOffset; at < extent.PhysicalOffset + extent.Length; at += DiskImages.SectorSize)
                bad.Add(at / DiskImages.SectorSize);

        var session = new RecoverySession(new FailingDevice(image.Device(), bad));
        var files = session.Scan(session.Volumes.Single()).Files.Where(f => !f.IsDirectory).ToList();
        var (longFile, notes) = (files.Single(f => f.Name == "Long File Name Example.bin"), files.Single(f => f.Name == "notes.txt"));

        // Of 2048 bytes read, the failing second sector comes back as 512 zero bytes and backedUp
        // is 2048 - 512 = 1536.
        Assert.Equal(new byte[512], session.ReadContent(longFile, 0, 2048, out long backedUp)[512..1024]);
        Assert.Equal(1536, backedUp);
        // A file with no readable sector throws instead of returning zeros.
        Assert.Throws<IOException>(() => session.ReadContent(notes, 0, 100, out _));

        string folder = Path.Combine(Path.GetTempPath(), "belromex-recovery-" + Guid.NewGuid().ToString("N"));
        try
        {
            var summary = session.Export([longFile, notes], folder, false, new Progress<ExportProgress>(), CancellationToken.None);

            // The 6000-byte file is written in full as Partial, with its one bad sector counted as
            // 512 unreadable bytes.
            Assert.Equal((ExportStatus.Partial, 6000L, 512L), (summary.Items[0].Status, summary.Items[0].BytesWritten, summary.Items[0].UnreadableBytes));
            var expected = DiskImages.SampleFiles[1].Content.ToArray();
            // The expected export is the sample with bytes 512..1023 zeroed.
            Array.Clear(expected, 512, 512);
            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(folder, longFile.Name)));
            // notes.txt fails with all 5000 of its bytes unreadable, and no file is created for
            // it.
            Assert.Equal((ExportStatus.Failed, 5000L), (summary.Items[1].Status, summary.Items[1].UnreadableBytes));
            Assert.False(File.Exists(Path.Combine(folder, "notes.txt")));
            Assert.Equal((0, 1, 1), (summary.Complete, summary.Partial, summary.Failed));
            Assert.Contains("Partial,Long File Name Example.bin,6000", File.ReadAllText(summary.ManifestPath));
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
