namespace BelviDor.License;

/// <summary>The licence-gated features: deep scans, file export and VM disk/config export.</summary>
public enum Feature { DeepScan, FileRecovery, VmExports }
