namespace Belromex.VolumeAnalysis;

/// <summary>
/// Boot-sector layout family.
/// </summary>
public enum VolumeFs
{
    /// <summary>Not enough evidence to name a layout.</summary>
    Unknown = 0,

    /// <summary>NTFS boot sector.</summary>
    Ntfs = 1,

    /// <summary>FAT32 boot sector.</summary>
    Fat32 = 2,

    /// <summary>exFAT boot sector.</summary>
    ExFat = 3,

    /// <summary>ReFS; similar metadata roles to NTFS, different boot layout.</summary>
    ReFs = 4,

    /// <summary>Full-volume encryption layer; plaintext may be unobtainable.</summary>
    BitLocker = 5
}
