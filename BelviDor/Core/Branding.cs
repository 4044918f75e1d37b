namespace BelviDor.Core;

/// <summary>Product identity shown in reports and the UI.</summary>
public static class Branding
{
    /// <summary>Version of the running build (major.minor.build of the assembly).</summary>
    public static string Version { get; } = typeof(Branding).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static string AboutTitle => "About";
    public static string AboutCompany => "BelviDor";
    public static string AboutStrapline => "Backup analysis and data recovery";
    public static string AboutText =>
        "Analyses, scans and recovers VBK backup files: the virtual machines, their virtual disks and the files " +
        "inside them. Backups are only read, never changed, and every job keeps its own log.";
    public static string AboutProduct => "AS VBK Recovery Studio";
    public static string AboutTagline => "Recovers what a damaged backup still holds.";
    public static string CompanyWebsite => "https://service.example";
    public static string RecoveryWebsite => "https://service.example/recovery";
    public static string AboutFooter => "© BelviDor. All rights reserved.";

    /// <summary>Title of the Jobs page, also the key that navigates to it.</summary>
    public static string NavJobs => "Jobs";

    /// <summary>Title of the Recover (scan) page, also the key that navigates to it.</summary>
    public static string NavRecover => "Recover";
}
