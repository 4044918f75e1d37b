using System.Collections.ObjectModel;
using BelviDor.Core.Errors;
using BelviDor.Core.Logging;
using BelviDor.Recovery.Chain;

namespace BelviDor.UI.ViewModels;

/// <summary>
/// Вкладка «Цепочка бэкапов»: разбор файлов цепочек в выбранной папке. Анализ только читает
/// папку (файлы, VBM, время точек) и показывает, на какие точки можно восстановиться.
/// </summary>
public sealed class ChainViewModel : ObservableObject
{
    private readonly AppServices app;
    private string folder = "";
    private string statusText = "";
    private bool busy;

    public ChainViewModel(AppServices app)
    {
        this.app = app;
        BrowseCommand = new RelayCommand(BrowseFolder);
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, () => !busy && Directory.Exists(Folder));

        var backup = app.Session.Backup;
        if (backup is not null)
            folder = Path.GetDirectoryName(backup.Path) ?? "";
    }

    /// <summary>Заголовок вкладки/страницы.</summary>
    public string Title => UiResourceStore.Strings.ChainTitle;

    /// <summary>Папка с файлами цепочки.</summary>
    public string Folder { get => folder; set { if (Set(ref folder, value, nameof(Folder))) AnalyzeCommand.Refresh(); } }

    /// <summary>Текст состояния: что найдено или почему анализ не выполнен.</summary>
    public string StatusText { get => statusText; private set => Set(ref statusText, value, nameof(StatusText)); }

    /// <summary>Группы цепочек, найденные в папке.</summary>
    public ObservableCollection<ChainGroupSummary> Groups { get; } = [];

    /// <summary>Файлы цепочки выбранной группы.</summary>
    public ObservableCollection<ChainRow> Rows { get; } = [];

    /// <summary>Открыть диалог выбора папки.</summary>
    public RelayCommand BrowseCommand { get; }

    /// <summary>Проанализировать выбранную папку.</summary>
    public AsyncRelayCommand AnalyzeCommand { get; }

    /// <summary>Асинхронно анализирует выбранную папку и заполняет таблицы.</summary>
    public async Task AnalyzeAsync()
    {
        // Setting busy and refreshing the command before any await disables Analyze at once, so a
        // second click cannot start an overlapping run while this one is in progress.
        busy = true;
        AnalyzeCommand.Refresh();
        // Old results are cleared up front, so a failed run leaves empty tables rather than rows
        // from a previous folder.
        Groups.Clear();
        Rows.Clear();
        // Progress is created on the calling thread, so status updates from the background
        // analysis are posted back to it and can set StatusText safely. An update that is run only
        // after the analysis has finished (its await can complete at once) is dropped, so that it
        // does not replace the final status.
        var progress = new Progress<string>(text => { if (busy) StatusText = text; });
        try
        {
            // Folder is copied to a local so the background work and the log line use the folder
            // that was analysed, even if the user edits Folder meanwhile.
            string path = Folder;
            IReadOnlyList<ChainGroup> result = await Task.Run(() => BackupChainAnalyzer.Analyze(path, progress));
            foreach (var group in result)
            {
                // Without a job name from the VBM, the group falls back to its folder's name, and
                // that same name tags every row of the group.
                string name = group.JobName ?? Path.GetFileName(group.Folder);
                Groups.Add(new ChainGroupSummary(
                    name,
                    group.Folder,
                    group.VbmPath is null
                        ? UiResourceStore.Strings.ChainGroupNoVbmShort
                        : group.VbmReadable ? $"{UiResourceStore.Strings.ChainGroupVbmViaPrefix}{Path.GetFileName(group.VbmPath)}"
                        : $"{UiResourceStore.Strings.ChainGroupNoReadableVbmPrefix}{Path.GetFileName(group.VbmPath)}{UiResourceStore.Strings.ChainGroupIgnoredSuffix}",
                    group.Entries.Count,
                    group.AvailableRestorePoints,
                    group.Missing,
                    group.Damaged));
                foreach (ChainEntry entry in group.Entries)
                {
                    Rows.Add(new ChainRow(
                        Group: name,
                        FileName: entry.FileName,
                        Kind: entry.Kind,
                        PointTime: entry.PointTime?.ToString("yyyy-MM-dd HH:mm") ?? UiResourceStore.Strings.Dash,
                        TimeSource: entry.TimeSource,
                        Status: entry.Status switch
                        {
                            ChainFileStatus.Readable => UiResourceStore.Strings.ChainFileStatusOk,
                            ChainFileStatus.Missing => UiResourceStore.Strings.ChainFileStatusAbsent,
                            _ => entry.Status.ToString(),
                        },
                        RestorePoint: entry.RestorePoint switch
                        {
                            RestorePointState.Available => UiResourceStore.Strings.ChainRestorePointAvailable,
                            RestorePointState.DependsOnDamagedFile => $"{UiResourceStore.Strings.ChainRestorePointBlockedPrefix}{entry.DependsOn}",
                            RestorePointState.NotARestorePoint => UiResourceStore.Strings.ChainRestorePointNone,
                            _ => UiResourceStore.Strings.ChainRestorePointUnavailable,
                        },
                        Detail: entry.Detail));
                }
            }
            // For example, 2 groups with 5 + 3 available points show 2 chains, 8 points, followed
            // by the missing and damaged totals summed across groups.
            StatusText = result.Count == 0
                ? UiResourceStore.Strings.ChainNotFoundStatus
                : $"{result.Count}{UiResourceStore.Strings.ChainFoundChainsMiddle}{result.Sum(g => g.AvailableRestorePoints)}{UiResourceStore.Strings.ChainFoundPointsMiddle}{result.Sum(g => g.Missing)}{UiResourceStore.Strings.ChainFoundMissingMiddle}{result.Sum(g => g.Damaged)}{UiResourceStore.Strings.ChainFoundSuffix}";
            app.Log.Info(LogChannel.Files, $"{UiResourceStore.Strings.ChainAnalyzedPrefix}{path}{UiResourceStore.Strings.QuoteCloseDot}{StatusText}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = "";
            app.Report(new UserFacingError(UiResourceStore.Strings.ChainCantReadTitle, UiResourceStore.Strings.ChainCantReadSummary, UiResourceStore.Strings.ChainCantReadAction, ex.ToString()));
        }
        catch (Exception ex)
        {
            StatusText = "";
            app.Log.Error(LogChannel.Files, UiResourceStore.Strings.ChainAnalyzeFailed, ex);
            app.Report(ErrorCatalog.AnalysisFailed(ex));
        }
        finally
        {
            // Runs on success and failure alike, so the Analyze button is never left disabled.
            busy = false;
            AnalyzeCommand.Refresh();
        }
    }

    private void BrowseFolder()
    {
        var chosen = app.Ui.PickFolder(UiResourceStore.Strings.ChainFolderTitle, Folder);
        // A null result means the dialog was cancelled, and the current folder is kept.
        if (chosen is not null) Folder = chosen;
    }
}
