using System.IO.Compression;
using System.Text;
using BelviDor.Core.Logging;

namespace BelviDor.Logging;

/// <summary>
/// The application log: one file a day, <c>BelviDor-yyyyMMdd.log</c> in <see cref="Folder"/>, one
/// line per entry (<c>time [level] [channel] message</c>, an exception on the lines after it).
/// Entries below <see cref="MinimumLevel"/> are dropped. Safe to call from any thread.
/// </summary>
public sealed class FileLogManager : IAppLog
{
    private const string Prefix = "BelviDor-";
    private const string Extension = ".log";

    private readonly object _gate = new();

    public FileLogManager(string folder, LogLevel minimumLevel)
    {
        Folder = folder;
        MinimumLevel = minimumLevel;
    }

    public string Folder { get; }

    public LogLevel MinimumLevel { get; set; }

    /// <summary>The log file names in <see cref="Folder"/>, newest first.</summary>
    public IReadOnlyList<string> LogFiles
    {
        get
        {
            lock (_gate)
            {
                return Files().Select(f => Path.GetFileName(f)).OrderDescending(StringComparer.Ordinal).ToList();
            }
        }
    }

    public void Write(LogChannel channel, LogLevel level, string message, Exception? exception = null)
    {
        if (level < MinimumLevel)
            return;

        DateTime now = DateTime.Now;
        var line = new StringBuilder()
            .Append($"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{channel}] {message}").AppendLine();
        if (exception is not null)
            line.AppendLine(exception.ToString());
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, $"{Prefix}{now:yyyyMMdd}{Extension}"), line.ToString());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A log that cannot be written must not break the operation being logged.
            }
        }
    }

    public void Info(LogChannel channel, string message) => Write(channel, LogLevel.Info, message);

    public void Warn(LogChannel channel, string message) => Write(channel, LogLevel.Warning, message);

    public void Error(LogChannel channel, string message, Exception exception) => Write(channel, LogLevel.Error, message, exception);

    /// <summary>
    /// The last <paramref name="maxChars"/> characters of a log file; an empty name reads the newest
    /// file. A missing file reads as empty text.
    /// </summary>
    public string ReadLog(string fileName, int maxChars)
    {
        string? name = string.IsNullOrEmpty(fileName) ? LogFiles.FirstOrDefault() : Path.GetFileName(fileName);
        if (name is null)
            return string.Empty;
        string text;
        lock (_gate)
        {
            string path = Path.Combine(Folder, name);
            if (!File.Exists(path))
                return string.Empty;
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            text = reader.ReadToEnd();
        }
        return text.Length <= maxChars ? text : text[^maxChars..];
    }

    /// <summary>Writes every log file into a new zip at <paramref name="zipPath"/>.</summary>
    /// <exception cref="IOException">The zip cannot be written.</exception>
    /// <exception cref="UnauthorizedAccessException">The zip's folder is not writable.</exception>
    public void Export(string zipPath)
    {
        lock (_gate)
        {
            using ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            foreach (string file in Files())
                zip.CreateEntryFromFile(file, Path.GetFileName(file));
        }
    }

    /// <summary>Deletes the log files and returns how many were removed.</summary>
    public int Clear()
    {
        int removed = 0;
        lock (_gate)
        {
            foreach (string file in Files())
            {
                try
                {
                    File.Delete(file);
                    removed++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file another program holds open stays; the rest are still removed.
                }
            }
        }
        return removed;
    }

    private IEnumerable<string> Files() =>
        Directory.Exists(Folder) ? Directory.EnumerateFiles(Folder, Prefix + "*" + Extension) : [];
}
