namespace BelviDor.Vbk;

/// <summary>
/// The outcome of reading one raw on-disk block: either its <see cref="Data"/>, or a
/// human-readable <see cref="Failure"/> explaining why there is none.
/// </summary>
/// <param name="Data">The block's usable payload, when there is one; <see langword="null"/> when <see cref="Failure"/> says why there is not.</param>
/// <param name="Failure">Why the block could not be brought into the read, when that is the case.</param>
public readonly record struct BlockReadResult(byte[]? Data, string? Failure)
{
    /// <summary>Whether <see cref="Data"/> is present; <see langword="false"/> means <see cref="Failure"/> explains why there is not.</summary>
    public bool Ok => Data is not null;
}
