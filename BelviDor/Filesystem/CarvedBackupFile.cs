extern alias BelromexEngine;
using BelromexEngine::Belromex.Recovery;
using BelviDor.Vbk;
using BelviDor.VM;

namespace BelviDor.Filesystem;

/// <summary>
/// The files still readable in one backup file whose metadata may be gone. The file is opened on
/// its own (no chain); when its metadata cannot be read the reader rebuilds the disk's block table
/// from what remains (salvage). The largest disk found is read as a block device and its volumes
/// are listed.
/// </summary>
public sealed class CarvedBackupFile : IDisposable
{
    private readonly RestorePoint _point;

    private CarvedBackupFile(string path, RestorePoint point)
    {
        SourcePath = path;
        _point = point;
    }

    public string SourcePath { get; }

    /// <summary>The session over the carved disk; null until <see cref="Carve"/> has found one.</summary>
    public RecoverySession? Session { get; private set; }

    /// <exception cref="IOException">The file cannot be read as a backup, even by salvage.</exception>
    public static CarvedBackupFile Open(string path)
    {
        string full = Path.GetFullPath(path);
        try
        {
            return new CarvedBackupFile(full, RestorePoint.Open(full, [full], [], CancellationToken.None));
        }
        catch (RestorePointException ex)
        {
            throw new IOException(ex.Message, ex);
        }
    }

    /// <summary>The files (folders left out) of every readable volume of the largest disk in the backup.</summary>
    public IReadOnlyList<RecoverableFile> Carve(IProgress<ScanProgress> progress, CancellationToken cancellationToken)
    {
        (DirEntry Folder, DirEntry File)? disk = _point.Full.ReadDirectory()
            .Where(d => d.IsFolder)
            // A file of size zero (a salvage that rebuilt no block of it) holds no disk to read.
            .SelectMany(d => d.Children.Where(f => f.IsFile && f.Size > 0).Select(f => (Folder: d, File: f)))
            .OrderByDescending(e => e.File.Size)
            .Cast<(DirEntry Folder, DirEntry File)?>()
            .FirstOrDefault();
        if (disk is not { } found)
            return [];

        DiskMap map = DiskMap.Build(_point, found.Folder.Name, found.File.Name, cancellationToken);
        var session = new RecoverySession(new VbkDiskDevice(_point, map));
        Session = session;

        var files = new List<RecoverableFile>();
        foreach (RecoveryVolume volume in session.Volumes)
            files.AddRange(session.Scan(volume, progress, cancellationToken).Files.Where(f => !f.IsDirectory));
        return files;
    }

    public ExportSummary Export(IReadOnlyList<RecoverableFile> files, string folder, bool keepStructure,
        IProgress<ExportProgress> progress, CancellationToken cancellationToken) =>
        Session!.Export(files, folder, keepStructure, progress, cancellationToken);

    public void Dispose() => _point.Dispose();
}
