/*
 * The Chain fixture builds the full backup, the increment and an empty backup once for the whole
 * class. It also computes the bytes the disk should have at the increment. Each test opens the
 * point through Chain.Open, which may insert empty increments between the two files. The tests
 * then compare the reader's output against that expected image: the inventory, each export format
 * read back by an independent reader, the config file, refused requests, and sector reads through
 * VbkDiskDevice.
 */
using System.Text;
using BelviDor.Tests.Vbk;
using BelviDor.VM;
using Xunit;

namespace BelviDor.Tests.Vm;

/// <summary>
/// A restore point of a full backup plus an increment: VM inventory, disk export in every format,
/// config-file export and the disk as a block device. The chain is given to RestorePoint directly,
/// as finding it in the folder rests on hidden file-name strings.
/// </summary>
public sealed class RestorePointTests(RestorePointTests.Chain fx) : IClassFixture<RestorePointTests.Chain>
{
    /// <summary>
    /// 1 MiB, the block size all disk patterns are cut to.
    /// </summary>
    const int Bs = 1 << 20;
    /// <summary>
    /// The extent line names disk-flat.vmdk; the Vmdk export test checks that this name is
    /// rewritten.
    /// </summary>
    const string Descriptor = "# Disk DescriptorFile\nversion=1\n\n# Extent description\nRW 7168 VMFS \"disk-flat.vmdk\"\n";

    public sealed class Chain : IDisposable
    {
        public TempFolder Folder { get; } = new();
        public string Full => Folder.File("Job.vbk");
        public string Increment => Folder.File("Job.vib");
        /// <summary>
        /// A backup with no files, repeated to lengthen the chain without changing any data.
        /// </summary>
        private string Empty => Folder.File("Empty.vib");

        /// <summary>disk.vmdk at the increment: block 1 changed, grown to 3.5 MiB by block 3, which is
        /// stored short (256 KiB of its 512 KiB).</summary>
        public byte[] Disk { get; }

        public Chain()
        {
            byte[] a = VbkBuilder.Pattern(Bs, 7, 3), b = VbkBuilder.Pattern(Bs, 5, 9);
            byte[] c = VbkBuilder.Pattern(Bs / 2, 13, 1), d = VbkBuilder.Pattern(Bs / 4, 3, 2);
            // In the full backup disk.vmdk is 2.5 MiB: block 0 is a, block 1 is sparse (null) and
            // block 2 is the half block c.
            new VbkBuilder()
                .AddFile("TestVM", "disk.vmdk", (ulong)(2 * Bs + Bs / 2), a, null, c)
                .AddFile("TestVM", "disk-flat.vmdk", Encoding.UTF8.GetBytes(Descriptor))
                .AddFile("TestVM", "vm.vmx", Encoding.UTF8.GetBytes("config 1"))
                .AddFile("TestVM", "disk.vhdx", VbkBuilder.Pattern(4096, 1, 1))
                .Write(Full);
            // The increment replaces block 1 with b, adds block 3 as d, grows vm.vmx and grows
            // disk.vhdx from 4096 to 8192 bytes; block 2 stays as the full backup has it.
            new VbkBuilder { KeepShortBlocks = true }
                .AddChanges("TestVM", "disk.vmdk", (ulong)(3 * Bs + Bs / 2), new Dictionary<ulong, byte[]?> { [1] = b, [3] = d })
                .AddFile("TestVM", "vm.vmx", Encoding.UTF8.GetBytes("config 2, longer"))
                .AddChanges("TestVM", "disk.vhdx", 8192, new Dictionary<ulong, byte[]?> { [0] = VbkBuilder.Pattern(8192, 1, 2) })
                .Write(Increment);
            new VbkBuilder().Write(Empty);
            // Expected layout: a at 0, b at 1 MiB, c at 2 MiB, zeros from 2.5 to 3 MiB, d at 3
            // MiB, then zeros to 3.5 MiB, which is 3,670,016 bytes in all.
            Disk = [.. a, .. b, .. c, .. new byte[Bs / 2], .. d, .. new byte[Bs / 4]];
        }

        /// <summary>The full backup, <paramref name="emptyBetween"/> increments without changes, the increment.</summary>
        public RestorePoint Open(int emptyBetween = 0) =>
            RestorePoint.Open(Increment, [Full, .. Enumerable.Repeat(Empty, emptyBetween), Increment], [], default);

        public void Dispose() => Folder.Dispose();
    }

    [Theory]
    [InlineData(false, 4096)]
    [InlineData(true, 8192)]
    public void Inventory_ListsTheVmAndTheDiskSizeAtThePoint(bool withIncrement, ulong size)
    {
        // The full backup alone must give the vhdx size 4096, while the chain must give the
        // increment's 8192.
        using var rp = withIncrement ? fx.Open() : RestorePoint.Open(fx.Full);
        var vm = Assert.Single(VmInventory.Read(rp));
        Assert.Equal("TestVM", vm.FolderName);
        var disk = Assert.Single(vm.Disks);
        Assert.Equal(("disk.vhdx", size), (disk.FileName, disk.StoredSize));
    }

    [Theory]
    [InlineData(DiskExportFormat.Native)]
    [InlineData(DiskExportFormat.Raw)]
    [InlineData(DiskExportFormat.Vmdk)]
    [InlineData(DiskExportFormat.Vhd)]
    [InlineData(DiskExportFormat.Vhdx)]
    public void Export_WritesTheDiskAtThePoint_InEachFormatOffered(DiskExportFormat format)
    {
        Assert.Contains(format, DiskExporter.FormatsFor(new VirtualDiskInfo("disk.vmdk", DiskKind.VmwareFlat, 0, null, null, true)));
        using var rp = fx.Open();
        var result = DiskExporter.Export(rp, new DiskExportRequest("TestVM", "disk.vmdk", format, fx.Folder.File("out-" + format), false, 2),
            null, null, null, default);
        // No block of the disk may fail to read during export.
        Assert.Equal(0, result.Disks[0].Failed);
        string image = result.Artifacts[0];
        // VHDX goes through VhdxTestReader and VHD through DiscUtils. The other formats write the
        // disk bytes directly into the first artifact.
        byte[] got = format switch
        {
            DiskExportFormat.Vhdx => VhdxTestReader.Read(image),
            DiskExportFormat.Vhd => ReadVhd(image),
            _ => File.ReadAllBytes(image),
        };
        // The comparison covers the whole 3.5 MiB, so the zero padding after c and after d is
        // checked too.
        Assert.True(fx.Disk.AsSpan().SequenceEqual(got), $"{format} image differs");
        if (format == DiskExportFormat.Vmdk)
        {
            // The backup's descriptor is kept, its extent now naming the exported data file.
            Assert.Equal(["disk.vmdk", "disk-flat.vmdk"], result.Artifacts.Select(Path.GetFileName));
            Assert.Equal(Descriptor.Replace("disk-flat.vmdk", "disk.vmdk"), File.ReadAllText(result.Artifacts[1]));
        }
    }

    [Fact]
    public void ConfigExport_WritesTheFileAsTheIncrementHasIt()
    {
        using var rp = fx.Open();
        var result = DiskExporter.Export(rp, new DiskExportRequest("TestVM", "vm.vmx", DiskExportFormat.Native, fx.Folder.File("config"), false, 1),
            null, null, null, default);
        // The increment's longer text must win in full, so the file is not cut to its length in
        // the full backup.
        Assert.Equal("config 2, longer", File.ReadAllText(Assert.Single(result.Artifacts)));
    }

    [Theory]
    [InlineData("disk.vhdx", DiskExportFormat.Raw)] // only a raw disk converts
    [InlineData("gone.vmdk", DiskExportFormat.Native)]
    public void Export_RefusesWhatThePointCannotServe(string file, DiskExportFormat format)
    {
        using var rp = fx.Open();
        // Each refused request must throw RestorePointException before any image is produced.
        Assert.Throws<RestorePointException>(() => DiskExporter.Export(rp,
            new DiskExportRequest("TestVM", file, format, fx.Folder.File("refused"), false, 1), null, null, null, default));
    }

    [Fact]
    public void Open_RefusesAChainFileThatIsNoBackup()
    {
        string junk = fx.Folder.File("junk.vib");
        // 8192 zero bytes carry no backup structure, so opening a chain that contains them must
        // fail.
        File.WriteAllBytes(junk, new byte[8192]);
        Assert.Throws<RestorePointException>(() => RestorePoint.Open(junk, [fx.Full, junk], [], default));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(127)] // the increment is storage 128
    public void Device_ReadsTheDiskAtThePoint(int emptyBetween)
    {
        using var rp = fx.Open(emptyBetween);
        var device = new VbkDiskDevice(rp, DiskMap.Build(rp, "TestVM", "disk.vmdk"));
        // 128 KiB reads, so some start past the end of the short block 3.
        var got = new byte[fx.Disk.Length];
        // Each call reads 256 sectors of 512 bytes, which is 128 KiB. That makes 28 reads across
        // 3.5 MiB, and the one at 3.25 MiB lies wholly past d's stored 256 KiB and must return
        // zeros.
        for (int at = 0; at < got.Length; at += 128 << 10) device.ReadSectors(at / 512, 256).CopyTo(got, at);
        Assert.True(fx.Disk.AsSpan().SequenceEqual(got));
    }

    static byte[] ReadVhd(string path)
    {
        // DiscUtils gives an independent check of the VHD image, reading its whole capacity.
        using var disk = new DiscUtils.Vhd.Disk(path, FileAccess.Read);
        var bytes = new byte[disk.Capacity];
        disk.Content.ReadExactly(bytes);
        return bytes;
    }
}
