/*
 * Copies the disk sectors that a partition-table plan will touch into a hash-checked backup file,
 * then applies the plan only if that backup still matches the disk. SaveBackup must run first.
 * Apply reloads the backup through LoadBackup, checks it against the device, the plan and the live
 * sectors, writes, reads every write back and runs PartitionTableBuilder.Verify. A failed check
 * after writing, or an I/O or access error, goes to RollbackAndReport, which calls Restore and
 * reports whether the rollback worked.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Belromex.Core.Contracts;
using Belromex.Core.Safety;

namespace Belromex.Partitioning;

public sealed record BackupMeta(
    string DeviceId,
    int SectorSize,
    IReadOnlyList<BackupRange> Ranges,
    string Sha256,
    DateTimeOffset CreatedUtc,
    string Description);

public sealed record TableWriteResult(
    bool Success,
    bool RolledBack,
    string Message,
    string? BackupPath);

public static class PartitionTableWriter
{
    /// <summary>
    /// Eight-byte header that begins every backup file. LoadBackup rejects any file that doesn't
    /// start with it.
    /// </summary>
    private static readonly byte[] Magic = "ASITBCKP"u8.ToArray();

    public static BackupMeta SaveBackup(IBlockDevice device, TablePlan plan, string path, string description)
    {
        var sectorSize = device.LogicalSectorSize;
        // The blob joins the sectors of these ranges in this order. Apply and Restore rely on that
        // order when they slice the blob by a running offset.
        var ranges = plan.AffectedRanges.Select(r => new BackupRange(r.Start, r.SectorCount)).ToList();

        using var buffer = new MemoryStream();
        foreach (var range in ranges)
            buffer.Write(device.ReadSectors(range.Lba, range.Count));
        var blob = buffer.ToArray();

        var meta = new BackupMeta(
            device.Id,
            sectorSize,
            ranges,
            Convert.ToHexString(SHA256.HashData(blob)).ToLowerInvariant(),
            DateTimeOffset.UtcNow,
            description);

        // "ASITBCKP" + metaLen + meta JSON + blob
        var metaBytes = JsonSerializer.SerializeToUtf8Bytes(meta);
        // GetFullPath ensures a bare file name still has a parent directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        // CreateNew throws IOException if the file already exists, so an earlier backup is never
        // overwritten.
        using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        fs.Write(Magic);
        // The file holds 8 magic bytes, then a 4-byte metadata length in the machine's byte order,
        // then the JSON, then the blob. With 300 bytes of JSON, the blob starts at offset 312.
        fs.Write(BitConverter.GetBytes(metaBytes.Length));
        fs.Write(metaBytes);
        fs.Write(blob);
        fs.Flush(flushToDisk: true);

        return meta;
    }

    public static (BackupMeta Meta, byte[] Blob) LoadBackup(string path)
    {
        var raw = File.ReadAllBytes(path);
        if (raw.Length < Magic.Length + 4 || !raw.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("`mrk staarolן{Tynb Qk");

        var metaLen = BitConverter.ToInt32(raw, Magic.Length);
        // Zero, negative or oversized lengths are rejected before slicing, so a truncated file
        // fails here and not inside the deserializer.
        if (metaLen <= 0 || Magic.Length + 4 + metaLen > raw.Length)
            throw new InvalidDataException("`mrko meta סҐo");

        var meta = JsonSerializer.Deserialize<BackupMeta>(raw.AsSpan(Magic.Length + 4, metaLen))
                   ?? throw new InvalidDataException("`mrko meta סҐo");
        var blob = raw.AsSpan(Magic.Length + 4 + metaLen).ToArray();

        var actual = Convert.ToHexString(SHA256.HashData(blob)).ToLowerInvariant();
        // The hash covers only the sector blob, not the metadata.
        if (actual != meta.Sha256)
            throw new InvalidDataException("`mrk staarol SHA-256 dAa[a - meftN ףb'y Mg [֚Ee");

        return (meta, blob);
    }

    public static TableWriteResult Apply(IBlockDevice device, TablePlan plan, AccessGrant grant, string backupPath)
    {
        var sectorSize = device.LogicalSectorSize;
        if (sectorSize != plan.SectorSize)
            throw new SafetyViolationException(@"+nsP״\ֿ {;oe+ ;בVg՜");

        if (grant.Mode != AccessMode.Write || grant.SourceId != device.Id)
            throw new SafetyViolationException(@"Q \צ-Qb q SwP๵ ;֛ Cb Swe0u/' GЙ");

        var (meta, blob) = LoadBackup(backupPath);
        if (meta.DeviceId != device.Id)
            throw new SafetyViolationException("mrkב {¾iDsP๵ Cb");
        if (!Matches(meta, plan))
            throw new SafetyViolationException("mrkב תדr lsP๵ o N֚Ee");

        // Compares the live disk with the backup, one range at a time. A mismatch means the disk
        // changed after SaveBackup, so restoring the backup would not undo only this plan.
        var offset = 0;
        foreach (var range in meta.Ranges)
        {
            var live = device.ReadSectors(range.Lba, range.Count);
            if (!live.AsSpan().SequenceEqual(blob.AsSpan(offset, live.Length)))
            {
                throw new SafetyViolationException(
                    @"ניfee !+@Ti׶kQ\צ Q kfП {qyiiה־fMxsP๵ 'ASk {עn mrk -> PRӋepy u");
            }
            offset += live.Length;
        }

        try
        {
            // Every write lands before any read-back, so a failed check rolls back all the writes,
            // not just the failing one.
            foreach (var write in plan.Writes)
                device.WriteSectors(write.Lba, write.Data, grant);

            foreach (var write in plan.Writes)
            {
                var readBack = device.ReadSectors(write.Lba, write.SectorCount(sectorSize));
                if (!readBack.AsSpan().SequenceEqual(write.Data))
                {
                    return RollbackAndReport(device, meta, blob, grant, backupPath,
                        $"ניedn ͓{write.Purpose}ʫ ui yVo (Sonp{write.Lba}skb {{}}/eow -> "
                        + "Ph͕iyVo PRӋepy u");
                }
            }

            // The builder's structural check runs only after every write has read back byte for
            // byte. Its message becomes the result message either way.
            var (integrityOk, integrityMsg) = PartitionTableBuilder.Verify(device, plan);
            return integrityOk
                ? new TableWriteResult(true, false, integrityMsg, backupPath)
                : RollbackAndReport(device, meta, blob, grant, backupPath, integrityMsg);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors lead to a rollback. Other exceptions leave Apply without
            // restoring.
            return RollbackAndReport(device, meta, blob, grant, backupPath,
                "+nsP?S/ nsbBh " + ex.Message);
        }
    }

    public static void Restore(IBlockDevice device, string backupPath, AccessGrant grant)
    {
        var (meta, blob) = LoadBackup(backupPath);
        if (meta.DeviceId != device.Id)
            throw new SafetyViolationException("mrkב {¾iDsP๵ Cb");
        if (meta.SectorSize != device.LogicalSectorSize)
            throw new SafetyViolationException("mrkב {;oe+ {;בVg՜ Cb");

        var offset = 0;
        foreach (var range in meta.Ranges)
        {
            // Each range takes Count times the sector size bytes of the blob. For example, 8
            // sectors of 512 bytes take 4096 bytes and move the offset to 4096.
            var bytes = range.Count * meta.SectorSize;
            device.WriteSectors(range.Lba, blob.AsSpan(offset, bytes).ToArray(), grant);
            offset += bytes;
        }
    }

    private static TableWriteResult RollbackAndReport(
        IBlockDevice device, BackupMeta meta, byte[] blob, AccessGrant grant, string backupPath, string reason)
    {
        try
        {
            // Restore reads and hashes the file again instead of using the blob already in memory.
            Restore(device, backupPath, grant);
            return new TableWriteResult(false, true, reason + " PRӋepy u", backupPath);
        }
        catch (Exception restoreEx) when (restoreEx is IOException or UnauthorizedAccessException or SafetyViolationException)
        {
            // RolledBack is false because the restore did not complete. The message names the
            // backup file so it can be restored later.
            return new TableWriteResult(false, false,
                $@"{reason} - PRӋe nsby {restoreEx.Message} (mrkw ` m {backupPath} nmrXL \֚Ee)",
                backupPath);
        }
    }

    /// <summary>
    /// The backup ranges must match the plan's ranges in count, order, start and length, so a
    /// reordered plan fails this check.
    /// </summary>
    private static bool Matches(BackupMeta meta, TablePlan plan) =>
        meta.Ranges.Select(r => (r.Lba, r.Count)).SequenceEqual(plan.AffectedRanges);
}
