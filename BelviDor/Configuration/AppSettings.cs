/*
 * Holds the application's configuration as a tree of six mutable section records, builds defaults
 * from folder locations, checks values, and stores them as indented JSON. AppPaths picks a root
 * folder, either an override or one under local application data, and derives the settings, log,
 * workspace, temp and license paths from it. SettingsStore.Load reads the JSON, replaces null
 * sections with defaults and runs SettingsValidator. On a parse, I/O or validation failure it
 * returns the full defaults and records the reason in LoadProblem. Save runs the same validation
 * first and throws instead of writing invalid values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BelviDor.Core.Logging;

namespace BelviDor.Configuration;

public sealed class AppSettings
{
    public GeneralSettings General { get; set; } = new();
    public RecoverySettings Recovery { get; set; } = new();
    public PerformanceSettings Performance { get; set; } = new();
    public LoggingSettings Logging { get; set; } = new();
    public UpdateSettings Updates { get; set; } = new();
    public LicenseSettings License { get; set; } = new();

    /// <summary>
    /// Builds a complete settings tree from the given paths. The thread count is half the logical
    /// processor count clamped to 1..8, so 1 or 2 cores give 1, 12 cores give 6 and 32 cores give
    /// 8. Load uses this tree as the fallback and as the source for null sections.
    /// </summary>
    public static AppSettings CreateDefault(AppPaths paths) => new()
    {
        General = new GeneralSettings { Language = "ko-KR", OutputDirectory = paths.DefaultOutput },
        Recovery = new RecoverySettings
        {
            WorkspaceDirectory = paths.Workspace,
            TemporaryDirectory = paths.Temp,
            DefaultScanMode = ScanMode.QuickScan,
        },
        Performance = new PerformanceSettings
        {
            MaxWorkerThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 8),
            IoBufferKiB = 32768,
        },
        Logging = new LoggingSettings { Level = LogLevel.Info },
        Updates = new UpdateSettings
        {
            AutomaticallyCheck = true,
            UpdateUrl = "https://service.example/api/asvbk/updates/appcast.json",
        },
        License = new LicenseSettings
        {
            ActivationUrl = "https://service.example/api/asvbk/activate",
            RenewUrl = "https://service.example/api/asvbk/renew",
        },
    };

    /// <summary>
    /// Each empty with-expression creates a new record instance per section, so setting a property
    /// on the clone's sections leaves this instance unchanged. Every section property is a string,
    /// int, bool or enum, so this shallow copy is enough.
    /// </summary>
    public AppSettings Clone() => new()
    {
        General = General with { },
        Recovery = Recovery with { },
        Performance = Performance with { },
        Logging = Logging with { },
        Updates = Updates with { },
        License = License with { },
    };
}

public sealed record GeneralSettings
{
    public string Language { get; set; } = "ko-KR";
    public string OutputDirectory { get; set; } = "";
}

public sealed record RecoverySettings
{
    public string WorkspaceDirectory { get; set; } = "";
    public string TemporaryDirectory { get; set; } = "";
    public ScanMode DefaultScanMode { get; set; } = ScanMode.QuickScan;
}

public sealed record PerformanceSettings
{
    /// <summary>
    /// If a JSON section is present but omits this property, deserialization keeps this initializer
    /// value of 2, not the processor-based value from CreateDefault.
    /// </summary>
    public int MaxWorkerThreads { get; set; } = 2;
    public int IoBufferKiB { get; set; } = 32768;
}

public sealed record LoggingSettings
{
    public LogLevel Level { get; set; } = LogLevel.Info;
}

public sealed record UpdateSettings
{
    public bool AutomaticallyCheck { get; set; } = true;
    public string UpdateUrl { get; set; } = "";
}

public sealed record LicenseSettings
{
    public string ActivationUrl { get; set; } = "";
    public string RenewUrl { get; set; } = "";
}

public sealed class AppPaths
{
    private readonly string _root;

    /// <summary>
    /// With an override, the default output also lives under the override root. Without one, the
    /// root sits under local application data and output goes to a folder in Documents.
    /// </summary>
    public AppPaths(string? rootOverride = null)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        IsOverride = rootOverride is not null;
        _root = rootOverride ?? Path.Combine(local, "BelviDor", "smoke");
        // Root reads _root, so _root must be assigned before this line.
        DefaultOutput = rootOverride is null
            ? Path.Combine(documents, "BelviDor")
            : Path.Combine(Root, "output");
    }

    public string Root => _root;
    public bool IsOverride { get; }
    /// <summary>
    /// Recomputed from Root on every access.
    /// </summary>
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string Logs => Path.Combine(Root, "logs");
    public string Workspace => Path.Combine(Root, "workspace");
    public string Temp => Path.Combine(Root, "temp");
    public string LicenseFolder => Path.Combine(Root, "license");
    public string DefaultOutput { get; }
}

public static class SettingsValidator
{
    public const int MaxThreadsLimit = 64;

    /// <summary>
    /// Collects every problem instead of stopping at the first, so the caller can show them all. An
    /// empty list means the settings are valid.
    /// </summary>
    public static IReadOnlyList<string> Validate(AppSettings s)
    {
        var errors = new List<string>();
        ValidatePath(errors, "출력 폴더", s.General.OutputDirectory);
        ValidatePath(errors, "작업 폴더", s.Recovery.WorkspaceDirectory);
        ValidatePath(errors, "임시 폴더", s.Recovery.TemporaryDirectory);
        if (s.Performance.MaxWorkerThreads is < 1 or > MaxThreadsLimit)
        {
            errors.Add($"작업 스레드는 1~{MaxThreadsLimit} 범위여야 합니다.");
        }
        // The inclusive range is 64 KiB to 262,144 KiB (256 MiB). The default of 32,768 KiB is 32
        // MiB.
        if (s.Performance.IoBufferKiB is < 64 or > 262144)
        {
            errors.Add("I/O 버퍼는 64KiB~262,144KiB 범위여야 합니다.");
        }
        // A blank update URL passes without checks. Otherwise it must parse as absolute with the
        // https scheme and carry no user:password@ part.
        if (!string.IsNullOrWhiteSpace(s.Updates.UpdateUrl))
        {
            if (!Uri.TryCreate(s.Updates.UpdateUrl, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps)
            {
                errors.Add("업데이트 확인 URL은 HTTPS 절대 경로여야 합니다.");
            }
            else if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                errors.Add("업데이트 확인 URL에 계정 정보를 포함하지 마십시오.");
            }
        }
        // The license URLs follow the same rules. The third tuple element decides whether a blank
        // value is an error: the activation URL may be blank, but the renew URL must be set.
        foreach (var (name, value, required) in new[]
        {
            ("라이선스 활성화 URL", s.License.ActivationUrl, false),
            ("라이선스 갱신 URL", s.License.RenewUrl, true),
        })
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                if (required)
                {
                    errors.Add("'" + name + "'이 필요합니다.");
                }
                continue;
            }
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || !string.IsNullOrEmpty(uri.UserInfo))
            {
                errors.Add("'" + name + "'은 계정 정보가 없는 HTTPS 절대 경로여야 합니다.");
            }
        }
        if (string.IsNullOrWhiteSpace(s.General.Language))
        {
            errors.Add("언어는 비워 둘 수 없습니다.");
        }
        return errors;
    }

    /// <summary>
    /// Stops after the first failing check: blank, then not fully qualified (relative or
    /// drive-relative paths like "C:foo" fail, UNC paths pass), then invalid path characters.
    /// </summary>
    private static void ValidatePath(List<string> errors, string label, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            errors.Add(label + " 경로를 선택해야 합니다.");
            return;
        }
        if (!Path.IsPathFullyQualified(path))
        {
            errors.Add(label + " 경로는 UNC 포함 절대 경로여야 합니다.");
            return;
        }
        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            errors.Add(label + " 경로에 제어 문자가 포함되어 있습니다.");
        }
    }
}

public sealed class SettingsStore(AppPaths paths)
{
    /// <summary>
    /// Reset to null at the start of each Load. It stays null after a clean load or when no file
    /// exists. Otherwise it explains why defaults were returned.
    /// </summary>
    public string? LoadProblem { get; private set; }

    public AppSettings Load()
    {
        LoadProblem = null;
        var defaults = AppSettings.CreateDefault(paths);
        if (!File.Exists(paths.SettingsFile))
        {
            return defaults;
        }
        try
        {
            // A JSON literal null deserializes to null. Turning that into a JsonException sends it
            // through the same backup-and-fallback path as malformed JSON.
            var loaded = JsonSerializer.Deserialize<AppSettings>(
                File.ReadAllText(paths.SettingsFile), Options)
                ?? throw new JsonException("설정 파일이 비어 있습니다.");
            // Merge must run before Validate, because Validate dereferences every section and a
            // null section would throw outside the caught exception types.
            Merge(loaded, defaults);
            var validation = SettingsValidator.Validate(loaded);
            // Out-of-range values return the defaults but leave the file untouched, unlike parse
            // failures, which copy it aside.
            if (validation.Count > 0)
            {
                LoadProblem = "설정 파일의 값이 범위를 벗어났습니다: " + string.Join(" / ", validation);
                return defaults;
            }
            return loaded;
        }
        catch (Exception exception) when (exception is JsonException or IOException
                                               or UnauthorizedAccessException
                                               or NotSupportedException)
        {
            // The backup name gets a local timestamp with second resolution. Copy is called with
            // overwrite false, and a name clash or access denial is swallowed, so Load still
            // returns the defaults.
            var broken = paths.SettingsFile + ".invalid-" + DateTime.Now.ToString("yyyyMMddHHmmss");
            try { File.Copy(paths.SettingsFile, broken, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            LoadProblem = "설정 파일을 읽지 못해 기본값을 사용합니다: " + Path.GetFileName(broken) + ".";
            return defaults;
        }
    }

    /// <summary>
    /// Writes the full JSON to a .tmp sibling first, so the real settings file is only touched once
    /// the new text is completely on disk.
    /// </summary>
    public void Save(AppSettings settings)
    {
        var errors = SettingsValidator.Validate(settings);
        if (errors.Count > 0)
        {
            throw new ArgumentException(string.Join(Environment.NewLine, errors));
        }
        Directory.CreateDirectory(paths.Root);
        var temporary = paths.SettingsFile + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Options));
        if (File.Exists(paths.SettingsFile))
        {
            // File.Replace needs an existing destination, hence the branch. The null argument
            // means no backup of the old file is kept.
            File.Replace(temporary, paths.SettingsFile, null);
        }
        else
        {
            File.Move(temporary, paths.SettingsFile);
        }
    }

    /// <summary>
    /// Creates only the workspace and temp folders, not the output folder. CreateDirectory does
    /// nothing for a folder that already exists.
    /// </summary>
    public static void EnsureFolders(AppSettings s)
    {
        foreach (var p in new[] { s.Recovery.WorkspaceDirectory, s.Recovery.TemporaryDirectory})
        {
            Directory.CreateDirectory(p);
        }
    }

    /// <summary>
    /// A section missing from the JSON already gets its property initializer's new instance, for
    /// example Language ko-KR with empty paths, not CreateDefault's values. Only a section written
    /// as an explicit null is replaced here.
    /// </summary>
    private static void Merge(AppSettings target, AppSettings defaults)
    {
        target.General ??= defaults.General;
        target.Recovery ??= defaults.Recovery;
        target.Performance ??= defaults.Performance;
        target.Logging ??= defaults.Logging;
        target.Updates ??= defaults.Updates;
        target.License ??= defaults.License;
    }

    /// <summary>
    /// Shared by Load and Save so both use one format. Enums such as ScanMode and LogLevel are
    /// written and read as names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
}
