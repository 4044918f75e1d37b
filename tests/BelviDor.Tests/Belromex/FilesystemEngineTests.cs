/*
 * Runs the filesystem engine through the case orchestrator on generated NTFS and exFAT images and
 * checks each recovered object. Checks cover its path-style name, filesystem and deleted metadata,
 * confidence, and the file written under a temporary output folder. Other tests corrupt one exFAT
 * entry to show that a single unreadable file gets an error while the rest are still recovered.
 * One test checks NTFS update-sequence fixups on a 4096-byte record, and another shows that a
 * FAT16 disk completes with no objects and a failure reason.
 */
using Belromex.Core.Contracts;
using Belromex.Core.Orchestration;
using Belromex.Core.Safety;
using Belromex.Engines.Filesystem;
using Belromex.Engines.Filesystem.ExFat;
using Belromex.Engines.Filesystem.Ntfs;
using Xunit;

namespace BelviDor.Tests;

public class FilesystemEngineTests
{
    /// <summary>
    /// The registry holds only the filesystem engine, so the "filesystemengine" id used in Run
    /// resolves to it; the SafetyEngine writes its audit entries into the given sink.
    /// </summary>
    private static CaseOrchestrator Orchestrator(InMemoryAuditSink audit)
    {
        var registry = new EngineRegistry();
        registry.Register(new FilesystemEngine());
        return new CaseOrchestrator(registry, new SafetyEngine(audit));
    }

    /// <summary>
    /// A null output directory is still set as the option, and tests that pass it only inspect
    /// metadata and confidence.
    /// </summary>
    private static Task<EngineResult> Run(DiskImages.DiskImage image, string? outputDirectory, InMemoryAuditSink? audit = null) =>
        Orchestrator(audit ?? new InMemoryAuditSink()).RunEngineAsync("filesystemengine", image.Device(),
            new EngineOptions().Set("OutputDirectory", outputDirectory), "tester", new Progress<EngineProgress>(), CancellationToken.None);

    [Theory]
    [InlineData("NTFS")]
    [InlineData("exFAT")]
    public async Task Recovers_every_file_with_path_deleted_flag_and_content(string filesystem)
    {
        var image = filesystem == "NTFS" ? DiskImages.NtfsDisk() : DiskImages.ExFatDisk();
        var audit = new InMemoryAuditSink();
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder.
        string outDir = Path.Combine(Path.GetTempPath(), "belromex-fs-" + Guid.NewGuid().ToString("N"));
        try
        {
            var result = await Run(image, outDir, audit);

            Assert.Equal(EngineResultStatus.Completed, result.Status);
            Assert.Contains(audit.Entries, e => e.Action.Contains("FilesystemEngine"));
            var byPath = result.Objects.ToDictionary(o => o.Name);
            Assert.Equal(DiskImages.SampleFiles.Count, byPath.Count);
            foreach (var file in DiskImages.SampleFiles)
            {
                // Object names use a leading backslash and backslash separators, e.g.
                // "Docs/notes.txt" becomes "\Docs\notes.txt".
                var recovered = byPath["\\" + file.Path.Replace('/', '\\')];
                Assert.Equal(filesystem, recovered.Metadata!["FilesystemEngine"]);
                Assert.Equal(file.Deleted.ToString(), recovered.Metadata["Deleted"]);
                Assert.Equal(file.Deleted ? ConfidenceLevel.Likely : ConfidenceLevel.Verified, recovered.Confidence);
                // The written copy mirrors the folder tree under outDir, e.g. "Docs/notes.txt"
                // goes to outDir/Docs/notes.txt.
                Assert.Equal(Path.Combine([outDir, .. file.Path.Split('/')]), recovered.Metadata["RecoveredTo"]);
                Assert.Equal(file.Content, File.ReadAllBytes(recovered.Metadata["RecoveredTo"]));
            }
        }
        finally
        {
            // Runs even when an assertion fails, so no temporary folder is left behind.
            if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
        }
    }

    [Fact]
    public async Task Unreadable_file_is_reported_with_its_error_and_the_rest_still_recovered()
    {
        var image = DiskImages.ExFatDisk();
        var reader = new ExFatVolumeReader(image.Device(), image.PartitionByteOffset);
        var readme = reader.EnumerateEntries().Single(e => e.Path == @"\readme.txt");
        // Stream extension follows the file entry; its FirstCluster field is at +20.
        BitConverter.GetBytes(0xFFFFFFu).CopyTo(image.Bytes, readme.PrimaryEntryPhysicalOffset + 32 + 20);

        var result = await Run(image, null);

        var broken = result.Objects.Single(o => o.Name == @"\readme.txt");
        Assert.Equal(ConfidenceLevel.Unknown, broken.Confidence);
        Assert.True(broken.Metadata!.ContainsKey("Error"));
        // Exactly one object carries an error, so the fault stays with the damaged file.
        Assert.Equal(DiskImages.SampleFiles.Count - 1, result.Objects.Count(o => !o.Metadata!.ContainsKey("Error")));
    }

    [Fact]
    public void Ntfs_record_of_4096_bytes_is_fixed_up_at_every_512_byte_stride()
    {
        byte[] data = DiskImages.Pattern(3000, 9);
        // 3000 bytes of resident data span several 512-byte sectors, so each sector-end value must
        // be restored from the fixup array for the data to match.
        var record = NtfsFileRecordParser.Parse(DiskImages.MftRecord(4096, 40, 1, DiskImages.Resident(0x80, data)), 40, 4096)!;

        Assert.True(record.FixupValid);
        Assert.Equal(data, record.ResidentData);
    }

    [Fact]
    public async Task Source_without_ntfs_or_exfat_completes_empty_for_carving()
    {
        var result = await Run(DiskImages.Fat16Disk(), null);

        Assert.Equal(EngineResultStatus.Completed, result.Status);
        Assert.Empty(result.Objects);
        // The status is still Completed, leaving the image to later carving, but FailureReason
        // explains why nothing was found.
        Assert.NotNull(result.FailureReason);
    }
}
