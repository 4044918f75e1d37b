using BelviDor.Recovery.Chain;
using BelviDor.Vbk;

namespace BelviDor.VM;

/// <summary>
/// A chosen backup file together with the files its content rests on: the full backup before it
/// and the increments between the two, opened oldest to newest (<see cref="Storages"/>[0] is the
/// full backup, the last one is the chosen point).
/// </summary>
public sealed class RestorePoint : IDisposable
{
    private readonly List<VbkStorage> _storages = [];
    private readonly List<string> _paths = [];
    private readonly List<string> _notes = [];

    private RestorePoint(string pointPath) => PointPath = pointPath;

    /// <summary>The file the user chose.</summary>
    public string PointPath { get; }

    /// <summary>The full backup the chain starts with.</summary>
    public VbkStorage Full => _storages[0];

    /// <summary>The full backup, then the increments up to the chosen point, oldest to newest.</summary>
    public IReadOnlyList<VbkStorage> Storages => _storages;

    /// <summary>The files of <see cref="Storages"/>, in the same order.</summary>
    public IReadOnlyList<string> Paths => _paths;

    /// <summary>What was noticed while resolving and opening the chain.</summary>
    public IEnumerable<string> Notes => _notes;

    public static RestorePoint Open(string path) => Open(path, CancellationToken.None);

    /// <summary>
    /// Resolves the chain of <paramref name="path"/> from the backup files in its folder, ordered
    /// by <see cref="BackupChainAnalyzer"/>, and opens every file of it.
    /// </summary>
    /// <exception cref="RestorePointException">A file the point needs is missing or unreadable.</exception>
    public static RestorePoint Open(string path, CancellationToken ct)
    {
        string point = Path.GetFullPath(path);
        string folder = Path.GetDirectoryName(point)!;
        var notes = new List<string>();
        var entries = BackupChainAnalyzer.Analyze(folder, null, ct)
            .FirstOrDefault(g => string.Equals(Path.GetFullPath(g.Folder), folder, StringComparison.OrdinalIgnoreCase))
            ?.Entries ?? [];
        int at = entries.FindIndex(e => e.Path is not null
            && string.Equals(Path.GetFullPath(e.Path), point, StringComparison.OrdinalIgnoreCase));
        var chain = new List<string> { point };
        if (at < 0)
        {
            notes.Add($"{Path.GetFileName(point)} is not part of a backup chain in its folder; it is read on its own.");
        }
        else
        {
            // Walk back from the chosen file to the full backup it builds on.
            for (int i = at; i > 0 && !VeeamFileName.IsFull(entries[i].FileName); i--)
            {
                ChainEntry before = entries[i - 1];
                // Files that were never written, and the kind that is never a restore point, hold
                // nothing this point builds on.
                if (before.Status == ChainFileStatus.NeverWritten || before.RestorePoint == RestorePointState.Unsupported)
                {
                    notes.Add($"{before.FileName} is skipped: {before.Detail}");
                    continue;
                }
                if (before.Path is null)
                    throw new RestorePointException($"{before.FileName}, which this restore point needs, is missing.");
                chain.Insert(0, before.Path);
            }
            if (!VeeamFileName.IsFull(chain[0]))
                throw new RestorePointException($"No full backup before {Path.GetFileName(point)} was found in its folder.");
        }
        return Open(point, chain, notes, ct);
    }

    /// <summary>Opens the files of a resolved chain, full backup first.</summary>
    internal static RestorePoint Open(string pointPath, IReadOnlyList<string> chain, IEnumerable<string> notes, CancellationToken ct)
    {
        var rp = new RestorePoint(pointPath);
        rp._notes.AddRange(notes);
        try
        {
            foreach (string file in chain)
            {
                ct.ThrowIfCancellationRequested();
                VbkStorage storage;
                try
                {
                    storage = VbkStorage.Open(file);
                }
                catch (VbkFormatException ex)
                {
                    throw new RestorePointException($"{Path.GetFileName(file)} cannot be read: {ex.Message}");
                }
                rp._storages.Add(storage);
                rp._paths.Add(file);
                foreach (string note in storage.Repairs.Concat(storage.Notes))
                    rp._notes.Add($"{Path.GetFileName(file)}: {note}");
            }
            return rp;
        }
        catch
        {
            rp.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        foreach (var s in _storages) s.Dispose();
        _storages.Clear();
    }
}

/// <summary>A restore point or export that cannot be served; the message is meant for the user.</summary>
public sealed class RestorePointException : Exception
{
    public RestorePointException(string message) : base(message) { }
}
