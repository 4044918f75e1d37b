namespace Belromex.Core.Contracts;

/// <summary>
/// Confidence the engine has in its reconstruction of a recovered object.
/// </summary>
public enum ConfidenceLevel
{
    /// <summary>Confidence has not been computed yet.</summary>
    Unknown,

    /// <summary>The data is clearly corrupt or unusable.</summary>
    Corrupt,

    /// <summary>Some evidence is present, but reconstruction is partial.</summary>
    Partial,

    /// <summary>Reconstruction is plausible but not yet validated.</summary>
    Likely,

    /// <summary>Reconstruction has been verified for consistency.</summary>
    Verified,
}
