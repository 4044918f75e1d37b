namespace BelviDor.Reports;

/// <summary>
/// Output format selection bitmask. Combine multiple formats using bitwise OR.
/// </summary>
[Flags]
public enum ReportFormats
{
    /// <summary>
    /// No formats selected; zero combined with anything leaves the other value.
    /// </summary>
    None = 0,
    Pdf = 1 << 0,
    Html = 1 << 1,
    Csv = 1 << 2,
    Json = 1 << 3,
    /// <summary>
    /// Equals 15; each new format must be added here too.
    /// </summary>
    All = Pdf | Html | Csv | Json,
}
