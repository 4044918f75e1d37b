namespace BelviDor.Vbk;

/// <summary>
/// Record type 7 metadata.
/// </summary>
/// <param name="Sparse">Determines if any of the BlockId fields are present in a file run.</param>
/// <param name="BlockId">Block ID of a data block in the VBK container</param>
/// <param name="Digest">The MD5 hash of the uncompressed block contents</param>
public readonly record struct BlockRef(bool Sparse, ulong BlockId, byte[] Digest);
