namespace Belromex.VolumeAnalysis;

/// <summary>
/// How strongly a candidate boot sector is believed to be the real
/// boot sector of its volume.
/// </summary>
public enum CandidateConfidence
{
    /// <summary>
    /// Recognizable structure but fails full validation, or cannot be
    /// verified because no reference copy or healthy neighbor exists.
    /// </summary>
    Likely = 0,

    /// <summary>Validates, or matches a reference/backup copy.</summary>
    Verified = 1
}
