/*
 * Runs scans through a JobManager over VBK files built in a temp folder, and checks what each scan
 * tier reports. Scan writes the builder's file, can append an extra block, enqueues the scan and
 * waits for the manager to go idle, so the assertions read a finished job. TestLog collects log
 * messages from the job threads in a concurrent queue. The last test gives the manager its own
 * work function, held by semaphores, to check the order of jobs and pause, resume and cancel.
 */
using System.Collections.Concurrent;
using BelviDor.Core.Jobs;
using BelviDor.Core.Logging;
using BelviDor.Core.Results;
using BelviDor.Recovery.Jobs;
using BelviDor.Recovery.Scanning;
using BelviDor.Tests.Vbk;
using Xunit;

namespace BelviDor.Tests.Recovery;

public class ScanJobTests
{
    /// <summary>
    /// Keeps only the message text and drops the channel, level and exception. The queue is
    /// concurrent because jobs log from worker threads while the test reads.
    /// </summary>
    private sealed class TestLog : IAppLog
    {
        public ConcurrentQueue<string> Lines { get; } = new();
        public void Write(LogChannel channel, LogLevel level, string message, Exception? exception) => Lines.Enqueue(message);
    }

    private static async Task<RecoveryJob> Scan(TempFolder tmp, VbkBuilder builder, ScanKind kind, TestLog? log = null)
    {
        var path = tmp.File("job.vbk");
        builder.Write(path);
        // The appended frame sits after everything the builder wrote, and the advanced test below
        // expects exactly one unreferenced block from it.
        if (kind == ScanKind.Advanced) // a valid block that no table points to
            using (var fs = new FileStream(path, FileMode.Append)) fs.Write(VbkBuilder.Frame(VbkBuilder.Pattern(5000, 3, 9)));
        using var manager = new JobManager(tmp.File("jobs"), log ?? new TestLog());
        var job = manager.EnqueueScan(path, kind, 2);
        // Result and Status are read only after this wait, when the job has finished.
        await manager.WhenIdle();
        return job;
    }

    [Theory]
    [InlineData(ScanKind.Quick)]
    [InlineData(ScanKind.Deep)]
    [InlineData(ScanKind.Advanced)]
    public async Task Scan_job_checks_headers_or_verifies_blocks(ScanKind kind)
    {
        using var tmp = new TempFolder();
        var builder = VbkBuilder.Minimal(9);
        builder.CorruptBlock = 1; // the disk's half-data block at LBA 2: header intact, payload damaged
        var log = new TestLog();
        var job = await Scan(tmp, builder, kind, log);

        // Deep and Advanced scans check block payloads. Quick checks headers only, so the damaged
        // payload passes and the job completes without warnings.
        bool verify = kind != ScanKind.Quick;
        var r = job.Result!;
        Assert.Equal(Path.Combine(tmp.File("jobs"), job.Id), job.OutputFolder);
        Assert.True(File.Exists(job.LogPath));
        Assert.Contains(log.Lines, l => l.Contains(job.Id));
        Assert.Equal(verify ? JobStatus.CompletedWithWarnings : JobStatus.Completed, job.Status);
        Assert.Equal(verify, r.Verified);
        var disk = r.Disks.Single(d => d.Name == "disk.vhdx");
        // There are three entries, one of them sparse. A quick scan counts both stored blocks as
        // good, while a verifying scan finds the corrupt one failed.
        Assert.Equal((3L, 1L, verify ? 1L : 2L, verify ? 1L : 0L), (disk.Entries, disk.Sparse, disk.Good, disk.Failed));
        var item = r.Result.Objects[0];
        Assert.Equal(verify ? (RecoveryStatus.Partial, Confidence.Verified) : (RecoveryStatus.Recovered, Confidence.Uncertain), (item.Status, item.Confidence));
        if (verify)
            Assert.Equal(new DamageRange(2L << 20, 1L << 19, disk.Damage[0].Reason), Assert.Single(disk.Damage));
        Assert.Equal(1, r.Disks.Single(d => d.Name == ".vbkMeta").Good);

        if (kind != ScanKind.Advanced)
        {
            Assert.Empty(r.Artifacts);
            return;
        }
        // blocks.csv holds a header and three rows. Every row must have as many fields as the
        // header, and Status is found by header name, so a change in column order does not break
        // the check.
        var csv = File.ReadAllLines(Path.Combine(job.OutputFolder, "blocks.csv"));
        var header = csv[0].Split(',');
        Assert.Equal(4, csv.Length);
        Assert.All(csv.Skip(1), row => Assert.Equal(header.Length, row.Split(',').Length));
        Assert.Equal(["OK", "FALSE_POSITIVE", "OK"], csv.Skip(1).Select(row => row.Split(',')[Array.IndexOf(header, "Status")]));
        Assert.Equal(1, r.UnreferencedBlocks);
        Assert.True(File.Exists(Path.Combine(job.OutputFolder, "unreferenced-blocks.csv")));
    }

    [Fact]
    public async Task Quick_scan_fails_a_block_whose_header_length_is_wrong()
    {
        using var tmp = new TempFolder();
        var path = tmp.File("job.vbk");
        VbkBuilder.Minimal(9).Write(path);
        var bytes = File.ReadAllBytes(path);
        // The second stored block: the next page-aligned block header after the first.
        long at = VbkBuilder.DataStart + VbkBuilder.Page;
        while (BitConverter.ToUInt32(bytes, (int)at) != BelviDor.Vbk.VbkConst.Lz4Magic) at += VbkBuilder.Page;
        // Overwrites the four bytes that start 8 past the magic with 1234. Only this block should
        // fail, while the other stays good.
        using (var fs = new FileStream(path, FileMode.Open)) { fs.Position = at + 8; fs.Write(BitConverter.GetBytes(1234u)); }

        using var manager = new JobManager(tmp.File("jobs"), new TestLog());
        var job = manager.EnqueueScan(path, ScanKind.Quick, 1);
        await manager.WhenIdle();
        var disk = job.Result!.Disks.Single(d => d.Name == "disk.vhdx");
        Assert.Equal((1L, 1L), (disk.Good, disk.Failed));
        Assert.Equal(JobStatus.CompletedWithWarnings, job.Status);
    }

    [Theory]
    [InlineData(ScanKind.Quick)]
    [InlineData(ScanKind.Deep)]
    public async Task Scan_job_carves_blocks_when_the_metadata_is_gone(ScanKind kind)
    {
        using var tmp = new TempFolder();
        var builder = VbkBuilder.Minimal(9);
        builder.DropMetadata = true;
        var job = await Scan(tmp, builder, kind);

        var r = job.Result!;
        // With the metadata dropped no disk table is read, so Disks is empty and both tiers add a
        // warning.
        Assert.Empty(r.Disks);
        Assert.NotEmpty(r.Result.Warnings);
        if (kind == ScanKind.Quick)
        {
            Assert.False(r.Carved); // the quick tier only points to a deeper scan
            return;
        }
        Assert.True(r.Carved);
        // The carve salvages three blocks of 1 MiB, so 3L << 20 = 3145728 bytes, and blocks.csv
        // has a header plus three rows.
        Assert.Equal((3L, 3L << 20), (r.SalvagedBlocks, r.SalvagedBytes));
        Assert.Equal(4, File.ReadAllLines(Path.Combine(job.OutputFolder, "blocks.csv")).Length);
        Assert.Equal(JobStatus.CompletedWithWarnings, job.Status);
    }

    [Fact]
    public async Task Jobs_run_one_at_a_time_and_obey_pause_resume_and_cancel()
    {
        using var tmp = new TempFolder();
        using var manager = new JobManager(tmp.Path, new TestLog());
        using var started = new SemaphoreSlim(0);
        using var go = new SemaphoreSlim(0);
        // Each job marks itself Running, signals started, then blocks on go so the test can pause
        // or cancel it mid-run. WaitIfPaused, then the token check, decide whether it ends
        // Completed or Cancelled.
        ScanResult Work(JobContext ctx)
        {
            ctx.SetStatus(JobStatus.Running);
            started.Release();
            go.Wait();
            ctx.Pause.WaitIfPaused(ctx.Token);
            ctx.Token.ThrowIfCancellationRequested();
            return new ScanResult();
        }
        var a = manager.Enqueue("a", "op", Work);
        var b = manager.Enqueue("b", "op", Work);
        var c = manager.Enqueue("c", "op", Work);

        Assert.True(started.Wait(5000));
        // While a is held, b and c are still Queued, which shows that only one job runs at a time.
        Assert.Equal((JobStatus.Queued, JobStatus.Queued), (b.Status, c.Status));
        manager.Cancel(b); // queued: never starts
        manager.Pause(a);
        go.Release();
        // Gives a time to pass go and reach WaitIfPaused. A paused job still reports Running.
        Thread.Sleep(200);
        Assert.True(a.IsPaused);
        Assert.Equal(JobStatus.Running, a.Status);
        manager.Resume(a);

        Assert.True(started.Wait(5000)); // c runs next, b is skipped
        manager.Pause(c);
        go.Release();
        manager.Cancel(c); // wakes the paused job
        await manager.WhenIdle();

        Assert.Equal([JobStatus.Completed, JobStatus.Cancelled, JobStatus.Cancelled], new[] { a.Status, b.Status, c.Status });
        Assert.Null(b.Started);
        // Each job gets its own output folder, even with the same operation name.
        Assert.NotEqual(a.OutputFolder, c.OutputFolder);
    }
}
