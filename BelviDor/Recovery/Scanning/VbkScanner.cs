/*
 * Scans a backup container file. Structural analysis always runs first, and its outcome picks the
 * next step. When a directory of disks can be read, each disk's blocks are walked and their store
 * blocks checked. Otherwise, and only for non-Quick scans, the whole file is raw-carved for
 * blocks. In object recovery, blocks are enumerated per disk and buffered into batches. A local
 * Flush checks each batch and updates counters (done, saved, failedBytes) that it shares with the
 * enclosing loop. AddDiskItem then turns each disk's counters into result objects.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BelviDor.Core.Results;
using BelviDor.Core.Safety;
using BelviDor.Utilities;
using BelviDor.Vbk;
using BelviDor.Vbk.Analysis;

namespace BelviDor.Recovery.Scanning;

/// <summary>Quick/deep/advanced/raw-carve scans of a .vbk.</summary>
public static class VbkScanner
{
    /// <summary>Number of store blocks read and checked per batch.</summary>
    private const int BatchSize = 4096;

    /// <summary>
    /// The Quick kind never reads block content or carves. If the outcome is neither readable nor
    /// MetadataDestroyed, the switch does nothing and only the analysis is returned.
    /// </summary>
    public static ScanResult Run(string path, ScanOptions options,
        IProgress<ScanProgress>? progress = null, PauseGate? pause = null,
        Action<string>? log = null, CancellationToken ct = default)
    {
        // Replaces a null logger with a no-op, so later calls need no null checks.
        log ??= _ => { };
        // The folder is created before any CSV is opened inside it.
        if (options.OutputFolder is not null)
            Directory.CreateDirectory(options.OutputFolder);

        var result = new ScanResult { Kind = options.Kind, SourcePath = Path.GetFullPath(path), Started = DateTime.Now };
        progress?.Report(new ScanProgress("Analyzing structure", 0, 0, 0, 0));

        // 1) Structural analysis — always
        result.Analysis = VbkAnalyzer.Analyze(path, null, ct);
        log($"Structure: {result.Analysis.Outcome} — {result.Analysis.OutcomeText}");

        switch (result.Analysis.Outcome)
        {
            case AnalysisOutcome.Readable or AnalysisOutcome.ReadableWithRepairs:
            {
                using var store = VbkStorage.Open(path);
                IReadOnlyList<DirEntry>? dir = null;
                // The directory read can still throw even when analysis called the file readable.
                // The exception becomes a warning, and the scan falls through to carving.
                try
                {
                    dir = store.ReadDirectory();
                }
                catch (VbkMetadataException ex)
                {
                    log($"Metadata error, falling back to carving: {ex.Message}");
                    result.Result.Warn($"Metadata parsing failed: {ex.Message}");
                }
                // A Quick scan with an unreadable directory ends with just the warning above.
                if (dir is not null)
                    RunObjectRecovery(store, dir, result, options, progress, pause, log, ct);
                else if (options.Kind != ScanKind.Quick)
                    RunCarving(path, result, options, progress, pause, log, ct);
                break;
            }
            case AnalysisOutcome.MetadataDestroyed:
                // With the frame chain gone, carving is the only option, and Quick scans get a
                // warning instead.
                if (options.Kind != ScanKind.Quick)
                    RunCarving(path, result, options, progress, pause, log, ct);
                else result.Result.Warn("Frame chain is corrupted — run a Deep or Advanced scan.");
                break;
        }

        // Set only on a normal return. A cancellation exception skips it.
        result.Finished = DateTime.Now;
        return result;
    }

    /// <summary>
    /// Holds one block between enumeration and Flush. Lba is the table position for full disks or
    /// the increment id for increments. Digest is the expected hash from the block reference.
    /// </summary>
    private sealed record PendingBlock(long Lba, ulong BlockId, StoreBlock Block, byte[] Digest);

    private static void RunObjectRecovery(
        VbkStorage store, IReadOnlyList<DirEntry> dir, ScanResult result, ScanOptions options,
        IProgress<ScanProgress>? progress, PauseGate? pause, Action<string> log, CancellationToken ct)
    {
        // Any non-Quick kind reads and decompresses each block. Quick only checks stored headers.
        bool verify = options.Kind != ScanKind.Quick;
        result.Verified = verify;
        long bs = store.BlockSize;

        // Flatten the tree: file and increment disks with blocks under each folder
        var work = new List<(string Vm, DirEntry Disk)>();
        // Only direct children of top-level folders are scanned. Children that are neither files
        // nor increments, or that have zero blocks, are skipped.
        foreach (var folder in dir.Where(d => d.IsFolder))
            foreach (var disk in folder.Children.Where(d => (d.IsFile || d.IsIncrement) && d.BlocksCount > 0))
                work.Add((folder.Name, disk));

        // done counts sparse entries, metadata failures and flushed batches, so it reaches total
        // when each table yields BlocksCount entries.
        long total = work.Sum(w => (long)w.Disk.BlocksCount);
        long done = 0, saved = 0;
        long failedBytes = 0;
        StreamWriter? csv = null;
        // The per-block CSV exists only for Advanced scans with an output folder. Flush writes it,
        // and the finally below disposes it.
        if (options.Kind == ScanKind.Advanced && options.OutputFolder is not null)
        {
            string csvPath = Path.Combine(options.OutputFolder, "blocks.csv");
            csv = new StreamWriter(csvPath);
            csv.WriteLine("DiskRef,Disk,Lba,Logical,BlockId,Offset,ChCount,ChSize,ChFormat,Status,Detail");
            result.Artifacts.Add(csvPath);
        }
        // Offsets of store blocks referenced by any disk; used to find unreferenced valid blocks.
        var referenced = options.Kind == ScanKind.Advanced ? new HashSet<long>() : null;

        // Checks the pending batch, then applies results in pending order so counters, damage and
        // CSV rows match enumeration order. It is called whenever a batch fills and once after
        // each disk. An empty batch returns immediately.
        void Flush(string vm, DirEntry entry, DiskScanResult disk, DamageCollector damage, List<PendingBlock> pending)
        {
            if (pending.Count == 0) return;
            // Each slot is written by exactly one index, so parallel callbacks never share a slot.
            var entries = new (bool ok, string? reason, long size)[pending.Count];
            long batchDone = 0, batchSaved = 0;

            // The reader callbacks may run on several threads. batchDone and batchSaved therefore
            // use Interlocked, and the outer counters are only read there.
            if (verify)
            {
                // One sequential read pass over the batch, ordered by offset.
                SequentialBlockReader.Run(
                    store.View,
                    pending.Count,
                    i => pending[i].Block.Offset,
                    i => (int)Math.Min(pending[i].Block.CompressedSize, 64u * 1024 * 1024),
                    options.Threads,
                    (i, mem) =>
                    {
                        // Reads are capped at 64 MiB, so a block declaring 100 MiB compressed is
                        // read as its first 64 MiB.
                        var p = pending[i];
                        // Allocate a temp byte array of declared source size for content check.
                        byte[] tmp = ArrayPool<byte>.Shared.Rent((int)Math.Clamp(p.Block.SourceSize, 1u, VbkConst.MaxBlockSource));
                        try
                        {
                            // A null return means the block passed, with decSize holding the
                            // decoded length. Otherwise the string is the failure reason.
                            string? chkFail = store.VerifyRaw(p.Block, p.Digest, mem.Span, tmp, out int decSize);
                            entries[i] = (
                                chkFail == null,
                                chkFail,
                                chkFail == null ? (long)decSize : p.Block.SourceSize);
                            Interlocked.Increment(ref batchDone);
                            if (chkFail == null)
                                Interlocked.Add(ref batchSaved, decSize);
                        }
                        finally { ArrayPool<byte>.Shared.Return(tmp); }
                    },
                    token =>
                    {
                        // Gives pausing a chance between reads. Progress adds the batch's running
                        // counts to the totals from earlier batches.
                        pause?.WaitIfPaused(token);
                        progress?.Report(new ScanProgress("Verifying: " + entry.Name,
                            done + Interlocked.Read(ref batchDone), total,
                            saved + Interlocked.Read(ref batchSaved), failedBytes));
                    },
                    ct,
                    options.ReadSize);
            }
            else
            {
                // Preview tier: header-only sanity check (no compressed reads)
                foreach (int i in Enumerable.Range(0, pending.Count).OrderBy(k => pending[k].Block.Offset))
                {
                    // i is the original index, not the loop position, but multiples of 256 still
                    // occur once per 256 blocks.
                    if ((i & 0xFF) == 0) pause?.WaitIfPaused(ct);
                    var p = pending[i];
                    // Header-only check, so the reported size is the declared SourceSize.
                    string? chkFail = store.CheckStoredBlockHeader(p.Block);
                    entries[i] = (
                        chkFail == null,
                        chkFail,
                        p.Block.SourceSize);
                }
            }

            for (int j = 0; j < pending.Count; j++)
            {
                var p = pending[j];
                var res = entries[j];
                // Gives the disk bytes this block covers. With bs = 1 MiB and Size = 2.5 MiB, LBA
                // 2 gives 0.5 MiB and LBA 3 gives 0. Increments use the full bs because their Lba
                // is an id, not a position.
                long logical = Math.Min(bs, Math.Max(0, (long)entry.Size - p.Lba * bs));
                if (entry.IsIncrement) logical = bs;

                // Good blocks add their checked size to saved. Failed blocks add the logical size
                // they cover to failedBytes and to the damage map.
                if (res.ok)
                {
                    disk.Good++;
                    disk.GoodBytes += res.size;
                    saved += res.size;
                }
                else
                {
                    disk.Failed++;
                    disk.FailedBytes += logical;
                    failedBytes += logical;
                    damage.Add(p.Lba, logical, res.reason);
                }

                if (csv is not null)
                {
                    // Uses invariant culture so numbers stay comma-safe. The status column is OK
                    // after a full check, HEADER_OK after a header-only check, and FALSE_POSITIVE
                    // on failure.
                    csv.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{Csv(vm)},{Csv(entry.Name)},{p.Lba},{p.Lba * bs},{p.BlockId},{p.Block.Offset},{p.Block.CompressedSize},{p.Block.SourceSize},{p.Block.Compression},{(res.ok ? (verify ? "OK" : "HEADER_OK") : "FALSE_POSITIVE")},{Csv(res.reason)}"));
                }
            }

            // done advances by the whole batch only here. Progress shows saved bytes only when
            // content was verified.
            done += pending.Count;
            pending.Clear();
            progress?.Report(new ScanProgress((verify ? "Verifying" : "Scanning") + ": " + entry.Name, done, total, verify ? saved : 0, failedBytes));
        }

        try
        {
            foreach (var w in work)
            {
                var entry = w.Disk;
                // The disk is added to the result before its blocks are read, so counts gathered
                // before a table error are kept.
                var disk = new DiskScanResult { Vm = w.Vm, Name = entry.Name, IsChangeSet = entry.IsIncrement, Size = entry.Size };
                result.Disks.Add(disk);
                log($"{(verify ? "Verifying" : "Scanning")}: {entry.Name} ({entry.BlocksCount} blocks)");

                var damage = new DamageCollector(bs);
                var pending = new List<PendingBlock>(BatchSize);

                try
                {
                    // Enumeration is lazy, so table read errors surface in the middle of this loop
                    // and are caught below.
                    foreach (var (lba, r) in EnumerateBlocks(store, entry))
                    {
                        // Cancellation propagates out of Run. The outer finally still closes the
                        // CSV.
                        ct.ThrowIfCancellationRequested();
                        disk.Entries++;

                        // Sparse entries have no store block. They advance progress but are
                        // counted as neither good nor failed.
                        if (r.Sparse)
                        {
                            disk.Sparse++;
                            done++;
                            continue;
                        }

                        StoreBlock meta;
                        try
                        {
                            // A failure here is charged a full block size and goes straight to
                            // damage without entering a batch.
                            meta = store.GetStoreBlock(r.BlockId);
                        }
                        catch (VbkMetadataException)
                        {
                            // Unreadable store block metadata counts as a failed block
                            disk.Failed++;
                            disk.FailedBytes += bs;
                            failedBytes += bs;
                            damage.Add(lba, bs, "Store block metadata unreadable");
                            done++;
                            continue;
                        }
                        // Records the offset only in Advanced mode, for the unreferenced-block
                        // scan.
                        referenced?.Add(meta.Offset);
                        pending.Add(new PendingBlock(lba, r.BlockId, meta, r.Digest));
                        // Flushes exactly at BatchSize. The call after the loop handles the
                        // remainder.
                        if (pending.Count == BatchSize) Flush(w.Vm, entry, disk, damage, pending);
                    }
                    Flush(w.Vm, entry, disk, damage, pending);
                }
                catch (VbkMetadataException ex)
                {
                    // The disk is still added below with what was counted; TableError forces a
                    // Partial status.
                    disk.TableError = ex.Message;
                    // disk.Entries is the number of entries read before the error.
                    result.Result.Warn($"{entry.Name}: block table read incomplete at LBA {disk.Entries}: {ex.Message}");
                    log($"  ! {entry.Name}: table error: {ex.Message}");
                }

                // Recorded damage becomes ranges on the disk before its result objects are built.
                disk.Damage.AddRange(damage.ToRanges());
                AddDiskItem(result, disk, verify);
                if (disk.Failed > 0)
                    result.Result.Warn($"{entry.Name}: {disk.Failed} untrusted blocks ({ByteSize.Format(disk.FailedBytes)})");
                log($"  {entry.Name}: {disk.Good} good ({(verify ? "OK" : "HEADER_OK")}), {disk.Sparse} sparse, {disk.Failed} failed");
            }
        }
        finally
        {
            // Closes the block CSV even when a disk throws or the scan is cancelled.
            csv?.Dispose();
        }

        // Unreferenced valid blocks are looked for only in the Advanced tier.
        if (options.Kind == ScanKind.Advanced && referenced is not null)
        {
            log("Scanning for unreferenced valid blocks...");
            // The carve still runs without an output folder, and only the CSV is skipped.
            string? unreferencedCsvPath = options.OutputFolder is null ? null : Path.Combine(options.OutputFolder, "unreferenced-blocks.csv");
            using StreamWriter? unreferencedCsv = unreferencedCsvPath is null ? null : new StreamWriter(unreferencedCsvPath);
            unreferencedCsv?.WriteLine(BlockCarver.CsvHeader);

            var carveProgress = new Progress<(long, long)>(t => progress?.Report(new ScanProgress("Unreferenced block scan", t.Item1, t.Item2, saved, failedBytes)));
            // The last argument tests each candidate offset against the set of offsets that disks
            // referenced.
            var carved = BlockCarver.Scan(store.View, cb => unreferencedCsv?.WriteLine(BlockCarver.CsvLine(cb)), carveProgress, pause, ct, offset => referenced.Contains(offset));
            // Only the count is kept on the result. The byte total only reaches the log.
            result.UnreferencedBlocks = carved.Valid;
            if (unreferencedCsvPath is not null)
                result.Artifacts.Add(unreferencedCsvPath);
            log($"  {carved.Valid} unreferenced valid block(s) ({ByteSize.Format(carved.ValidBytes)})");
        }
    }

    /// <summary>
    /// Full disks yield their table position counting from 0. Increments yield the id from
    /// ReadIncrement as the Lba.
    /// </summary>
    private static IEnumerable<(long Lba, BlockRef Ref)> EnumerateBlocks(VbkStorage store, DirEntry disk)
    {
        if (disk.IsIncrement)
        {
            foreach (var (id, r) in store.ReadIncrement(disk))
                yield return ((long)id, r);
        }
        else
        {
            long lba = 0;
            foreach (var r in store.ReadBlockTable(disk))
                yield return (lba++, r);
        }
    }

    /// <summary>
    /// Adds one object per disk and one per damage range. Confidence is Verified after content
    /// checks and Uncertain after header-only checks.
    /// </summary>
    private static void AddDiskItem(ScanResult r, DiskScanResult d, bool verify)
    {
        // A table error gives Partial. No failures gives Recovered (the confidence tells a
        // header-only check apart). Some good blocks gives Partial, and none gives Corrupted.
        RecoveryStatus st = d.TableError != null ? RecoveryStatus.Partial : d.Failed == 0 ? RecoveryStatus.Recovered : d.Good > 0 ? RecoveryStatus.Partial : RecoveryStatus.Corrupted;
        var conf = verify ? Confidence.Verified : Confidence.Uncertain;
        // The disk object's size is GoodBytes. Its detail is the failed count when there are
        // failures, otherwise the table error, which may be null.
        r.Result.Add(new RecoveredObject($"{d.Vm} / {d.Name}", null, d.GoodBytes, d.IsChangeSet ? "ReFS incremental storage" : "Full-base storage", st, conf, d.Failed > 0 ? $"{d.Failed} untrusted blocks" : d.TableError));
        foreach (var dmg in d.Damage)
            r.Result.Add(new RecoveredObject($"{d.Name} @{dmg.Offset}", dmg.Offset, dmg.Length, "Damaged block", RecoveryStatus.Corrupted, conf, dmg.Reason));
    }

    private static string Csv(string? s) => CsvText.Cell(s);

    // ---------- No filesystem: raw carving ----------
    private static void RunCarving(string path, ScanResult result, ScanOptions options,
        IProgress<ScanProgress>? progress, PauseGate? pause, Action<string> log, CancellationToken ct)
    {
        // Marks the result as carved rather than read through the object table.
        result.Carved = true;
        result.Verified = true; // raw carve always verifies header and content
        log("No validated object table — raw block carving.");
        // Opens its own view of the file, since no store is open on this path.
        using var src = SourceView.Open(path);

        string? csvPath = options.OutputFolder is null ? null : Path.Combine(options.OutputFolder, "blocks.csv");
        using StreamWriter? csv = csvPath is null ? null : new StreamWriter(csvPath);
        csv?.WriteLine(BlockCarver.CsvHeader);

        // Written by the carve callback with Interlocked.Add and read with Interlocked.Read in
        // progress reports.
        long carvedBytes = 0;
        // carvedBytes is read with Interlocked to match the Interlocked.Add in the carve callback.
        var carveProgress = new Progress<(long, long)>(t => progress?.Report(new ScanProgress("Raw carving", t.Item1, t.Item2, Interlocked.Read(ref carvedBytes), 0)));
        // The callback writes a CSV line and adds SourceSize for each block the carver reports.
        var sum = BlockCarver.Scan(src, cb =>
        {
            csv?.WriteLine(BlockCarver.CsvLine(cb));
            Interlocked.Add(ref carvedBytes, cb.SourceSize);
        }, carveProgress, pause, ct);

        result.SalvagedBlocks = sum.Valid;
        result.SalvagedBytes = sum.ValidBytes;
        // Candidates found minus those that validated.
        result.RejectedCandidates = sum.Found - sum.Valid;
        if (csvPath is not null)
            result.Artifacts.Add(csvPath);
        // Any valid block makes the carve Partial. None makes it Corrupted.
        result.Result.Add(new RecoveredObject("Raw block carving (no object table)", null, sum.ValidBytes, "Carved blocks", sum.Valid > 0 ? RecoveryStatus.Partial : RecoveryStatus.Corrupted, Confidence.Verified, "CRC + decompression/hash + source-size validated blocks"));
        // Added on every carving run, whatever the rejected count.
        result.Result.Warn("Rejected: candidate GUID locations without a valid CRC/decompressed size");
        log($"  Found {sum.Valid} valid blocks ({ByteSize.Format(sum.ValidBytes)}), rejected {sum.Found - sum.Valid}");
        // A second warning appears only when nothing validated.
        if (sum.Valid == 0)
            result.Result.Warn("No recoverable block with a matching checksum was found");
    }
}
