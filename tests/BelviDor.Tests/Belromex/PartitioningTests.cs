/*
 * Tests partition analysis, table planning, backup, guarded writing and restore on a 64 MiB
 * in-memory disk whose sector 0 is filled in by hand. Disk and MbrDisk write the image bytes
 * directly, Blank supplies an analysis of an empty disk for planning, and PlanAndBackUp plans the
 * two-volume MBR layout and saves a backup of the sectors the plan touches before any write. Tests
 * that write first get a grant from a SafetyEngine with an in-memory audit sink and hand it to
 * WriteSectors, Apply or Restore. Backup files go into a temporary folder made for each test
 * instance and removed on Dispose.
 */
using System.Buffers.Binary;
using Belromex.Core.Contracts;
using Belromex.Core.Safety;
using Belromex.Partitioning;
using Xunit;

namespace BelviDor.Tests;

/// <summary>
/// Partition analysis, table planning, backup, guarded write and restore on a 64 MiB in-memory disk.
/// </summary>
public sealed class PartitioningTests : IDisposable
{
    /// <summary>
    /// 64 MiB at 512 bytes a sector is 131072 sectors.
    /// </summary>
    private const long DiskSectors = 64L * 1024 * 1024 / 512;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and backup
    /// files never collide.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("belromex-partitioning").FullName;

    /// <summary>
    /// Deleting recursively also removes every backup written during the test.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A blank disk whose sector 0 already holds boot code and the 0x55AA signature.</summary>
    private static MemoryBlockDevice Disk(string id = "mem0")
    {
        var image = new byte[DiskSectors * 512];
        // A non-zero pattern over the 440 boot-code bytes lets a test check that a planned MBR
        // keeps them; the loop stops before the partition table at 0x1BE.
        for (var i = 0; i < 440; i++) image[i] = (byte)(i * 7 + 1);
        image[510] = 0x55;
        image[511] = 0xAA;
        return new MemoryBlockDevice(image, 512, id);
    }

    /// <summary>An MBR disk with NTFS at 2048 (20480 sectors) and FAT32 at 43008 (20480 sectors), a gap between.</summary>
    private static MemoryBlockDevice MbrDisk()
    {
        var disk = Disk();
        // Each tuple is entry slot, type byte and start LBA; both entries get a length of 20480
        // sectors below.
        foreach (var (slot, type, start) in new[] { (0, (byte)0x07, 2048u), (1, (byte)0x0C, 43008u) })
        {
            // Entry n starts at 0x1BE + n * 16, so slot 1 is at 0x1CE.
            var entry = disk.Image.AsSpan(0x1BE + slot * 16, 16);
            entry[4] = type;
            // Start LBA at offset 8 and sector count at offset 12, little-endian; 2048 + 20480 - 1
            // = 22527 ends the first entry, leaving 22528..43007 free.
            BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], start);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], 20480);
        }
        return disk;
    }

    /// <summary>
    /// With protectiveMbr the analysis reports a damaged GPT scheme behind a protective MBR, which
    /// a plan for an MBR table must refuse.
    /// </summary>
    private static PartitionAnalysis Blank(bool protectiveMbr = false) => new()
    {
        Scheme = protectiveMbr ? PartitionScheme.GptDamaged : PartitionScheme.None,
        TotalSectors = DiskSectors,
        SectorSize = 512,
        MbrSignaturePresent = true,
        ProtectiveMbr = protectiveMbr,
    };

    /// <summary>
    /// NTFS covers 2048..43007 and FAT32 43008..63487, back to back and well inside the 131072
    /// sectors.
    /// </summary>
    private static readonly NewPartition[] TwoVolumes =
    [
        new(2048, 40960, FilesystemHint.Ntfs, "Data"),
        new(43008, 20480, FilesystemHint.Fat32, "Boot"),
    ];

    /// <summary>
    /// Plans against Blank() instead of analysing the disk, so the layout fits no matter what
    /// sector 0 holds; the backup name is a new Guid so repeated calls never collide.
    /// </summary>
    private (TablePlan Plan, string BackupPath) PlanAndBackUp(IBlockDevice disk)
    {
        var plan = PartitionTableBuilder.Plan(disk, Blank(), TwoVolumes, PartitionScheme.Mbr);
        var path = Path.Combine(_dir, Guid.NewGuid() + ".bak");
        PartitionTableWriter.SaveBackup(disk, plan, path, "before new MBR");
        return (plan, path);
    }

    /// <summary>
    /// A new SafetyEngine for each call; the grant is tied to the disk passed in, which is how a
    /// grant for another disk is made.
    /// </summary>
    private static AccessGrant WriteGrant(IBlockDevice disk) =>
        new SafetyEngine(new InMemoryAuditSink()).AuthorizeWrite(disk, "tester", "new partition table");

    [Fact]
    public void Analyze_MbrDisk_FindsBothPartitionsAndTheGap()
    {
        var analysis = PartitionAnalyzer.Analyze(MbrDisk());

        Assert.Equal(PartitionScheme.Mbr, analysis.Scheme);
        Assert.Equal(DiskSectors, analysis.TotalSectors);
        // The type names come from the hidden table: its stand-in names the entry for 0x07 and 0x0C.
        Assert.Equal(
            [(2048L, 22527L, "GetString50"), (43008L, 63487L, "GetString52")],
            analysis.Partitions.Select(p => (p.StartLba, p.EndLba, p.TypeName)).ToArray());
        // The gap runs from just past the NTFS end (22527) to just before the FAT32 start (43008).
        Assert.Contains(analysis.Unallocated, u => u.StartLba == 22528 && u.EndLba == 43007);
    }

    [Fact]
    public void MbrPlan_VerifyApplyAndRestore()
    {
        var disk = MbrDisk();
        var original = disk.ReadSectors(0, 1);
        var plan = PartitionTableBuilder.Plan(disk, PartitionAnalyzer.Analyze(disk),
            [new NewPartition(22528, 20480, FilesystemHint.Ntfs, "Added")], PartitionScheme.Mbr);
        // The plan is not on disk yet, so Verify must fail before Apply.
        Assert.False(PartitionTableBuilder.Verify(disk, plan).ok);
        var backupPath = Path.Combine(_dir, "before.bak");
        PartitionTableWriter.SaveBackup(disk, plan, backupPath, "before the added partition");
        var grant = WriteGrant(disk);

        // Apply is given the backup path that was saved before the grant was issued.
        var result = PartitionTableWriter.Apply(disk, plan, grant, backupPath);

        Assert.True(result.Success, result.Message);
        Assert.False(result.RolledBack);
        // After Apply the disk matches the plan, and sorting the starts shows the new partition
        // sits in the former gap.
        Assert.True(PartitionTableBuilder.Verify(disk, plan).ok);
        Assert.Equal([2048L, 22528L, 43008L], PartitionAnalyzer.Analyze(disk).Partitions.Select(p => p.StartLba).Order().ToArray());
        // Restore writes the saved sector back, so sector 0 returns to its bytes before Apply.
        PartitionTableWriter.Restore(disk, backupPath, grant);
        Assert.Equal(original, disk.ReadSectors(0, 1));
    }

    [Fact]
    public void MbrPlan_BackupAndRestore_BringsOldSectorsBack()
    {
        var disk = Disk();
        var original = disk.ReadSectors(0, 1);

        var (plan, backupPath) = PlanAndBackUp(disk);

        // A new MBR table needs only sector 0 written.
        var write = Assert.Single(plan.Writes);
        Assert.Equal(0, write.Lba);
        var mbr = write.Data;
        // The planned sector keeps the existing boot code and the 0x55AA signature.
        Assert.Equal(original.AsSpan(0, 440).ToArray(), mbr.AsSpan(0, 440).ToArray());
        Assert.Equal(new byte[] { 0x55, 0xAA }, mbr[510..512]);
        Assert.Equal(0x07, mbr[0x1BE + 4]);
        Assert.Equal(2048u, BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(0x1BE + 8)));
        Assert.Equal(40960u, BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(0x1BE + 12)));
        // The second entry lands at 0x1CE; its length is not checked here.
        Assert.Equal(0x0C, mbr[0x1CE + 4]);
        Assert.Equal(43008u, BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(0x1CE + 8)));
        Assert.Equal(2, plan.NewEntries.Count());

        var (meta, blob) = PartitionTableWriter.LoadBackup(backupPath);
        // The backup holds exactly one range, LBA 0 for one sector, and its blob equals the sector
        // read before planning.
        Assert.Equal((0L, 1), (meta.Ranges.Single().Lba, meta.Ranges.Single().Count));
        Assert.Equal(original, blob);

        var grant = WriteGrant(disk);
        // Writes the planned sector straight through the device instead of Apply, then checks
        // Restore undoes it.
        disk.WriteSectors(0, mbr, grant);
        PartitionTableWriter.Restore(disk, backupPath, grant);

        Assert.Equal(original, disk.ReadSectors(0, 1));
    }

    /// <summary>
    /// Rows: target scheme None; empty additions; zero length; start at LBA 0; DiskSectors - 10
    /// plus 100 runs 90 sectors past the end; "a" covers 2048..6143 and "b" starts at 4096 inside
    /// it; five partitions of 4096 sectors exceed four MBR primary entries; MBR over a protective
    /// MBR. The first value only names the row.
    /// </summary>
    public static TheoryData<string, PartitionAnalysis, NewPartition[], PartitionScheme> ImpossiblePlans => new()
    {
        { "no target scheme", Blank(), TwoVolumes, PartitionScheme.None },
        { "nothing to add", Blank(), [], PartitionScheme.Mbr },
        { "empty partition", Blank(), [new(2048, 0, FilesystemHint.Ntfs, "x")], PartitionScheme.Mbr },
        { "over sector 0", Blank(), [new(0, 100, FilesystemHint.Ntfs, "x")], PartitionScheme.Mbr },
        { "past the end", Blank(), [new(DiskSectors - 10, 100, FilesystemHint.Ntfs, "x")], PartitionScheme.Mbr },
        { "overlap", Blank(), [new(2048, 4096, FilesystemHint.Ntfs, "a"), new(4096, 100, FilesystemHint.Ntfs, "b")], PartitionScheme.Mbr },
        { "five primaries", Blank(), Enumerable.Range(0, 5).Select(i => new NewPartition(2048 + i * 4096L, 4096, FilesystemHint.Ntfs, "p")).ToArray(), PartitionScheme.Mbr },
        { "MBR over a GPT disk", Blank(protectiveMbr: true), TwoVolumes, PartitionScheme.Mbr },
    };

    [Theory]
    [MemberData(nameof(ImpossiblePlans))]
    public void Plan_RefusesImpossibleLayouts(string _, PartitionAnalysis existing, NewPartition[] additions, PartitionScheme target)
    {
        Assert.Throws<PartitionPlanException>(() => PartitionTableBuilder.Plan(Disk(), existing, additions, target));
    }

    [Theory]
    [InlineData("read-only grant")]
    [InlineData("write grant for another disk")]
    [InlineData("disk changed since backup")]
    public void Apply_IsRefusedBeforeWriting(string why)
    {
        // UnguardedDisk ignores grants, so any refusal comes from Apply's own checks and the final
        // comparison shows nothing reached the image.
        var disk = new UnguardedDisk(Disk());
        var (plan, backupPath) = PlanAndBackUp(disk);
        var safety = new SafetyEngine(new InMemoryAuditSink());
        // Read-only grant, write grant for disk "mem1", or a valid write grant paired with a disk
        // changed after the backup.
        var grant = why switch
        {
            "read-only grant" => safety.RequestReadAccess(disk, "tester"),
            "write grant for another disk" => safety.AuthorizeWrite(Disk("mem1"), "tester", "other disk"),
            _ => safety.AuthorizeWrite(disk, "tester", "new partition table"),
        };
        // Changes the first entry's type byte on the image after the backup was taken, so sector 0
        // no longer matches it.
        if (why == "disk changed since backup") disk.Inner.Image[0x1BE + 4] = 0x83;
        // Taken after that change, so the final assertion checks only that Apply wrote nothing.
        var before = disk.ReadSectors(0, 1);

        Assert.Throws<SafetyViolationException>(() => PartitionTableWriter.Apply(disk, plan, grant, backupPath));

        Assert.Equal(before, disk.ReadSectors(0, 1));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Restore_RefusesABackupThatDoesNotBelong(bool tampered)
    {
        var disk = Disk();
        var (plan, backupPath) = PlanAndBackUp(disk);
        // Untampered: the backup from "mem0" is restored onto "mem1" and refused; tampered: the
        // same disk, but the backup file's last byte is flipped and the file fails to load.
        var target = tampered ? disk : Disk("mem1");
        // Writing the planned sector first makes any restore visible as a change in sector 0.
        target.WriteSectors(0, plan.Writes[0].Data, WriteGrant(target));
        var written = target.ReadSectors(0, 1);

        if (tampered)
        {
            var raw = File.ReadAllBytes(backupPath);
            raw[^1] ^= 0xFF;
            File.WriteAllBytes(backupPath, raw);
            Assert.Throws<InvalidDataException>(() => PartitionTableWriter.Restore(target, backupPath, WriteGrant(target)));
        }
        else
        {
            Assert.Throws<SafetyViolationException>(() => PartitionTableWriter.Restore(target, backupPath, WriteGrant(target)));
        }

        // Either way sector 0 must still hold what was written before the refused restore.
        Assert.Equal(written, target.ReadSectors(0, 1));
    }

    /// <summary>Lets every write through whatever the grant, so only the writer's own checks can refuse.</summary>
    private sealed class UnguardedDisk(MemoryBlockDevice inner) : IBlockDevice
    {
        /// <summary>
        /// Exposes the image so a test can change bytes without a grant.
        /// </summary>
        public MemoryBlockDevice Inner => inner;
        public string Id => inner.Id;
        public string DisplayName => inner.DisplayName;
        public long CapacityBytes => inner.CapacityBytes;
        public bool IsWritable => true;
        public int LogicalSectorSize => inner.LogicalSectorSize;
        public int PhysicalSectorSize => inner.PhysicalSectorSize;
        public bool? PredictedFailure => null;
        public byte[] ReadSectors(long startLba, int sectorCount) => inner.ReadSectors(startLba, sectorCount);
        /// <summary>
        /// Copies data into the image at startLba * sector size with no grant check.
        /// </summary>
        public void WriteSectors(long startLba, byte[] data, AccessGrant writeGrant) => data.CopyTo(inner.Image, startLba * LogicalSectorSize);
    }
}
