/*
 * Builds small synthetic VBK files with VbkBuilder inside a TempFolder that is deleted when the
 * test ends, runs VbkAnalyzer.Analyze on each, and checks the report. The checks cover the
 * outcome, header and slot fields, .vbkMeta details, the per-VM file tables and the severity of
 * the indicators. Builder options such as BrokenSlots, Insert and DropMetadata damage one part of
 * the layout, so each test isolates one path through the analyzer.
 */
using System.Text;
using BelviDor.Vbk.Analysis;
using Xunit;

namespace BelviDor.Tests.Vbk;

public class VbkAnalyzerTests
{
    [Fact]
    public void Analyze_reports_a_healthy_backup()
    {
        using var tmp = new TempFolder();
        var path = tmp.File("job.vbk");
        VbkBuilder.Minimal(13).Write(path);

        var report = VbkAnalyzer.Analyze(path);
        Assert.Equal(AnalysisOutcome.Readable, report.Outcome);
        Assert.Equal(13u, report.FormatVersion);
        Assert.Equal(1u << 20, report.BlockSize);
        Assert.Equal("MD5", report.DigestType);
        // Store ids 0 and 1 go to the disk's two non-sparse blocks and id 2 to the one-block
        // .vbkMeta, giving 3.
        Assert.Equal(3, report.StoredBlocks);
        // The slots record the length that Write later applies with SetLength, so the two values
        // match.
        Assert.Equal(new FileInfo(path).Length, report.RecordedFileSize);
        // The builder writes version 2 at 4096 and version 1 at 8192, and the newer copy is the
        // active one.
        Assert.Equal([new SlotInfo(4096, true, 2, true), new SlotInfo(8192, true, 1, false)], report.Slots);
        Assert.Equal("TestVM", report.VmName);
        Assert.Equal("Job1", report.JobName);
        Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), report.BackupDate?.ToUniversalTime());
        Assert.False(report.JobRecordedAsFailed);
        Assert.False(report.BackupEncrypted);
        var vm = Assert.Single(report.Vms);
        Assert.Equal(("TestVM", "TestVM"), (vm.FolderName, vm.VmName));
        var disk = vm.Files.Single(f => f.Name == "disk.vhdx");
        // 2621440 bytes is 2.5 MiB cut into 3 blocks; the all-zero middle block is sparse, leaving
        // 2 stored.
        Assert.Equal((2621440UL, 3L, 1L, 2L, (string?)null), (disk.Size, disk.TableEntries, disk.SparseEntries, disk.StoredEntries, disk.TableError));
        Assert.DoesNotContain(report.Indicators, i => i.Severity != IndicatorSeverity.Info);
    }

    [Fact]
    public void Analyze_flags_a_failed_encrypted_job_and_a_broken_slot()
    {
        using var tmp = new TempFolder();
        var path = tmp.File("job.vbk");
        // BrokenSlots = 1 breaks the CRC of only the newest copy at 4096, so the analyzer must
        // fall back to the copy at 8192.
        var builder = new VbkBuilder { Format = 9, BrokenSlots = 1 };
        builder.AddFile("Srv", "disk.vhdx", VbkBuilder.Pattern(4096, 5, 1));
        // The XML has an escaped ampersand, a Failed status and a non-zero CryptoKeyId, and it has
        // no StartTime, so BackupDate stays null.
        builder.AddFile("Srv", ".vbkMeta", Encoding.UTF8.GetBytes(
            "<Root><Configuration VmName=\"Srv &amp; Co\" status=\"Failed\"/>"
            + "<BackupJobInfo JobName=\"J\" CryptoKeyId=\"6f1c2d3e-0000-0000-0000-000000000001\"/></Root>"));
        builder.Write(path);

        var report = VbkAnalyzer.Analyze(path);
        Assert.Equal(AnalysisOutcome.Readable, report.Outcome); // a stale slot copy is no repair
        Assert.Equal("Srv & Co", report.VmName);
        Assert.True(report.JobRecordedAsFailed);
        Assert.True(report.BackupEncrypted);
        Assert.Null(report.BackupDate);
        Assert.Equal([false, true], report.Slots.Select(s => s.ChecksumValid));
        Assert.Equal([false, true], report.Slots.Select(s => s.Active));
        // stale slot + failed job: warnings; encryption: critical
        Assert.Equal(2, report.Indicators.Count(i => i.Severity == IndicatorSeverity.Warning));
        Assert.Single(report.Indicators, i => i.Severity == IndicatorSeverity.Critical);
    }

    [Fact]
    public void Analyze_marks_a_repaired_backup_readable_with_repairs()
    {
        using var tmp = new TempFolder();
        var path = tmp.File("job.vbk");
        var builder = VbkBuilder.Minimal(9);
        // Eight 0xEE bytes inserted at 0x10 shift the slots and the bank, so the analyzer can only
        // read the tables after a repair.
        builder.Insert = (0x10, 8);
        builder.Write(path);

        var report = VbkAnalyzer.Analyze(path);
        Assert.Equal(AnalysisOutcome.ReadableWithRepairs, report.Outcome);
        Assert.Single(report.Repairs);
        Assert.Equal(3, report.Vms.Single().Files.Single(f => f.Name == "disk.vhdx").TableEntries);
    }

    public enum BadFile { Empty, Zeros, Text, MetadataGone }

    [Theory]
    [InlineData(BadFile.Empty, AnalysisOutcome.Empty)]
    [InlineData(BadFile.Zeros, AnalysisOutcome.NeverWritten)]
    [InlineData(BadFile.Text, AnalysisOutcome.NotRecognized)]
    [InlineData(BadFile.MetadataGone, AnalysisOutcome.MetadataDestroyed)]
    public void Analyze_reports_why_a_file_cannot_be_opened(BadFile kind, AnalysisOutcome expected)
    {
        using var tmp = new TempFolder();
        var path = tmp.File("job.vbk");
        switch (kind)
        {
            case BadFile.Empty: File.WriteAllBytes(path, []); break;
            // 1 MiB of zeros should be reported as NeverWritten, not NotRecognized.
            case BadFile.Zeros: File.WriteAllBytes(path, new byte[1 << 20]); break;
            case BadFile.Text: File.WriteAllText(path, string.Concat(Enumerable.Repeat("Just some notes, not a backup.\n", 4000))); break;
            // DropMetadata zeroes the header page and both slot pages, leaving only the bank pages
            // to find.
            case BadFile.MetadataGone: var b = VbkBuilder.Minimal(9); b.DropMetadata = true; b.Write(path); break;
        }

        var report = VbkAnalyzer.Analyze(path);
        Assert.Equal(expected, report.Outcome);
        Assert.Empty(report.Vms);
        Assert.Single(report.Indicators);
        // An empty or all-zero file gets only an Info indicator, while the other cases get a
        // Critical one.
        Assert.Equal(kind is BadFile.Empty or BadFile.Zeros ? IndicatorSeverity.Info : IndicatorSeverity.Critical, report.Indicators[0].Severity);
    }
}
