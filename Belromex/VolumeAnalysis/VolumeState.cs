namespace Belromex.VolumeAnalysis;

/// <summary>
/// Per-partition condition.
/// </summary>
public enum VolumeState
{
    /// <summary>Volume is intact.</summary>
    Healthy = 0,

    /// <summary>Functional but carrying verifiable damage.</summary>
    Degraded = 1,

    /// <summary>Boot sector damaged or missing.</summary>
    BootSectorDamaged = 2,

    /// <summary>Filesystem metadata damaged; directories may be intact.</summary>
    MetadataDamaged = 3,

    /// <summary>Presents no recognizable filesystem.</summary>
    Raw = 4,

    /// <summary>Encrypted; plaintext may be unobtainable.</summary>
    Encrypted = 5,

    /// <summary>Declared but not readable (detached or missing media).</summary>
    Unreadable = 6,

    /// <summary>Not evaluated for this state, including non-volume regions.</summary>
    NotApplicable = 7
}
