namespace BelviDor.Configuration;

/// <summary>
/// Defines the scanning mode for file analysis operations.
/// </summary>
public enum ScanMode
{
    /// <summary>
    /// Basic scanning, optimized for speed.
    /// </summary>
    QuickScan,

    /// <summary>
    /// Comprehensive scanning.
    /// </summary>
    DeepScan,

    /// <summary>
    /// Most thorough analysis.
    /// </summary>
    AdvancedAnalysis
}
