namespace BelviDor.License;

/// <summary>The licence key file, <c>license.key</c> in the licence folder.</summary>
public sealed class LicenseStore
{
    private readonly string _file;

    public LicenseStore(string folder) => _file = Path.Combine(folder, "license.key");

    /// <summary>The key file's text, or null when there is none.</summary>
    public string? Read() => File.Exists(_file) ? File.ReadAllText(_file) : null;

    public void Delete()
    {
        if (File.Exists(_file))
            File.Delete(_file);
    }
}
