extern alias BelromexEngine;
using BelromexEngine::Belromex.Recovery;
using BelviDor.VM;

namespace BelviDor.Filesystem;

/// <summary>
/// The files of one VM disk inside a restore point: the chain is opened, the disk's blocks are
/// resolved across it and read as a block device, and that device is read by a
/// <see cref="RecoverySession"/> (volumes, listing, content, export).
/// </summary>
public sealed class BackupFileSystem : IDisposable
{
    private BackupFileSystem(RestorePoint restorePoint, VbkDiskDevice device)
    {
        RestorePoint = restorePoint;
        Device = device;
        Session = new RecoverySession(device);
    }

    public RestorePoint RestorePoint { get; }
    public VbkDiskDevice Device { get; }
    public RecoverySession Session { get; }

    /// <summary>The readable volumes of the disk.</summary>
    public IEnumerable<RecoveryVolume> Volumes => Session.Volumes;

    /// <summary>Opens disk <paramref name="diskFile"/> of the VM folder <paramref name="vmFolder"/> at the restore point <paramref name="backupPath"/>.</summary>
    /// <exception cref="RestorePointException">A file of the chain, or the disk in it, is missing or unreadable.</exception>
    public static BackupFileSystem Open(string backupPath, string vmFolder, string diskFile)
    {
        RestorePoint point = RestorePoint.Open(backupPath);
        try
        {
            DiskMap map = DiskMap.Build(point, vmFolder, diskFile);
            return new BackupFileSystem(point, new VbkDiskDevice(point, map, (long?)VmInventory.FullDiskSize(point, vmFolder, diskFile)));
        }
        catch
        {
            point.Dispose();
            throw;
        }
    }

    /// <summary>Every file and folder of the volume, deleted ones included.</summary>
    public FileListing Scan(RecoveryVolume volume) => Session.Scan(volume);

    public ExportSummary Export(IReadOnlyList<RecoverableFile> files, string folder, bool keepStructure,
        IProgress<ExportProgress> progress, CancellationToken cancellationToken) =>
        Session.Export(files, folder, keepStructure, progress, cancellationToken);

    public void Dispose() => RestorePoint.Dispose();
}
