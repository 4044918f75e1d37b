namespace BelviDor.Recovery.Chain;

/// <summary>One backup folder and its restore chain (a "backup set", for the Recovery tab).</summary>
public sealed class ChainGroup
{
    public string Folder { get; init; } = Strings.UnknownJob;

    public string? JobName { get; set; }

    /// <summary>The folder's .vbm, or null if there is none.</summary>
    public string? VbmPath { get; set; }

    public bool VbmReadable { get; set; }

    /// <summary>Every file, sorted oldest to newest — full backups and increments together.</summary>
    public List<ChainEntry> Entries { get; } = [];

    /// <summary>
    /// Only entries the chain walk marked Available count, so a readable increment behind a damaged
    /// full backup is not included.
    /// </summary>
    public int AvailableRestorePoints => Entries.Count(static e => e.RestorePoint == RestorePointState.Available);
    /// <summary>
    /// Missing entries come only from .vbm records with no file on disk behind them.
    /// </summary>
    public int Missing => Entries.Count(static e => e.Status == ChainFileStatus.Missing);
    public int Damaged => Entries.Count(static e => e.Status == ChainFileStatus.Damaged);
}
