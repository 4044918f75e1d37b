// BelviDor Studio's start. It creates the real services and page view models in the start order
// the view models expect, and stands in for the missing views with a line-based console shell:
// each line names a page, sets a property, picks an item or runs a command of the current page.
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Input;
using BelviDor.Configuration;
using BelviDor.Core;
using BelviDor.Core.Errors;
using BelviDor.Logging;
using BelviDor.UI.ViewModels;
using BelviDor.Updates;

var root = args.Length > 1 && args[0] == "--root" ? args[1] : null;
var paths = new AppPaths(root);
var store = new SettingsStore(paths);
var settings = store.Load();
if (store.LoadProblem is not null) Console.WriteLine("settings: " + store.LoadProblem);
SettingsStore.EnsureFolders(settings);
var log = new FileLogManager(paths.Logs, settings.Logging.Level);
var gate = new object();
var app = new AppServices(paths, store, settings, log, new ConsoleUi(),
    url => new HttpUpdateService(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, url, Branding.Version),
    a => { lock (gate) a(); });
var shell = new Shell(app);
Console.WriteLine($"{Branding.AboutProduct} {Branding.Version} — {app.LicenseStatus.ProductName}. Type 'help'.");
if (await app.RevalidateLicenseAsync() is { } revoked) Console.WriteLine(revoked);
shell.Go(0);
string? line;
while ((line = Console.ReadLine()) is not null && line.Trim() != "quit")
{
    try { await shell.RunAsync(line.Trim()); }
    catch (MissingMemberException ex) { Console.WriteLine(ex.Message); }
    catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
}
shell.Dispose();
app.Jobs.Manager.Dispose();
await app.Jobs.Manager.WhenIdle();

/// <summary>The navigation and the current page, in place of the main window.</summary>
sealed class Shell : IDisposable
{
    private readonly AppServices _app;
    private readonly List<NavItem> _items;
    private readonly Dictionary<string, object> _pages = new();
    private object _page = null!;

    public Shell(AppServices app)
    {
        _app = app;
        _items =
        [
            new(StudioStrings.DashboardTitle, "home", () => new DashboardViewModel(app)),
            new(BelviDor.UI.ViewModels.Strings.AnalyzeTitle, "search", () => new AnalyzeViewModel(app)),
            new(Branding.NavRecover, "scan", () => new RecoverViewModel(app) { Navigate = Navigate }),
            new(UiResourceStore.Strings.ChainTitle, "link", () => new ChainViewModel(app)),
            new(BelviDor.UI.ViewModels.Resources.Strings.W70A2EB134BC5C570_, "vm", () => new VmRecoveryViewModel(app) { Navigate = Navigate }),
            // The VM page navigates to the Files page by this key, so it is that page's title here.
            new(BelviDor.UI.ViewModels.Resources.Strings.W70A2EB134BC5C55F_, "files", () => new FileRecoveryViewModel(app)),
            new(Branding.NavJobs, "jobs", () => new JobsViewModel(app)),
            new(AppText.ReportsTitle, "report", () => new ReportsViewModel(app)),
            new(BelviDor.UI.ViewModels.Strings.SettingsTitle, "gear", () => new SettingsViewModel(app)),
            new(Branding.AboutTitle, "info", () => new AboutViewModel(app)),
        ];
    }

    public void Navigate(string title) => Go(_items.FindIndex(i => i.Title == title));

    public void Go(int index)
    {
        var item = _items[index];
        // Pages are created on their first visit, so they read the session as it is then.
        if (!_pages.TryGetValue(item.Title, out var page)) _pages[item.Title] = page = item.CreatePage();
        _page = page;
        switch (page)
        {
            case RecoverViewModel r: r.UseSessionBackup(); break;
            case FileRecoveryViewModel f: f.UpdateSource(); break;
            case ReportsViewModel r: r.Refresh(); break;
            case JobsViewModel j: j.RefreshCommands(); break;
            case DashboardViewModel d: d.RunChecks(); break;
        }
        Console.WriteLine($"[{item.Title}]");
    }

    public async Task RunAsync(string line)
    {
        var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        switch (words[0])
        {
            case "help":
                Console.WriteLine("pages | go N | show | set Prop value | pick Prop N|Path | do Command | wait | quit");
                break;
            case "pages":
                for (int i = 0; i < _items.Count; i++) Console.WriteLine($"{i}: {_items[i].Title}");
                break;
            case "go": Go(int.Parse(words[1])); break;
            case "show": Show(); break;
            case "set":
                // A dotted name reaches into the page, e.g. "set Case.CaseNumber C-1" or "set Jobs.0.IsIncluded false".
                var path = words[1].Split('.');
                var owner = Resolve(path[..^1]);
                var p = Property(owner, path[^1]);
                var text = words.Length > 2 ? words[2] : "";
                p.SetValue(owner, p.PropertyType == typeof(string) ? text : TypeDescriptor.GetConverter(p.PropertyType).ConvertFromInvariantString(text));
                break;
            case "pick":
                // Chooses item N of the page's list whose items fit the property, or the item at a
                // dotted path as "set" reaches it, e.g. "pick SelectedFolder Tree.0.Children.1".
                var target = Property(_page, words[1]);
                if (!int.TryParse(words[2], out var n)) { target.SetValue(_page, Resolve(words[2].Split('.'))); break; }
                var list = _page.GetType().GetProperties()
                    .Where(q => q.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(q.PropertyType))
                    .Select(q => ((IEnumerable?)q.GetValue(_page))?.Cast<object>().ToList())
                    .First(l => l is { Count: > 0 } && target.PropertyType.IsInstanceOfType(l[0]))!;
                target.SetValue(_page, list[n]);
                break;
            case "do":
                var command = _page.GetType().GetProperty(words[1])?.GetValue(_page) as ICommand
                    ?? throw new MissingMemberException("? no command " + words[1]);
                if (!command.CanExecute(null)) { Console.WriteLine("(not available now)"); break; }
                if (command is AsyncRelayCommand run) await run.ExecuteAsync(); else command.Execute(null);
                break;
            case "wait": await _app.Jobs.Manager.WhenIdle(); break;
            default: Console.WriteLine("? " + line); break;
        }
    }

    private void Show()
    {
        foreach (var p in _page.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0 && !typeof(ICommand).IsAssignableFrom(p.PropertyType)))
        {
            var value = p.GetValue(_page);
            var shown = value is IEnumerable items and not string
                ? "[" + string.Join("", items.Cast<object>().Take(20).Select(i => "\n    " + Text(i))) + "]"
                : Text(value);
            Console.WriteLine($"  {p.Name} = {shown}");
        }
    }

    /// <summary>The page, or what a dotted path of property names and list indexes reaches from it.</summary>
    private object Resolve(IEnumerable<string> steps) => steps.Aggregate(_page, (owner, step) =>
        int.TryParse(step, out var at) ? ((IList)owner)[at]! : Property(owner, step).GetValue(owner)!);

    private static PropertyInfo Property(object owner, string name) =>
        owner.GetType().GetProperty(name) ?? throw new MissingMemberException("? no property " + name);

    /// <summary>A simple value as it prints itself; an object as its readable simple properties,
    /// e.g. "Name=Working directory State=Ok Detail=/data/work", or as it prints itself when it has none.</summary>
    private static string? Text(object? value)
    {
        if (value is null || IsSimple(value.GetType())) return value?.ToString();
        var shown = string.Join(" ", value.GetType().GetProperties()
            .Where(p => p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType))
            .Select(p => $"{p.Name}={p.GetValue(value)}"));
        return shown.Length > 0 ? shown : value.ToString();
    }

    /// <summary>Strings, numbers, booleans, enums and dates, or a nullable one of them.</summary>
    private static bool IsSimple(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
            || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
    }

    public void Dispose()
    {
        foreach (var page in _pages.Values.OfType<IDisposable>()) page.Dispose();
    }
}

/// <summary>Pickers read the answer from the next input line (empty cancels); messages print.</summary>
sealed class ConsoleUi : IUiServices
{
    private static string? Ask(string title)
    {
        Console.WriteLine($"? {title}");
        var answer = Console.ReadLine();
        return string.IsNullOrWhiteSpace(answer) ? null : answer.Trim();
    }

    public string? PickFolder(string title, string? initial) => Ask(title);
    public string? PickSaveFile(string title, string defaultName, string filter) => Ask($"{title} ({defaultName})");
    public string? PickOpenFile(string title, string filter) => Ask(title);
    public void OpenFolder(string path) => Console.WriteLine("open folder: " + path);
    public void OpenUrl(string url) => Console.WriteLine("open url: " + url);
    public void OpenDocument(string path) => Console.WriteLine("open document: " + path);
    public void CopyText(string text) => Console.WriteLine("copied: " + text);
    public void ShowError(UserFacingError error) => Console.WriteLine($"error: {error.Title}: {error.Message} {error.Action}");
    public void ShowInfo(string title, string message) => Console.WriteLine($"info: {title}: {message}");
    public bool Confirm(string title, string message) => Ask($"{title}: {message} [y/n]") is "y" or "yes";
}
