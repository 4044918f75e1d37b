/*
 * Exports one virtual disk of a restore point as an image file. Export builds a DiskMap of the
 * disk's blocks and checks the request against the source, since only a .vmdk source can be
 * converted. It then picks the output name and size, checks free space and selects a block writer.
 * Run reads, verifies and decompresses the blocks in batches, writes the non-zero ones at their
 * offsets, and records failures as damage. Finish then sizes the file; for .vmdk output a
 * descriptor is written next to the flat data, either the backup's own with its extent name
 * swapped or a synthesized one.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;
using BelviDor.Core.Results;
using BelviDor.Core.Safety;
using BelviDor.Recovery;
using BelviDor.Recovery.Scanning;
using BelviDor.Vbk;
using BelviDor.Utilities;
using BelviDor.VM;
using DiskImage;

namespace BelviDor.VM;

/// <summary>Start of a virtual-disk export: where to read from, what to produce.</summary>
/// <param name="ReadSize">Backup read I/O size in bytes.</param>
public sealed record DiskExportRequest(
    string VmFolder,
    string FileName,
    DiskExportFormat Format,
    string OutputFolder,
    bool PadToFullDiskSize,
    int Threads,
    int ReadSize = 32 * 1024 * 1024);

/// <summary>Exports a virtual disk of a restore point to an .vmdk/.vhd/.vhdx/.raw file.</summary>
public static class DiskExporter
{
    /// <summary>Blocks per read batch.</summary>
    const int BlocksPerBatch = 64;

    /// <summary>Largest .vhd, by the spec.</summary>
    public const long VhdMaxBytes = 0xFF000000L * 512;

    /// <summary>Formats a disk of this kind can be exported to.</summary>
    public static IReadOnlyList<DiskExportFormat> FormatsFor(VirtualDiskInfo disk) => disk.Kind switch
    {
        DiskKind.VmwareFlat => [DiskExportFormat.Vmdk, DiskExportFormat.Vhdx, DiskExportFormat.Raw, DiskExportFormat.Vhd, DiskExportFormat.Native],
        _ => [DiskExportFormat.Native],
    };

    /// <summary>
    /// Display label for a format; any value not matched above, Vhd included, falls through to the
    /// ".vhd" text.
    /// </summary>
    public static string FormatText(DiskExportFormat f) => f switch
    {
        DiskExportFormat.Native => "native",
        DiskExportFormat.Raw => "raw (.img)",
        DiskExportFormat.Vmdk => "VMware .vmdk",
        DiskExportFormat.Vhdx => "Hyper-V .vhdx",
        _ => "Hyper-V .vhd",
    };

    /// <summary>
    /// Runs the whole export synchronously and returns a ScanResult whose Artifacts list the
    /// written files; a rejected request throws RestorePointException before the image file is
    /// created.
    /// </summary>
    public static ScanResult Export(
        RestorePoint restorePoint,
        DiskExportRequest request,
        IProgress<ScanProgress>? progress,
        PauseGate? pause,
        Action<string>? log,
        CancellationToken ct)
    {
        // A no-op logger, so the rest of the method can call log unconditionally.
        log ??= _ => { };
        ScanResult result = new()
        {
            Kind = ScanKind.Disk,
            SourcePath = restorePoint.PointPath,
            Started = DateTime.Now,
            Verified = true,
        };

        // DiskMap resolves each block index of the disk, with increments applied, to a storage and
        // block id; Run reads it through IsEmpty and Get.
        DiskMap dmap = DiskMap.Build(restorePoint, request.VmFolder, request.FileName, ct);
        log($"Read from {string.Join(", ", restorePoint.Paths.Select(Path.GetFileName))}"
            + (dmap.IncrementsApplied > 0 ? $" — {dmap.ChangedBlocks:N0} changed in {dmap.IncrementsApplied} increment(s)" : ""));
        foreach (string note in restorePoint.Notes)
        {
            log(note);
        }

        // Lowercasing lets ".VMDK" match too; a request for "disk.vhdx" with format Raw throws
        // below, while Native passes.
        bool vmdkSource = request.FileName.ToLowerInvariant().EndsWith(VirtualDisk.VmdkExtension);
        if (!vmdkSource && request.Format != DiskExportFormat.Native)
        {
            throw new RestorePointException("A dynamic disk has no descriptor of its own; export it in its own format.");
        }
        // For "srv.vmdk" the stem is "srv"; for other names Path drops the extension.
        string stem = vmdkSource ? request.FileName[..^VirtualDisk.VmdkExtension.Length] : Path.GetFileNameWithoutExtension(request.FileName);
        ulong? descriptorCapacity = null;
        string? descriptorText = null;
        if (vmdkSource)
        {
            // Looks up stem plus the flat suffix in the full backup and, if it is a file, reads at
            // most 1 MiB of it as UTF-8 text and parses the capacity from it.
            DirEntry? descriptor = DiskMap.FindEntry(restorePoint.Full, request.VmFolder, stem + VirtualDisk.VmdkFlatSuffix);
            if (descriptor?.IsFile == true
                && restorePoint.Full.ReadSmallFile(descriptor, 1024 * 1024) is { } descriptorData)
            {
                descriptorText = Encoding.UTF8.GetString(descriptorData);
                descriptorCapacity = VmInventory.DescriptorCapacity(descriptorText);
            }
        }

        // The output size defaults to the mapped size; padding can only grow it, and needs both
        // the request flag and a parsed capacity.
        long outSize = (long)dmap.Size;
        if (request.PadToFullDiskSize && descriptorCapacity is { } capacity && capacity > dmap.Size)
        {
            outSize = (long)capacity;
            result.Result.Warn($"The backup is {ByteSize.Format((long)dmap.Size)}; padding the output to the full disk size ({ByteSize.Format((long)capacity)}) with zeros.");
        }

        Directory.CreateDirectory(request.OutputFolder);
        string baseName = PathSafety.SanitizeFileName(stem);
        // Native keeps the source file name, sanitized; the other formats put their own extension
        // on the sanitized stem.
        string outName = request.Format switch
        {
            DiskExportFormat.Native => PathSafety.SanitizeFileName(request.FileName),
            DiskExportFormat.Raw => baseName + ".img",
            DiskExportFormat.Vmdk => baseName + VirtualDisk.VmdkExtension,
            DiskExportFormat.Vhdx => baseName + ".vhdx",
            _ => baseName + ".vhd",
        };
        // CreateNew below fails if the file already exists, so the path goes through UniquePath
        // first.
        string outPath = PathSafety.UniquePath(PathSafety.SafeCombine(request.OutputFolder, outName));
        // VhdMaxBytes is 0xFF000000 sectors of 512 bytes; the padded size is what gets checked, so
        // padding alone can push a disk over the limit.
        if (request.Format == DiskExportFormat.Vhd && outSize > VhdMaxBytes)
        {
            throw new RestorePointException("A .vhd is limited to just under 2 TiB; use .vmdk (it splits into extents) or .vhdx for a larger disk.");
        }

        // Non-empty map entries times the block size: 1,000 used blocks of 1 MiB give 1,000 MiB,
        // and a last block that overruns the disk end still counts in full.
        long allocatedSourceBytes = Enumerable.Range(0, (int)dmap.Count).LongCount(i => !dmap.IsEmpty(i)) * dmap.BlockSize;
        // Size records the output size, which may be padded beyond the source.
        DiskScanResult disk = new()
        {
            Vm = request.VmFolder,
            Name = request.FileName,
            Size = (ulong)outSize,
        };
        result.Disks.Add(disk);

        // The writer and Finish both run inside this using, so the stream is still open for
        // trailers; the path joins Artifacts only after the stream closes without an exception.
        using (FileStream fs = new(outPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // How much the target needs beyond the data itself: metadata, headers and footers.
            bool usesBlocks = request.Format is DiskExportFormat.Vhdx or DiskExportFormat.Vhd;
            // Only flat outputs (raw, vmdk, native) are probed for sparse-file support.
            bool sparse = !usesBlocks && SparseFileProbe.IsSupported(fs.SafeFileHandle);
            // A .vhdx needs twice the allocated bytes plus 8 MiB, a .vhd the allocated bytes plus
            // 1/64 plus 4 MiB, a sparse flat file only the allocated bytes, and any other output
            // its full size; for example, 64 GiB allocated as .vhd needs 65 GiB + 4 MiB.
            long need = request.Format == DiskExportFormat.Vhdx ? allocatedSourceBytes * 2 + 8L * 1024 * 1024
                : request.Format == DiskExportFormat.Vhd ? allocatedSourceBytes + allocatedSourceBytes / 64 + 4L * 1024 * 1024
                : sparse ? allocatedSourceBytes : outSize;
            long free = new DriveInfo(Path.GetPathRoot(outPath)!).AvailableFreeSpace;
            // A further 1 GiB margin is required on top of the estimate.
            if (need + 1024L * 1024 * 1024 > free)
            {
                // The stream is disposed before the delete because it was opened with
                // FileShare.None; the using's later dispose does nothing more.
                fs.Dispose();
                File.Delete(outPath);
                throw new IOException($"Not enough free space on the output drive ({ByteSize.Format(need)} needed, {ByteSize.Format(free)} free).");
            }
            if (!sparse && !usesBlocks)
            {
                result.Result.Warn("The output folder is not on an NTFS volume; the empty blocks will not be sparse and need the full disk size of space.");
            }

            // Vmdk and Native both go through RawImageWriter: the .vmdk output is the flat extent,
            // and its descriptor is written separately below.
            IBlockWriter writer = request.Format switch
            {
                DiskExportFormat.Vhd => new VhdWriter(fs, outSize),
                DiskExportFormat.Vhdx => new VhdxWriter(fs, outSize),
                _ => new RawImageWriter(fs),
            };
            log($"Writing {Path.GetFileName(outPath)} ({ByteSize.Format(outSize)}, {FormatText(request.Format)})…");
            // Run fills the writer and the disk's counters and damage; on cancellation it throws,
            // and the partial file stays on disk.
            Run(restorePoint, dmap, writer, disk, request.Threads, request.ReadSize, progress, pause, ct);
            // Finish receives outSize rather than the map size, which is how padding takes effect:
            // a raw file is extended to the padded length.
            writer.Finish(outSize); // size the file, write footers/headers
        }
        result.Artifacts.Add(outPath);

        if (request.Format == DiskExportFormat.Vmdk)
        {
            string descPath = PathSafety.UniquePath(PathSafety.SafeCombine(request.OutputFolder, baseName + VirtualDisk.VmdkFlatSuffix));
            string flatName = Path.GetFileName(outPath);
            // The backup's descriptor is reused only when its capacity equals the output size;
            // otherwise a monolithicFlat one is synthesized. The regex keeps the preceding
            // whitespace and swaps each token ending in -flat.vmdk (with an optional closing
            // quote) for the quoted image name, so in RW 100 FLAT "srv-flat.vmdk" 0 only the
            // quoted part changes.
            string descriptor = descriptorText is not null && outSize == (long)descriptorCapacity.GetValueOrDefault()
                ? Regex.Replace(descriptorText, @"(\s)([^\s]*-flat\.vmdk""?)",
                    m => m.Groups[1].Value + '"' + flatName + '"',
                    RegexOptions.NonBacktracking)
                : MakeDescriptor(outSize, flatName);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(descPath, descriptor, new UTF8Encoding(false));
            result.Artifacts.Add(descPath);
            log($"Wrote {Path.GetFileName(descPath)}" + (descriptorText is not null ? " (from the backup's descriptor)" : " (synthesized)"));
        }

        // Each damage range becomes one corrupted object at its byte offset within the disk.
        foreach (DamageRange d in disk.Damage)
        {
            result.Result.Add(new RecoveredObject($"{request.FileName} @ {d.Offset:N0}", d.Offset, d.Length,
                "Block not recovered", RecoveryStatus.Corrupted, Confidence.High, d.Reason));
        }
        // Recovered when nothing failed, Partial when some blocks failed and some were good,
        // Failed when none were good; a disk with only empty blocks has Good and Failed both 0 and
        // counts as Recovered.
        result.Result.Add(new RecoveredObject(Path.GetFileName(outPath), null, disk.GoodBytes, "Exported disk image",
            disk.Failed == 0 ? RecoveryStatus.Recovered : disk.Good > 0 ? RecoveryStatus.Partial : RecoveryStatus.Failed,
            Confidence.High, disk.Failed > 0 ? $"{disk.Failed:N0} block(s) unrecoverable → zero-filled" : null));
        if (disk.Failed > 0)
        {
            result.Result.Warn($"{disk.Failed:N0} block(s) were unrecoverable ({ByteSize.Format(disk.FailedBytes)} filled with zeros) — see the log messages in the result.");
        }
        result.Finished = DateTime.Now;
        return result;
    }

    /// <summary>Streams the disk's blocks to the writer, decompressing them on <paramref name="threads"/> cores.</summary>
    static void Run(
        RestorePoint restorePoint,
        DiskMap disk,
        IBlockWriter writer,
        DiskScanResult result,
        int threads,
        int readSize,
        IProgress<ScanProgress>? progress,
        PauseGate? pause,
        CancellationToken ct)
    {
        long blockSize = disk.BlockSize;
        // Collects per-block failures; ToRanges turns them into the ranges stored on the result at
        // the end.
        DamageCollector damage = new(blockSize);

        // Decompression outputs, one per block slot of a batch; rented buffers grow as needed.
        byte[][] bufs = new byte[BlocksPerBatch][];
        // rawSizes[i] receives the decompressed length of slot i; badness[i] holds VerifyRaw's
        // failure reason, null when the block is good.
        int[] rawSizes = new int[BlocksPerBatch];
        string?[] badness = new string[BlocksPerBatch];
        // The finally returns every rented buffer, even on cancellation or an exception.
        try
        {
            // Batches of 64: a 200-block disk runs batches starting at 0, 64, 128 and 192, the
            // last with n = 8.
            for (long start = 0; start < disk.Count; start += BlocksPerBatch)
            {
                // Cancellation and pause are checked once per batch here, and are also passed into
                // the reader.
                ct.ThrowIfCancellationRequested();
                pause?.WaitIfPaused(ct);
                int n = (int)Math.Min(BlocksPerBatch, disk.Count - start);
                // Per batch: the storage index, the block and its map payload (null for empty or unreadable blocks).
                (int File, StoreBlock Block, byte[] Data)?[] batch = new (int, StoreBlock, byte[])?[n];
                for (int i = 0; i < n; i++)
                {
                    long at = start + i;
                    // Entries counts every block, empty and failed ones included.
                    result.Entries++;
                    // Resets the slot so a reason left from the previous batch does not carry
                    // over.
                    badness[i] = null;
                    // Empty blocks are counted as sparse and are never read or written.
                    if (disk.IsEmpty(at))
                    {
                        result.Sparse++;
                        batch[i] = null;
                        continue;
                    }
                    (int file, ulong id, ReadOnlyMemory<byte> data) = disk.Get(at);
                    try
                    {
                        // Copies the map payload into the batch, where the verify callback reads
                        // it.
                        batch[i] = (file, restorePoint.Storages[file].GetStoreBlock(id), data.ToArray());
                    }
                    catch (VbkMetadataException)
                    {
                        // One unrecoverable block, not a disk full of them.
                        result.Failed++;
                        // A block with unreadable metadata stays null in the batch, so it is
                        // counted as failed here and is neither read nor written.
                        result.FailedBytes += blockSize;
                        damage.Add(at, blockSize, "Block store unreadable");
                    }
                }

                // Read each storage's blocks of the batch in one pass.
                foreach (IGrouping<int, int> group in Enumerable.Range(0, n)
                             .Where(i => batch[i] is not null).GroupBy(i => batch[i]!.Value.File))
                {
                    // Batch slot indices of one storage in ascending order; the reader's k indexes
                    // into this array.
                    int[] members = group.ToArray();
                    VbkStorage storage = restorePoint.Storages[group.Key];
                    // The reader gets each block's offset and a compressed length capped at 64
                    // MiB, and calls back once per block with its bytes.
                    SequentialBlockReader.Run(storage.View, members.Length,
                        k => batch[members[k]]!.Value.Block.Offset,
                        k => (int)Math.Min(batch[members[k]]!.Value.Block.CompressedSize, 64u * 1024 * 1024),
                        threads, (k, data) =>
                        {
                            // Every callback maps to its own slot, so bufs[i], rawSizes[i] and
                            // badness[i] are never shared between calls.
                            int i = members[k];
                            (_, StoreBlock block, byte[] payload) = batch[i]!.Value;
                            // The raw size is a cost estimate only: a damaged header must not be
                            // able to demand a huge buffer for one block.
                            int need = (int)Math.Clamp(block.SourceSize, 1u, VbkConst.MaxBlockSource);
                            // A slot's buffer is replaced only when it is too small, so it carries
                            // over between batches: a 1 MiB buffer serves a later 512 KiB block.
                            if (bufs[i] is null || bufs[i].Length < need)
                            {
                                if (bufs[i] is not null)
                                {
                                    ArrayPool<byte>.Shared.Return(bufs[i]);
                                }
                                bufs[i] = ArrayPool<byte>.Shared.Rent(need);
                            }
                            // VerifyRaw decompresses into bufs[i] and reports the size in
                            // rawSizes[i]; a non-null string is the reason the block is bad.
                            badness[i] = storage.VerifyRaw(block, payload, data.Span, bufs[i], out rawSizes[i]);
                        },
                        c => pause?.WaitIfPaused(c), ct, readSize);
                }

                // Write in order, within the disk.
                for (int i = 0; i < n; i++)
                {
                    // Skips empty blocks and blocks with unreadable metadata; the latter were
                    // already counted as failed.
                    if (batch[i] is null) continue;
                    long at = start + i;
                    long offset = at * blockSize;
                    // The last block is clipped at the disk end: with 1 MiB blocks and a disk of
                    // 10 MiB + 512 bytes, block 10 at offset 10 MiB gets len 512.
                    long len = Math.Min(blockSize, (long)disk.Size - offset);
                    if (badness[i] is null)
                    {
                        // All-zero blocks are left unwritten.
                        ReadOnlySpan<byte> block = bufs[i].AsSpan(0, (int)Math.Min(len, rawSizes[i]));
                        // The span is capped by both len and the decompressed size, so a short
                        // block leaves the rest of its range unwritten; an all-zero block skips
                        // the write but still counts as good.
                        if (block.IndexOfAnyExcept((byte)0) >= 0)
                        {
                            writer.Write(offset, block);
                        }
                        result.Good++;
                        // GoodBytes adds the span length, which can be less than len.
                        result.GoodBytes += block.Length;
                    }
                    else
                    {
                        result.Failed++;
                        // A failed block counts its clipped length, and its range is left
                        // unwritten.
                        result.FailedBytes += len;
                        damage.Add(at, len, badness[i]!);
                    }
                }
                // Progress is reported after each batch, in blocks done out of Count.
                progress?.Report(new ScanProgress($"Writing {disk.Name}", start + n, disk.Count, result.GoodBytes, result.FailedBytes));
            }
        }
        finally
        {
            foreach (byte[]? b in bufs)
            {
                if (b is not null) ArrayPool<byte>.Shared.Return(b);
            }
        }
        // Damage reaches the result only when every batch completes; after an exception
        // result.Damage is left as it was.
        result.Damage.AddRange(damage.ToRanges());
    }

    /// <summary>VMware descriptor for a flat disk of <paramref name="size"/> in the file next to it.</summary>
    static string MakeDescriptor(long size, string flatFileName)
    {
        // Fixed CID values and the monolithicFlat type; every line ends with CRLF.
        string header =
            "# Disk DescriptorFile\r\nversion=1\r\nCID=fffffffe\r\nparentCID=ffffffff\r\ncreateType=\"monolithicFlat\"\r\n\r\n";
        // The extent length is in 512-byte sectors, so a 10 GiB disk gives RW 20971520 FLAT;
        // integer division drops a partial trailing sector.
        string extent =
            $"# Extent description\r\nRW {size / 512} FLAT \"{flatFileName}\" 0\r\n\r\n";
        // Cylinders are sectors divided by 255 heads × 63 sectors (16065), capped at 65535:
        // 20971520 / 16065 = 1305.
        string geometry =
            $"# The Disk Data Base\r\nddb.geometry.cylinders = \"{Math.Min(65535L, size / 512 / 16065)}\"\r\nddb.geometry.heads = \"255\"\r\nddb.geometry.sectors = \"63\"\r\n";
        // Adapter type, hardware version and encoding are constants.
        return header + extent + geometry +
            "ddb.adapterType = \"lsilogic\"\r\nddb.virtualHWVersion = \"21\"\r\nddb.encoding = \"UTF-8\"\r\n";
    }
}
