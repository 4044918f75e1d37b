using System.IO.Compression;
using System.Text;
using BelviDor.Recovery.Chain;
using BelviDor.Tests.Vbk;
using Xunit;

namespace BelviDor.Tests.Recovery;

public class ChainAnalysisTests
{
    // Which files on disk count as backups, and whether an entry is a full backup, is decided by
    // VeeamFileName's hidden extension texts; only the .vbm side of the analysis is tested here.
    [Fact]
    public void Analyze_reads_the_vbm_two_levels_down_and_lists_its_missing_files()
    {
        using var tmp = new TempFolder();
        var files = Directory.CreateDirectory(Path.Combine(tmp.Path, "job", "files")).FullName;
        var xml = "<Root><Job name=\"Nightly\"/>"
            + "<BackupFile path=\"/x/Nightly2024-05-02T220000.vib\" backuptime=\"2024-05-02T22:00:00\"/>"
            + "<BackupFile path=\"C:\\B\\Nightly2024-05-01T220000.vbk\" backuptime=\"2024-05-01T22:00:00.500000\"/></Root>";
        using (var gz = new GZipStream(File.Create(Path.Combine(files, "Nightly.vbm")), CompressionLevel.Fastest))
            gz.Write(Encoding.UTF8.GetBytes(xml));
        var broken = Directory.CreateDirectory(Path.Combine(tmp.Path, "broken")).FullName;
        File.WriteAllText(Path.Combine(broken, "x.vbm"), "<not xml");
        var deep = Directory.CreateDirectory(Path.Combine(tmp.Path, "a", "b", "c")).FullName;
        File.WriteAllText(Path.Combine(deep, "deep.vbm"), xml); // three levels down: not scanned

        var groups = BackupChainAnalyzer.Analyze(tmp.Path);

        Assert.Equal([broken, files], groups.Select(g => g.Folder).Order());
        Assert.False(groups.Single(g => g.Folder == broken).VbmReadable);
        var chain = groups.Single(g => g.Folder == files);
        Assert.True(chain.VbmReadable);
        Assert.Equal("Nightly", chain.JobName);
        Assert.Equal(2, chain.Missing);
        Assert.Equal(0, chain.AvailableRestorePoints);
        // Oldest first; the time without six fractional digits is unknown and sorts last.
        Assert.Equal(["Nightly2024-05-01T220000.vbk", "Nightly2024-05-02T220000.vib"], chain.Entries.Select(e => e.FileName));
        Assert.Equal([new DateTime(2024, 5, 1, 22, 0, 0, 500), null], chain.Entries.Select(e => e.PointTime));
        Assert.All(chain.Entries, e => Assert.Null(e.Path));
    }
}
