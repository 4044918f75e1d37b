/*
 * Lets the user recover files from a backup disk. It either opens the selected disk through
 * BackupFileSystem and lists one volume, or carves a standalone .vbk file through
 * CarvedBackupFile. OpenAsync loads the volumes. ScanAsync or CarveAsync then replaces _all,
 * resets the selection counters and rebuilds the folder tree, and RefreshView projects _all into
 * Rows, showing at most PageSize rows. _selectedCount and _selectedBytes are kept in step by
 * MarkRows and the per-row callback, while _isBusy gates the commands. ClearData disposes both
 * sources before each open or carve, and Recover hands the checked files to a queued export job.
 */
extern alias BelromexEngine;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using BelromexEngine::Belromex.Recovery;
using BelviDor.Core.Errors;
using BelviDor.Core.Jobs;
using BelviDor.Core.Logging;
using BelviDor.Core.Results;
using BelviDor.Core.Safety;
using BelviDor.Filesystem;
using BelviDor.License;
using BelviDor.Logging;
using BelviDor.Recovery.Jobs;
using BelviDor.Recovery.Scanning;
using BelviDor.Utilities;
using BelviDor.VM;
using ScanProgress = BelromexEngine::Belromex.Recovery.ScanProgress;
using ScanResult = BelviDor.Recovery.Scanning.ScanResult;

namespace BelviDor.UI.ViewModels;

/// <summary>
/// Вкладка восстановления файлов: источник, тома, дерево папок, фильтры,
/// выбор объектов, превью выбранного файла и карвинг .vbk.
/// </summary>
public sealed class FileRecoveryViewModel : ObservableObject, IDisposable
{
    /// <summary>Сколько строк файлов максимум показывать разом: больше — только тормозит окно.</summary>
    private const int PageSize = 5000;

    /// <summary>
    /// Shared services used here for settings, the current session, logging, error reports, file
    /// pickers, the job queue and the UI dispatcher.
    /// </summary>
    private readonly AppServices _app;

    /// <summary>
    /// After a successful open or carve, one of these two fields is set and the other is null.
    /// Session, Recover and Scan branch on which one it is.
    /// </summary>
    private BackupFileSystem? _fileSystem;
    private CarvedBackupFile? _carved;
    /// <summary>
    /// Non-null only between the start and the end of CarveAsync. IsCarving and the cancel command
    /// read it.
    /// </summary>
    private CancellationTokenSource? _carveCts;
    private FileRowVm? _selectedRow;
    private byte[]? _previewImage;
    /// <summary>
    /// Incremented by every preview request. A finished read compares its captured value with this
    /// field, so results from an older selection are discarded.
    /// </summary>
    private int _previewToken;
    /// <summary>
    /// Every file row from the last scan or carve. The table shows only a filtered slice of it,
    /// while selection commands and Recover work on the whole list.
    /// </summary>
    private List<FileRowVm> _all = new();
    private bool _isBusy;
    private string _outputFolder;
    /// <summary>
    /// Running totals of checked rows. They feed SelectionText and the CanExecute of
    /// RecoverCommand.
    /// </summary>
    private int _selectedCount;
    private long _selectedBytes;

    /// <summary>Потолок для превью-картинки: больше — декодирование тормозит окно.</summary>
    public const int MaxPreviewImageBytes = 20 * 1024 * 1024;

    /// <summary>Сколько байт читать под текстовое превью.</summary>
    public const int MaxPreviewTextBytes = 64 * 1024;

    public FileRecoveryViewModel(AppServices app)
    {
        _app = app;
        // The output folder starts from the general settings and can then be changed by the picker
        // or by binding.
        _outputFolder = app.Settings.General.OutputDirectory;

        // Opening needs a disk chosen in the shared session. UpdateSource refreshes this command
        // when that choice changes.
        OpenCommand = new AsyncRelayCommand(OpenAsync, () => !_isBusy && _app.Session.SelectedDisk is not null);
        ScanCommand = new AsyncRelayCommand(ScanAsync, () => !_isBusy && SelectedVolume is not null);
        // Needs both a folder and a non-empty file list, because the marking works on _all rather
        // than on the visible rows.
        SelectFolderCommand = new RelayCommand(() => SetCheck(SelectedFolder, true),
            () => SelectedFolder is not null && _all.Count > 0);
        SelectViewCommand = new RelayCommand(() => MarkRows(Rows, true), () => Rows.Count > 0);
        ClearSelectionCommand = new RelayCommand(ClearSelection, () => _all.Count > 0);
        BrowseOutput = new RelayCommand(PickOutput);
        RecoverCommand = new RelayCommand(Recover, () => !_isBusy && _selectedCount > 0);

        // Carving needs only a non-blank path. Whether the file exists is checked inside
        // CarveAsync.
        CarveCommand = new AsyncRelayCommand(CarveAsync, () => !_isBusy && !string.IsNullOrWhiteSpace(CarvePath));
        CancelCarveCommand = new RelayCommand(() => _carveCts?.Cancel(), () => IsCarving);
        BrowseCarve = new RelayCommand(PickCarve);

        // Fills SourceText and may pre-fill CarvePath before the view binds.
        UpdateSource();
    }

    public string Title => Strings.Tab_RecoverFile;

    /// <summary>Тома выбранного .vbk.</summary>
    public ObservableCollection<RecoveryVolume> Volumes { get; } = new();

    /// <summary>Дерево папок выбранного тома со счётчиками файлов.</summary>
    public ObservableCollection<FolderNode> Tree { get; } = new();

    /// <summary>Строки файлов в выбранном представлении.</summary>
    public ObservableCollection<FileRowVm> Rows { get; } = new();

    /// <summary>Строка источника: выбранный диск и файл резервной копии.</summary>
    public string SourceText
    {
        get => _sourceText;
        private set => Set(ref _sourceText, value, nameof(SourceText));
    }
    private string _sourceText = string.Empty;

    /// <summary>Статус после открытия и сканирования файлов.</summary>
    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value, nameof(StatusText));
    }
    private string _statusText = string.Empty;

    /// <summary>Выбранный том файловой системы; его можно просканировать отдельно.</summary>
    public RecoveryVolume? SelectedVolume
    {
        get => _selectedVolume;
        set
        {
            Set(ref _selectedVolume, value, nameof(SelectedVolume));
            // Scan availability depends on the selected volume, so the command is re-evaluated on
            // every assignment.
            ScanCommand.Refresh();
        }
    }
    private RecoveryVolume? _selectedVolume;

    /// <summary>Выбранная папка: источник для списка файлов и команд выбора.</summary>
    public FolderNode? SelectedFolder
    {
        get => _selectedFolder;
        set
        {
            // The table is rebuilt only when the folder actually changes. For example, setting the
            // same node twice does not clear and refill Rows.
            if (Set(ref _selectedFolder, value, nameof(SelectedFolder)))
            {
                RefreshView();
                SelectFolderCommand.Refresh();
            }
        }
    }
    private FolderNode? _selectedFolder;

    /// <summary>Поиск по имени.</summary>
    public string SearchText
    {
        get => _searchText;
        set { if (Set(ref _searchText, value, nameof(SearchText))) RefreshView(); }
    }
    private string _searchText = string.Empty;

    /// <summary>Расширения через запятую; пусто — все типы.</summary>
    public string ExtensionFilter
    {
        get => _extensionFilter;
        set { if (Set(ref _extensionFilter, value, nameof(ExtensionFilter))) RefreshView(); }
    }
    private string _extensionFilter = string.Empty;

    public bool ShowDeleted
    {
        get => _showDeleted;
        set { if (Set(ref _showDeleted, value, nameof(ShowDeleted))) RefreshView(); }
    }
    /// <summary>
    /// Deleted entries are listed by default. Turning this off hides them from the table and also
    /// keeps folder-wide marking from ticking them.
    /// </summary>
    private bool _showDeleted = true;

    public bool KeepFolderStructure { get => _keepFolderStructure; set => Set(ref _keepFolderStructure, value, nameof(KeepFolderStructure)); }
    private bool _keepFolderStructure = true;

    public string OutputFolder { get => _outputFolder; set => Set(ref _outputFolder, value, nameof(OutputFolder)); }

    /// <summary>Сводка выбора: число объектов и совокупный размер данных.</summary>
    public string SelectionText
        => _selectedCount == 0 ? Strings.Files_SelectionEmpty
            : $"{_selectedCount} {Strings.Ui_Unit_Objects} {Strings.Files_SelectionSeparator} {ByteSize.Format(_selectedBytes)}";

    /// <summary>Файл .vbk для карвинга.</summary>
    public string CarvePath
    {
        get => _carvePath;
        // Null is stored as an empty string, so the Trim calls in CarveAsync never meet null.
        set { if (Set(ref _carvePath, value ?? string.Empty, nameof(CarvePath))) CarveCommand.Refresh(); }
    }
    private string _carvePath = string.Empty;

    public bool IsCarving => _carveCts is not null;

    /// <summary>Строка, выбранная в таблице: по ней грузится превью.</summary>
    public FileRowVm? SelectedRow
    {
        get => _selectedRow;
        // The preview load is not awaited. LoadPreviewAsync catches read errors itself and
        // discards results that arrive after a newer selection.
        set { if (Set(ref _selectedRow, value, nameof(SelectedRow))) _ = LoadPreviewAsync(value); }
    }

    /// <summary>Заголовок превью: имя и размер файла.</summary>
    public string PreviewTitle
    {
        get => _previewTitle;
        private set => Set(ref _previewTitle, value, nameof(PreviewTitle));
    }
    private string _previewTitle = Strings.Files_PreviewNone;

    /// <summary>Текст превью: содержимое как текст или hex-дамп.</summary>
    public string PreviewText
    {
        get => _previewText;
        private set => Set(ref _previewText, value, nameof(PreviewText));
    }
    private string _previewText = string.Empty;

    /// <summary>Превью-картинка: байты файла с расширением изображения.</summary>
    public byte[]? PreviewImage
    {
        get => _previewImage;
        private set { if (Set(ref _previewImage, value, nameof(PreviewImage))) OnPropertyChanged(nameof(HasPreviewImage)); }
    }

    public bool HasPreviewImage => PreviewImage is not null;

    /// <summary>
    /// When both fields are set, the carved file wins. After ClearData neither is set, and previews
    /// show nothing.
    /// </summary>
    private RecoverySession? Session => _carved?.Session ?? _fileSystem?.Session;

    /// <summary>
    /// Грузит начало файла из .vbk в превью: картинку целиком, иначе текст или hex-дамп.
    /// Результаты устаревших выборов отбрасываются.
    /// </summary>
    public async Task LoadPreviewAsync(FileRowVm? row)
    {
        // Example: row A is selected (token 1), then row B (token 2) before A's read returns. A's
        // continuation sees 1 ≠ 2 and leaves B's preview alone.
        var token = ++_previewToken;
        // The previous preview is cleared at once, so nothing from the old row stays visible while
        // the new read runs.
        PreviewImage = null;
        PreviewText = string.Empty;

        var session = Session;
        if (row is null || session is null)
        {
            PreviewTitle = Strings.Files_PreviewNone;
            return;
        }

        var file = row.File;
        PreviewTitle = $"{file.Name}  ·  {ByteSize.Format(file.Size)}";
        // A file is shown as a picture only if its extension is listed and the whole file is at
        // most 20 MiB. A 30 MiB .png takes the text path and reads just its first 64 KiB.
        var image = ImageExtensions.Contains(file.Extension) && file.Size <= MaxPreviewImageBytes;
        // The read length is capped by whichever limit applies. A 100 000-byte .txt reads 65 536
        // bytes, a 1 000-byte file reads 1 000, and the cap keeps the int cast in range.
        var length = (int)Math.Min(file.Size, image ? MaxPreviewImageBytes : MaxPreviewTextBytes);
        try
        {
            // The read runs on the thread pool. The second value returned by ReadContent is shown
            // in the title, with the Files_PreviewBacked label, only when it is positive.
            var (bytes, backedUp) = await Task.Run(() =>
            {
                var content = session.ReadContent(file, 0, length, out var backedUp);
                return (content, backedUp);
            });

            if (token != _previewToken)
                return; // выбранная строка уже сменилась

            var backedInfo = backedUp > 0 ? $"  ·  {Strings.Files_PreviewBacked} {ByteSize.Format(backedUp)}" : string.Empty;
            if (image)
            {
                PreviewImage = bytes;
                PreviewTitle += backedInfo;
                return;
            }

            // Listed text extensions skip detection. Other files are decoded only if the sample
            // passes LooksLikeText, and otherwise get a hex dump of at most 4096 bytes.
            PreviewText = TextLikeExtensions.Contains(file.Extension) || LooksLikeText(bytes)
                ? DecodeText(bytes)
                : BinaryHexDump(bytes, 4096);
            // The head marker appears only when the read was capped. For example, 65 536 of 100
            // 000 bytes adds the head label with 64 KB.
            PreviewTitle += (length < file.Size ? $"  ·  {Strings.Files_PreviewHead} {ByteSize.Format(length)}" : string.Empty) + backedInfo;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or ArgumentException or InvalidDataException)
        {
            // Read errors replace the text only for the current selection, so a late failure
            // cannot overwrite a newer preview.
            if (token == _previewToken)
                PreviewText = $"{Strings.Files_PreviewUnreadable} {ex.Message}";
        }
    }

    /// <summary>Текст: в образце почти нет управляющих символов и он читается как UTF-8.</summary>
    private static bool LooksLikeText(byte[] bytes)
    {
        // At most the first 4096 bytes are inspected. An empty buffer is never treated as text.
        var sample = Math.Min(bytes.Length, 4096);
        if (sample == 0)
            return false;
        var printable = 0;
        for (var i = 0; i < sample; i++)
            if (bytes[i] is 9 or 10 or 13 || (bytes[i] >= 32 && bytes[i] != 127))
                printable++;
        // The printable share must exceed 95%. For a full 4096-byte sample, 4096 × 0.95 = 3891.2,
        // so at least 3892 printable bytes are needed.
        if (printable <= sample * 0.95)
            return false;
        // Обрезанный хвост допустимой многобайтовой последовательности — бывает на 4 КБ.
        var end = sample;
        // Up to four trailing continuation bytes (10xxxxxx) are stepped back over. A lead byte
        // before them is then dropped too. For example, a sample ending E2 82 is checked without
        // both bytes. A complete final character may also be dropped, which only shortens the
        // checked range.
        while (end > 0 && sample - end < 4 && (bytes[end - 1] & 0xC0) == 0x80)
            end--;
        if (end > 0 && bytes[end - 1] >= 0xC0)
            end--;
        try
        {
            // The throwing decoder turns any invalid sequence in the checked range into
            // DecoderFallbackException, which means not text.
            _ = new UTF8Encoding(false, true).GetString(bytes, 0, end);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>Декодирует UTF-8; управляющие и форматные символы, кроме переводов строк и табуляции, заменяются точкой.</summary>
    private static string DecodeText(byte[] bytes)
    {
        // Encoding.UTF8 does not throw: invalid or truncated sequences, such as a character cut at
        // the 64 KiB read limit, become U+FFFD.
        var decoded = Encoding.UTF8.GetString(bytes);
        var sb = new StringBuilder(decoded.Length);
        foreach (var c in decoded)
            sb.Append(c is '\n' or '\r' or '\t' || (!char.IsControl(c) && char.GetUnicodeCategory(c) != UnicodeCategory.Format) ? c : '.');
        return sb.ToString();
    }

    /// <summary>Hex-дамп по 16 байт в строке, печатные символы справа.</summary>
    private static string BinaryHexDump(byte[] bytes, int max)
    {
        var sb = new StringBuilder();
        var length = Math.Min(bytes.Length, max);
        // Each row holds a 4-digit hex offset, two spaces, 16 "XX " cells, a space and the ASCII
        // column. For 20 bytes there are rows 0000 and 0010, and the second has 4 cells plus 12
        // three-space pads, so the ASCII column still lines up.
        for (var row = 0; row < length; row += 16)
        {
            // With the 4096-byte cap used here, the largest offset is 0FF0, which fits four hex
            // digits.
            sb.Append(row.ToString("X4", CultureInfo.InvariantCulture)).Append("  ");
            for (var col = 0; col < 16; col++)
                sb.Append(row + col < length ? bytes[row + col].ToString("X2", CultureInfo.InvariantCulture) + ' ' : "   ");
            sb.Append(' ');
            for (var col = 0; col < 16 && row + col < length; col++)
                sb.Append(bytes[row + col] is >= 32 and < 127 ? (char)bytes[row + col] : '.');
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Расширения, превью которых показывается картинкой.</summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif",
    };

    /// <summary>Расширения, которые всегда показываются как текст.</summary>
    private static readonly HashSet<string> TextLikeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".ini", ".cfg", ".conf", ".md", ".csv", ".xml", ".json", ".yml",
        ".yaml", ".cs", ".config", ".bat", ".cmd", ".ps1", ".sh", ".py", ".js", ".sql",
    };

    /// <summary>Карвинг .vbk: строит дерево и список файлов так же, как скан тома.</summary>
    public AsyncRelayCommand CarveCommand { get; }
    public RelayCommand CancelCarveCommand { get; }
    public RelayCommand BrowseCarve { get; }

    public AsyncRelayCommand OpenCommand { get; }
    public AsyncRelayCommand ScanCommand { get; }
    public RelayCommand SelectFolderCommand { get; }
    public RelayCommand SelectViewCommand { get; }
    public RelayCommand ClearSelectionCommand { get; }
    public RelayCommand BrowseOutput { get; }
    public RelayCommand RecoverCommand { get; }

    public void UpdateSource()
    {
        var selected = _app.Session.SelectedDisk;
        SourceText = selected is null
            ? Strings.Files_NoDisk
            : $"{selected.DiskFile} — {Path.GetFileName(selected.BackupPath)}";

        // Путь для карвинга предлагается тот же, что открыт в главном окне.
        if (string.IsNullOrWhiteSpace(CarvePath))
            if ((_app.Session.Analysis?.FilePath ?? _app.Session.Backup?.Path) is { } suggested)
                CarvePath = suggested;

        OpenCommand.Refresh();
    }

    /// <summary>
    /// Refreshes the commands whose CanExecute reads _isBusy. The selection commands depend on _all
    /// instead and are refreshed by the callers.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        OpenCommand.Refresh();
        ScanCommand.Refresh();
        RecoverCommand.Refresh();
        CarveCommand.Refresh();
    }

    /// <summary>Закрывает открытый источник и сбрасывает тома, дерево, строки и выбор.</summary>
    private void ClearData()
    {
        // Resetting the selected row first runs LoadPreviewAsync with null. That bumps the token,
        // so a preview read still in flight against the source about to be disposed is ignored.
        SelectedRow = null;
        _fileSystem?.Dispose();
        _fileSystem = null;
        _carved?.Dispose();
        _carved = null;
        Volumes.Clear();
        Tree.Clear();
        Rows.Clear();
        // The row list is replaced, not cleared. It is then empty until a scan or carve fills it.
        _all = new List<FileRowVm>();
        ResetSelection();
    }

    private void ResetSelection()
    {
        _selectedCount = 0;
        _selectedBytes = 0;
        RefreshSelection();
    }

    public async Task CarveAsync()
    {
        // Surrounding whitespace and double quotes are removed, so a pasted path in quotes still
        // passes File.Exists.
        var path = CarvePath.Trim().Trim('"');
        if (!File.Exists(path))
        {
            _app.Report(ErrorCatalog.FileNotAccessible(path));
            return;
        }

        SetBusy(true);
        // Any previously open disk or carved file is disposed before the new carve starts, so only
        // the new carve's result can be shown.
        ClearData();
        _carveCts = new CancellationTokenSource();
        OnPropertyChanged(nameof(IsCarving));
        CancelCarveCommand.Refresh();
        var ct = _carveCts.Token;
        StatusText = $"{Strings.Ui_Carve_Running} {Path.GetFileName(path)}...";
        try
        {
            // The token here only stops the task from starting if it is already cancelled. Opening
            // gets no token, so cancellation takes effect during Carve.
            var carved = await Task.Run(() => CarvedBackupFile.Open(path), ct);
            _carved = carved;
            // A report run only after carving has finished is dropped, so that it does not replace
            // the final status.
            var progress = new Progress<ScanProgress>(p =>
            {
                if (IsCarving)
                    StatusText = $"{Strings.Ui_Carve_Running} {Path.GetFileName(path)} — {p.Percent:0}%, {Strings.Ui_FilesScan_Items} {p.ItemsFound}";
            });
            // Carve gets the token, and cancellation there surfaces as OperationCanceledException,
            // which is handled below.
            var files = await Task.Run(() => carved.Carve(progress, ct), ct);

            // Carved results become rows without a directory filter, unlike ScanAsync.
            _all = files.Select(f => new FileRowVm(f, RowCheckChanged)).ToList();
            ResetSelection();
            // No volume exists for a carve, so the root node is labelled with the generic
            // volume-kind string.
            BuildTree(files, Strings.ObjectKind_Volume);
            // Selecting the root runs RefreshView and fills the table with the root's files. The
            // status set next replaces any truncation notice from it.
            SelectedFolder = Tree.FirstOrDefault();
            _app.Log.Info(LogChannel.Files, $"Карвинг {path}: найдено объектов {files.Count}.");
            StatusText = files.Count == 0
                ? Strings.Files_Empty
                : $"{files.Count} {Strings.Ui_FilesScan_Items}, {ByteSize.Format(files.Sum(f => f.Size))}. " + Strings.Ui_Carve_Done;
        }
        catch (OperationCanceledException)
        {
            StatusText = Strings.Ui_Carve_Cancel;
            // A cancelled carve disposes the carved file opened so far and empties every list.
            ClearData();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = string.Empty;
            _app.Report(ErrorCatalog.FileNotAccessible(path, ex));
        }
        finally
        {
            // Runs on every exit path: it drops the token source, tells the view carving has
            // stopped and re-enables the commands.
            _carveCts.Dispose();
            _carveCts = null;
            OnPropertyChanged(nameof(IsCarving));
            CancelCarveCommand.Refresh();
            SetBusy(false);
            // _all may have changed, so commands that depend on its size or on Rows are
            // re-evaluated.
            SelectViewCommand.Refresh();
            ClearSelectionCommand.Refresh();
        }
    }

    public async Task OpenAsync()
    {
        var selected = _app.Session.SelectedDisk;
        if (selected is null)
            return;

        SetBusy(true);
        StatusText = Strings.Files_VolumesScan;
        ClearData();
        try
        {
            // The backup is opened on the thread pool. Its volumes are copied into the observable
            // collection on the calling thread.
            _fileSystem = await Task.Run(() => BackupFileSystem.Open(selected.BackupPath, selected.VmFolder, selected.DiskFile));
            foreach (var volume in _fileSystem.Volumes)
                Volumes.Add(volume);
            // An NTFS volume is preferred. Otherwise the first volume is taken, or null when none
            // exist, which leaves Scan disabled.
            SelectedVolume = Volumes.FirstOrDefault(v => v.Filesystem == RecoveryFilesystem.Ntfs) ?? Volumes.FirstOrDefault();
            StatusText = Volumes.Count == 0 ? Strings.Files_NoVolume : $"{Volumes.Count} {Strings.Files_VolumesFound}";
        }
        catch (RestorePointException ex)
        {
            // A RestorePointException message is shown in the status only. All other failures are
            // logged and reported.
            StatusText = ex.Message;
        }
        catch (Exception ex)
        {
            StatusText = string.Empty;
            _app.Log.Error(LogChannel.Files, "Менеджер ВМ не открыл диск.", ex);
            _app.Report(ErrorCatalog.DiskNotOpened(ex));
        }
        finally
        {
            SetBusy(false);
        }
    }

    public async Task ScanAsync()
    {
        // After a carve _fileSystem is null, so scanning does nothing until a disk is opened
        // again.
        if (_fileSystem is not { } fileSystem || SelectedVolume is not { } volume)
            return;

        SetBusy(true);
        StatusText = $"{Strings.Ui_FilesScan_Listing} {volume.Label}...";
        try
        {
            var listing = await Task.Run(() => fileSystem.Scan(volume));
            // Directories are excluded from the rows but still passed to BuildTree, so empty
            // folders appear in the tree.
            _all = listing.Files.Where(f => !f.IsDirectory).Select(f => new FileRowVm(f, RowCheckChanged)).ToList();
            ResetSelection();
            BuildTree(listing.Files);

            var badBlocks = fileSystem.Device.FailedBlocks.Count;
            var bad = badBlocks > 0 ? $"; {badBlocks} недоступных блоков" : string.Empty;
            // The folder count includes the root node. For example, root→A→B plus root→C gives 1 +
            // (1 + 1) + 1 = 4.
            StatusText = $"{_all.Count} файлов, {Tree.Sum(CountFolders)} папок. " +
                $"{(listing.Warnings.Count > 0 ? "; " + string.Join(" ", listing.Warnings) : string.Empty)}{bad}";
            // The folder is selected after the status is set, so RefreshView's truncation notice,
            // if any, replaces the summary.
            SelectedFolder = Tree.FirstOrDefault();
        }
        catch (IOException ex)
        {
            _app.Log.Warn(LogChannel.Files, $"Скан тома «{volume.Label}» прерван: {ex.Message}");
            // On an IOException _all is not reassigned. The table keeps the rows from before this
            // scan, and only the status reports the break.
            StatusText = $"Том «{volume.Label}» прочитан не до конца: {ex.Message}";
        }
        catch (Exception ex)
        {
            StatusText = string.Empty;
            _app.Log.Error(LogChannel.Files, "Скан файлов не выполнен.", ex);
            _app.Report(ErrorCatalog.FilesNotListed(volume.Label, ex));
        }
        finally
        {
            SetBusy(false);
            SelectViewCommand.Refresh();
            ClearSelectionCommand.Refresh();
        }
    }

    /// <summary>Число папок в узле вместе с ним самим.</summary>
    private static int CountFolders(FolderNode node)
        => 1 + node.Children.Sum(CountFolders);

    /// <summary>Строит дерево папок со счётчиками файлов.</summary>
    private void BuildTree(IReadOnlyList<RecoverableFile> files, string? rootLabel = null)
    {
        Tree.Clear();
        // The root has the empty path, matching files in the top directory. Its label falls back
        // from rootLabel to the volume label to a default string.
        var root = new FolderNode(rootLabel ?? SelectedVolume?.Label ?? Strings.Files_VolumeLabel, string.Empty, NodeCheckChanged) { IsExpanded = true };
        // The lookup is keyed by backslash path, case-insensitively, and seeded with the root
        // under the empty key.
        var byPath = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase) { [string.Empty] = root };
        // Directory entries are added first so empty folders exist. Each file then increments its
        // directory's count, creating the directory if no entry listed it.
        foreach (var file in files.Where(f => f.IsDirectory))
            EnsureFolder(byPath, file.Path);
        foreach (var file in files.Where(f => !f.IsDirectory))
            EnsureFolder(byPath, file.Directory).FileCount++;
        Tree.Add(root);
    }

    private FolderNode EnsureFolder(Dictionary<string, FolderNode> byPath, string path)
    {
        if (byPath.TryGetValue(path, out var existing))
            return existing;

        // The parent is the text before the last backslash. "a\b\c" gives "a\b", and "a" or "\a"
        // give the root.
        var parentPath = path.LastIndexOf('\\') <= 0 ? string.Empty : path[..path.LastIndexOf('\\')];
        // Recursion creates missing ancestors from the top down, so a file at "x\y\z\f" builds x,
        // x\y and x\y\z even with no directory entries.
        var parent = EnsureFolder(byPath, parentPath);
        // The display name is the part after the last backslash, for example "c" for "a\b\c".
        var folder = new FolderNode(path[(path.LastIndexOf('\\') + 1)..], path, NodeCheckChanged);
        parent.Children.Add(folder);
        byPath[path] = folder;
        return folder;
    }

    /// <summary>Пересобирает таблицу по выбранной папке, поиску, расширениям и показу удалённых.</summary>
    private void RefreshView()
    {
        Rows.Clear();

        // Separators are comma, semicolon or space, and leading "*" and "." are removed. "*.JPG,
        // png;.txt" becomes {jpg, png, txt}.
        var extensions = ExtensionFilter.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Trim().TrimStart('*', '.').ToLowerInvariant()).ToHashSet();

        IEnumerable<FileRowVm> view = _all;
        if (string.IsNullOrWhiteSpace(SearchText) && extensions.Count == 0)
        {
            // Без поиска и фильтра по расширению показывается только выбранная папка, с ними — весь том.
            if (SelectedFolder is not null)
                view = view.Where(row => string.Equals(row.File.Directory, SelectedFolder.Path, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(SearchText))
            view = view.Where(row => row.Name.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase));
        if (extensions.Count > 0)
            view = view.Where(row => extensions.Contains(row.File.Extension.TrimStart('.')));
        if (!ShowDeleted)
            view = view.Where(row => !row.File.IsDeleted);

        // Taking one row past the page size detects overflow without counting the whole filtered
        // sequence.
        var candidates = view.Take(PageSize + 1).ToList();
        foreach (var row in candidates.Take(PageSize))
            Rows.Add(row);
        if (candidates.Count > PageSize)
            StatusText = $"{Strings.Files_ViewTruncated} {PageSize} {Strings.Files_ViewTruncatedSuffix}";
        SelectViewCommand.Refresh();
    }

    private void SetCheck(FolderNode? node, bool selected)
    {
        if (node is null)
            return;
        MarkFolder(node, selected);
    }

    /// <summary>
    /// Given to every FolderNode as its callback. It applies the same subtree marking as
    /// SelectFolderCommand.
    /// </summary>
    private void NodeCheckChanged(FolderNode node, bool selected)
        => MarkFolder(node, selected);

    /// <summary>Отмечает строки и пересчитывает счётчик и объём выбора.</summary>
    private void MarkRows(IEnumerable<FileRowVm> rows, bool selected)
    {
        foreach (var row in rows)
            if (row.Check(selected))
            {
                // The counters change only when Check reports a real change, so re-checking a
                // ticked row does not double-count.
                _selectedCount += selected ? 1 : -1;
                _selectedBytes += selected ? row.Bytes : -row.Bytes;
            }
        // The summary and Recover availability are updated once, after the loop, not per row.
        RefreshSelection();
    }

    /// <summary>
    /// Given to every FileRowVm as its callback. It adjusts the totals by one row.
    /// </summary>
    private void RowCheckChanged(FileRowVm row, bool selected)
    {
        _selectedCount += selected ? 1 : -1;
        _selectedBytes += selected ? row.Bytes : -row.Bytes;
        RefreshSelection();
    }

    /// <summary>Выделяет папку и всё под ней целиком, а не только видимый в таблице фрагмент.</summary>
    private void MarkFolder(FolderNode node, bool selected)
    {
        // The trailing backslash keeps "Docs" from matching "Docs2\f". The root's empty prefix
        // matches every row.
        var folderPath = node.Path == string.Empty ? string.Empty : node.Path + '\\';
        // Search and extension filters are ignored here, so the whole subtree is marked. Deleted
        // rows are marked only while ShowDeleted is on.
        MarkRows(_all.Where(row => row.File.Path.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase)
            && (ShowDeleted || !row.File.IsDeleted)), selected);
        MarkFolders(node, selected);
    }

    private static void MarkFolders(FolderNode node, bool selected)
    {
        node.Check(selected);
        foreach (var child in node.Children)
            MarkFolders(child, selected);
    }

    /// <summary>Обновляет сводку выбора и доступность восстановления.</summary>
    private void RefreshSelection()
    {
        OnPropertyChanged(nameof(SelectionText));
        RecoverCommand.Refresh();
    }

    private void ClearSelection()
    {
        // Unticks every row in _all, not just the visible ones, and then every folder node.
        MarkRows(_all, false);
        foreach (var node in Tree)
            MarkFolders(node, false);
    }

    private void PickOutput()
    {
        var folder = _app.Ui.PickFolder(Strings.Ui_OutputDirectory_Title, OutputFolder);
        if (folder is not null)
            OutputFolder = folder;
    }

    private void PickCarve()
    {
        var path = _app.Ui.PickOpenFile("Выберите файл .vbk", "Файлы резервных копий (*.vbk)|*.vbk");
        if (path is not null)
            CarvePath = path;
    }

    /// <summary>
    /// Ставит в очередь восстановление отмеченных файлов из .vbk в выходную папку.
    /// </summary>
    public void Recover()
    {
        if (!_app.Require(Feature.FileRecovery))
            return;

        // The size check uses the carved file's length or the disk's backed-up byte count, and 0
        // when nothing is open.
        var estimatedBytes = _carved is not null ? new FileInfo(_carved.SourcePath).Length : _fileSystem?.Device.BackedUpBytes ?? 0;
        if (!_app.RequireSize(estimatedBytes))
            return;

        // The export delegate captures the source object, so the job does not read _carved or
        // _fileSystem later.
        Func<IReadOnlyList<RecoverableFile>, string, bool, IProgress<ExportProgress>, CancellationToken, ExportSummary> export;
        IReadOnlyList<string> sourcePaths;
        string sourcePath;
        string artifactPath;
        if (_carved is not null)
        {
            // A local copy is captured, so a later ClearData on the field does not change what the
            // job exports.
            var carved = _carved;
            sourcePaths = new[] { carved.SourcePath };
            sourcePath = carved.SourcePath;
            // The result goes to the output folder as the .vbk's full file name plus ".recovered".
            // For example, "Job.vbk" becomes "Job.vbk.recovered" before sanitising.
            artifactPath = Path.Combine(OutputFolder, PathSafety.SanitizeFileName(Path.GetFileName(carved.SourcePath)) + ".recovered");
            export = (selected, folder, keep, progress, token) => carved.Export(selected, folder, keep, progress, token);
        }
        else
        {
            if (_fileSystem is not { } fileSystem || _app.Session.SelectedDisk is not { } selected)
                return;
            sourcePaths = fileSystem.RestorePoint.Paths;
            sourcePath = selected.BackupPath;
            // For a disk, the extension is dropped first. For example, "disk-1.vmdk" becomes
            // "disk-1.recovered".
            artifactPath = Path.Combine(OutputFolder, PathSafety.SanitizeFileName(Path.GetFileNameWithoutExtension(selected.DiskFile)) + ".recovered");
            export = (selectedItems, folder, keep, progress, token) => fileSystem.Export(selectedItems, folder, keep, progress, token);
        }

        // The output folder is checked against the source paths. A non-null result is reported,
        // and no job is queued.
        var outputFailure = PathSafety.ValidateOutputFolder(OutputFolder, sourcePaths);
        if (outputFailure is not null)
        {
            _app.Report(ErrorCatalog.InvalidOutputLocation(outputFailure));
            return;
        }
        // The checked files and the structure option are read on the UI thread before the job
        // starts, so later clicks do not change the job.
        var recoveryItems = _all.Where(f => f.IsChecked).Select(f => f.File).ToList();
        var keepStructure = KeepFolderStructure;

        SetBusy(true);
        var job = _app.Jobs.Manager.Enqueue(sourcePath,
            $"{Strings.Ui_RecoverFile_Recover} — {recoveryItems.Count} {Strings.Ui_RecoverFile_Objects}",
            context =>
            {
                context.SetStatus(JobStatus.Running);
                var started = DateTime.Now;
                try
                {
                    // Each export step is turned into a ScanProgress with a text prefix, file
                    // index, file count and bytes written, and is passed straight to the job
                    // context.
                    var progress = new DirectProgress(p => context.Report(new BelviDor.Recovery.Scanning.ScanProgress(
                        Strings.Ui_RecoverFile_Recovering + p.CurrentPath, p.FileIndex, p.FileCount, p.BytesWritten, 0)));
                    var summary = export(recoveryItems, artifactPath, keepStructure, progress, context.Token);
                    return ToScanResult(summary, sourcePath, artifactPath, started);
                }
                finally
                {
                    // Once the job has run, successful or not, the busy flag is cleared through
                    // the dispatcher.
                    _app.Dispatch.Invoke(() => SetBusy(false));
                }
            });
        // A job cancelled while still queued never runs its work, so its finally never clears the busy state.
        job.Changed += j => { if (j.Status == JobStatus.Cancelled) _app.Dispatch(() => SetBusy(false)); };
        _app.Jobs.Row(job);
        StatusText = $"{job.Id} {Strings.Ui_RecoverFile_Recover} — {recoveryItems.Count} {Strings.Ui_RecoverFile_Objects}, {artifactPath}";
    }

    /// <summary>Переводит итог экспорта в результат задания: сводка по диску и статус каждого файла.</summary>
    private static ScanResult ToScanResult(ExportSummary summary, string sourcePath, string artifactPath, DateTime started)
    {
        // Builds one summary disk entry and one object per exported file.
        var result = new ScanResult { Kind = ScanKind.FileRecovery, SourcePath = sourcePath, Started = started, Verified = true };
        var disk = new DiskScanResult
        {
            Vm = string.Empty,
            Name = "Восстановленные файлы",
            Entries = summary.Items.Count,
            Good = summary.Complete,
            Failed = summary.Failed + summary.Partial,
            GoodBytes = summary.Items.Where(i => i.Status == ExportStatus.Complete).Sum(i => i.BytesWritten),
            FailedBytes = summary.Items.Sum(i => i.UnreadableBytes),
        };
        result.Disks.Add(disk);

        foreach (var item in summary.Items)
        {
            // Any status other than complete, partial or skipped maps to Failed.
            var status = item.Status switch
            {
                ExportStatus.Complete => RecoveryStatus.Recovered,
                ExportStatus.Partial => RecoveryStatus.Partial,
                ExportStatus.Skipped => RecoveryStatus.Skipped,
                _ => RecoveryStatus.Failed,
            };
            result.Result.Add(new RecoveredObject(item.File.Path, null, item.BytesWritten, "Файл", status,
                item.Status == ExportStatus.Complete ? Confidence.High : Confidence.Uncertain, item.Message));
        }

        if (summary.Partial > 0)
            result.Result.Warn($"{summary.Partial} файлов восстановлены частично.");
        if (summary.Skipped > 0)
            result.Result.Warn($"{summary.Skipped} файлов пропущены.");
        if (summary.Failed > 0)
            result.Result.Warn($"{summary.Failed} файлов не восстановлены.");
        // The export manifest is recorded as the job's artifact.
        result.Artifacts.Add(summary.ManifestPath);
        result.Finished = DateTime.Now;
        return result;
    }

    public void Dispose()
    {
        // Releases whichever source is open. A running carve's token source is not touched here.
        _fileSystem?.Dispose();
        _carved?.Dispose();
    }

    /// <summary>Передаёт прогресс экспорта сразу, в потоке экспорта.</summary>
    private sealed class DirectProgress : IProgress<ExportProgress>
    {
        private readonly Action<ExportProgress> _report;

        public DirectProgress(Action<ExportProgress> report) => _report = report;

        /// <summary>
        /// The progress value is handed over synchronously on the exporting thread, with no context
        /// capture or posting, unlike Progress&lt;T&gt;.
        /// </summary>
        public void Report(ExportProgress value) => _report(value);
    }
}
