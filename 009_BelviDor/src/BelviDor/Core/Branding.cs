namespace BelviDor.Core;

/// <summary>Product identity shown in reports and the UI.</summary>
public static class Branding
{
    /// <summary>Version of the running build (major.minor.build of the assembly).</summary>
    public static string Version { get; } = typeof(Branding).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
