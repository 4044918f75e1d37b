/*
 * Texts of the dashboard and the licence prompts as static properties, plus one method that wraps
 * a file's recovery quality in a deleted-file label; a null quality leaves empty brackets,
 * "Deleted ()".
 */
namespace BelviDor.UI.ViewModels;

/// <summary>Texts of the dashboard, the file rows and the licence messages.</summary>
public static class StudioStrings
{
    public static string DashboardTitle => "Dashboard";
    public static string BackupNoneSelected => "No backup selected";
    public static string BackupNotScanned => "Not scanned yet";
    /// <summary>
    /// Each licence title is followed by its hint; the size case has a second hint, for sources
    /// beyond every edition's limit.
    /// </summary>
    public static string LicenseTitleRequired => "License required";
    public static string LicenseActivationHint => "Activate a license under Settings > License to use this feature.";
    public static string LicenseSizeTitleRequired => "Source too large for this license";
    public static string LicenseSizeActivationHint => "Activate a license under Settings > License to work on larger sources.";
    public static string LicenseSizeOndemandHint => "Sources beyond every edition's limit need an on-demand license.";
    public static string LicenseRevokedByServer => "The license server reported this license as invalid; the license key was removed.";

    /// <summary>The state of a deleted file, e.g. "Deleted (Recoverable)".</summary>
    public static string FileDeleted(string quality) => $"Deleted ({quality})";
}
