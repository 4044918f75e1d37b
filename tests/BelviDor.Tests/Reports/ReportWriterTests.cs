/*
 * Builds small VBKs, scans them with VbkScanner and checks the three report writers: case,
 * analysis and scan. For each it checks the file names and folders, the formats and what each
 * format contains. CaseReport gathers jobs and an analysis, then sorts their objects into
 * recoverable, unverified and corrupted lists. The tests read those lists both from the object and
 * from the JSON, CSV, HTML and PDF it writes. Writing again into a taken name gets a " (2)"
 * suffix, and the earlier file is left as it was.
 */
using System.Text.Json;
using BelviDor.Recovery.Scanning;
using BelviDor.Reports;
using BelviDor.Tests.Vbk;
using BelviDor.Vbk.Analysis;
using PdfSharpCore.Pdf.IO;
using Xunit;
using ReportStrings = BelviDor.Reports.Strings;

namespace BelviDor.Tests.Reports;

public class ReportWriterTests
{
    /// <summary>The minimal VBK (disk.vhdx in 3 blocks, one sparse, plus .vbkMeta); with
    /// <paramref name="damaged"/> its last disk block (store id 1) is damaged.</summary>
    private static string Backup(TempFolder tmp, bool damaged)
    {
        var path = tmp.File("job.vbk");
        var builder = VbkBuilder.Minimal(13);
        if (damaged) builder.CorruptBlock = 1;
        builder.Write(path);
        return path;
    }

    /// <summary>
    /// Each scan kind writes into its own folder under the temp root, so a Deep and a Quick run in
    /// one test keep their output apart.
    /// </summary>
    private static ScanResult Scan(TempFolder tmp, string path, ScanKind kind) =>
        VbkScanner.Run(path, new ScanOptions(kind, 1, tmp.File("scan-" + kind)));

    // Started stays null: the duration format is a hidden string whose stand-in TimeSpan rejects.
    private static ReportJob Job(string id, ScanResult scan) =>
        new(id, ScanKindInfo.Title(scan.Kind), "Completed", null, scan.Finished, null, scan);

    [Fact]
    public void Case_report_writes_every_format_into_its_own_dated_folder()
    {
        using var tmp = new TempFolder();
        var path = Backup(tmp, damaged: true);
        var report = new CaseReport
        {
            Case = new CaseInfo(CustomerName: "ACME", CaseNumber: "C/42"),
            Generated = new DateTime(2024, 3, 5, 14, 12, 0),
            Analysis = VbkAnalyzer.Analyze(path),
            Jobs = [Job("J1", Scan(tmp, path, ScanKind.Deep))],
        };
        var parent = tmp.File("reports");
        var staging = tmp.File("staging");

        // The folder name is built from the case number with "/" turned into "_" and the Generated
        // time as yyyy-MM-dd-HHmm. Here "C/42" at 14:12 on 5 March 2024 gives
        // C_42-2024-03-05-1412.
        var files = CaseReportWriter.WriteAll(report, parent, ReportFormats.All, staging);

        var folder = Path.Combine(parent, "C_42-2024-03-05-1412");
        Assert.Equal(folder, report.OutputLocation);
        // The returned paths come in this fixed order, and the files[0], files[1], files[3] and
        // files[4] lookups below rely on it.
        Assert.Equal(new[] { ".pdf", ".html", "-Summary.csv", "-Objects.csv", ".json" }
            .Select(e => Path.Combine(folder, CaseReportWriter.BaseName + e)), files);
        Assert.All(files, f => Assert.True(new FileInfo(f).Length > 0));
        // Files pass through the staging folder, which must be empty once WriteAll returns.
        Assert.Empty(Directory.EnumerateFileSystemEntries(staging));

        using (var pdf = PdfReader.Open(files[0], PdfDocumentOpenMode.ReadOnly))
        {
            Assert.True(pdf.PageCount >= 1);
            Assert.Equal("Recovery case report", pdf.Info.Title);
        }
        Assert.StartsWith("<!DOCTYPE html>", File.ReadAllText(files[1]));

        using var json = JsonDocument.Parse(File.ReadAllText(files[4]));
        var root = json.RootElement;
        Assert.Equal("C/42", root.GetProperty("Case").GetProperty("CaseNumber").GetString());
        var vm = Assert.Single(root.GetProperty("vms").EnumerateArray());
        // The JSON lists one VM with two files (disk.vhdx and .vbkMeta) and no change sets.
        Assert.Equal(("TestVM", "TestVM", 2, 0), (vm.GetProperty("folder").GetString(), vm.GetProperty("name").GetString(),
            vm.GetProperty("files").GetInt32(), vm.GetProperty("changeSets").GetInt32()));
        // The deep scan recovered the disk in part and the metadata whole; the damaged block is corrupted.
        Assert.Equal(["TestVM / disk.vhdx", "TestVM / .vbkMeta"],
            root.GetProperty("recoverableObjects").EnumerateArray().Select(o => o.GetProperty("Name").GetString()));
        var bad = Assert.Single(root.GetProperty("corruptedObjects").EnumerateArray());
        // The corrupted object carries the same range the deep scan reported: offset 2 MiB
        // (2097152) and 512 KiB (524288). unrecoverableBytes equals that length.
        Assert.Equal(("J1", 2097152L, 524288L), (bad.GetProperty("Source").GetString(),
            bad.GetProperty("Offset").GetInt64(), bad.GetProperty("Length").GetInt64()));
        Assert.Equal(524288, root.GetProperty("diagnostics").GetProperty("unrecoverableBytes").GetInt64());

        var objects = File.ReadAllLines(files[3]);
        // The header is compared without a leading U+FEFF byte order mark, if the file has one.
        Assert.Equal("Category,Source,Name,Type,Status,Confidence,Offset,Length,Error", objects[0].TrimStart('\uFEFF'));
        // Two recoverable rows and one corrupted row; the category is the first comma-separated
        // field.
        Assert.Equal(["Recoverable", "Recoverable", "Corrupted"], objects.Skip(1).Select(l => l.Split(',')[0]));

        // A second report in the same minute gets its own folder; no format at all is refused.
        var again = CaseReportWriter.WriteAll(report, parent, ReportFormats.Json);
        Assert.Equal(Path.Combine(parent, "C_42-2024-03-05-1412 (2)", CaseReportWriter.BaseName + ".json"), Assert.Single(again));
        // An empty format set throws before anything is written, so the "none" folder is never
        // created.
        Assert.Throws<ArgumentException>(() => CaseReportWriter.WriteAll(report, tmp.File("none"), ReportFormats.None));
        Assert.False(Directory.Exists(tmp.File("none")));
    }

    [Fact]
    public void Case_report_lists_objects_of_unverified_jobs_apart()
    {
        using var tmp = new TempFolder();
        var path = Backup(tmp, damaged: false);
        var report = new CaseReport
        {
            Case = new CaseInfo(),
            Jobs = [Job("deep", Scan(tmp, path, ScanKind.Deep)), Job("quick", Scan(tmp, path, ScanKind.Quick))],
        };

        // Objects of the deep job, which verifies blocks, are recoverable. The two from the quick
        // job go only to the unverified list.
        Assert.Equal(["deep", "deep"], report.RecoverableObjects.Select(o => o.Source));
        Assert.Equal(["quick", "quick"], report.UnverifiedObjects.Select(o => o.Source));
        Assert.Empty(report.CorruptedObjects);
        // Without an analysis of its own the report falls back to the one each scan carries.
        Assert.Equal(path, report.EffectiveAnalysis?.FilePath);
        Assert.Equal(("TestVM", 2), (report.Vms.Single().VmName, report.Vms.Single().Files));
    }

    [Fact]
    public void Case_report_counts_change_sets_apart_from_disks()
    {
        using var tmp = new TempFolder();
        var path = tmp.File("job.vib");
        // An incremental .vib with a whole disk and a change set for data.vhdx. The change set
        // holds one 1 MiB block at index 0 of a 1 MiB disk.
        new VbkBuilder { Format = 13 }
            .AddFile("TestVM", "disk.vhdx", VbkBuilder.MinimalDisk())
            .AddChanges("TestVM", "data.vhdx", 1 << 20, new Dictionary<ulong, byte[]?> { [0] = VbkBuilder.Pattern(1 << 20, 3, 1) })
            .Write(path);

        var vm = new CaseReport { Analysis = VbkAnalyzer.Analyze(path) }.Vms.Single();

        Assert.Equal((2, 1), (vm.Files, vm.ChangeSets));
    }

    [Fact]
    public void Analysis_report_is_saved_by_extension_and_never_overwrites()
    {
        using var tmp = new TempFolder();
        var analysis = VbkAnalyzer.Analyze(Backup(tmp, damaged: false));
        var html = tmp.File("analysis.html");

        // Save returns the path it wrote. A second save under the same name gets "analysis
        // (2).html", and only that file carries the case number.
        Assert.Equal(html, AnalysisReportWriter.Save(analysis, html));
        Assert.Equal(tmp.File("analysis (2).html"), AnalysisReportWriter.Save(analysis, html, new CaseInfo(CaseNumber: "C-1")));
        // The format is chosen from the extension regardless of case, so ".JSON" writes JSON.
        var json = AnalysisReportWriter.Save(analysis, tmp.File("analysis.JSON"));

        var page = File.ReadAllText(html);
        Assert.StartsWith("<!DOCTYPE html>", page);
        Assert.Contains($"<strong>{ReportStrings.Analysis_Outcome_CleanBackup}</strong>", page);
        // Every object of a healthy backup is labelled OK, none failed.
        Assert.Equal(analysis.Objects.Count, page.Split($"<td>{ReportStrings.AnalysisObjectStatus_Ok}</td>").Length - 1);
        Assert.DoesNotContain($"<td>{ReportStrings.AnalysisObjectStatus_Failed}</td>", page);
        Assert.Contains("C-1", File.ReadAllText(tmp.File("analysis (2).html")));
        Assert.DoesNotContain("C-1", page);

        using var doc = JsonDocument.Parse(File.ReadAllText(json));
        Assert.Equal("Readable", doc.RootElement.GetProperty("Report").GetProperty("Outcome").GetString());
        // A report saved without case info has no Case property at all.
        Assert.False(doc.RootElement.TryGetProperty("Case", out _));
    }

    [Theory]
    [InlineData(AnalysisOutcome.Readable, nameof(ReportStrings.Analysis_Outcome_CleanBackup))]
    [InlineData(AnalysisOutcome.ReadableWithRepairs, nameof(ReportStrings.Analysis_Outcome_CleanWithIgnoredStrays))]
    [InlineData(AnalysisOutcome.NotRecognized, nameof(ReportStrings.Analysis_Outcome_NotVeeamBackup))]
    [InlineData(AnalysisOutcome.NeverWritten, nameof(ReportStrings.Analysis_Outcome_CapturedBeforeReady))]
    [InlineData(AnalysisOutcome.MetadataDestroyed, nameof(ReportStrings.Analysis_Outcome_NoBackupFound))]
    public void Outcome_labels_follow_the_analyzer_outcomes(AnalysisOutcome outcome, string label) =>
        Assert.Equal(typeof(ReportStrings).GetProperty(label)!.GetValue(null), AnalysisReportWriter.Label(outcome));

    [Fact]
    public void Scan_report_writes_html_json_and_damage_map()
    {
        using var tmp = new TempFolder();
        var path = Backup(tmp, damaged: true);
        var scan = Scan(tmp, path, ScanKind.Deep);
        var folder = tmp.File("scan-report");

        // Case info and job id go into the HTML and JSON. The files come back as HTML, JSON and
        // then the damage map.
        var files = ScanReportWriter.WriteAll(scan, folder, new CaseInfo(Technician: "Ann"), "J7");

        Assert.Equal(["scan_report.html", "scan_report.json", "damage_map.csv"], files.Select(Path.GetFileName));
        // One damage row: the VM, the disk, offset 2097152, length 524288, and the reason taken
        // from the scan.
        Assert.Equal(["Vm,Диск,Смещение,Длина,Причина", $"TestVM,disk.vhdx,2097152,524288,{scan.Disks[0].Damage[0].Reason}"],
            File.ReadAllLines(files[2]));
        using (var json = JsonDocument.Parse(File.ReadAllText(files[1])))
        {
            var s = json.RootElement.GetProperty("Scan");
            Assert.Equal("J7", json.RootElement.GetProperty("jobId").GetString());
            Assert.Equal(("Deep scan", true, 524288L), (s.GetProperty("Kind").GetString(), s.GetProperty("Verified").GetBoolean(),
                s.GetProperty("FailedBytes").GetInt64()));
            Assert.Equal(3, s.GetProperty("Objects").GetArrayLength());
        }
        var html = File.ReadAllText(files[0]);
        Assert.Contains("Ann", html);
        Assert.Contains(">J7<", html);
        Assert.DoesNotContain("В каталоге не на что сослаться", html);

        // Reports already in the folder are kept; only an advanced scan has the unreferenced-blocks row.
        var advanced = ScanReportWriter.WriteAll(Scan(tmp, path, ScanKind.Advanced), folder);
        // The advanced report is written into the same folder under "(2)" names, and only its HTML
        // contains the unreferenced-blocks line.
        Assert.Equal(["scan_report (2).html", "scan_report (2).json", "damage_map (2).csv"], advanced.Select(Path.GetFileName));
        Assert.Contains("В каталоге не на что сослаться", File.ReadAllText(advanced[0]));
        // The first HTML is unchanged, so the second call did not overwrite it.
        Assert.Equal(html, File.ReadAllText(files[0]));
    }
}
