namespace BelviDor.Recovery.Scanning;

/// <summary>One carved, checksum-verified block: where it starts, its compressed and decompressed sizes, and the
/// MD5 of its decompressed content.</summary>
public readonly record struct CarvedBlock(long FileOffset, int CompressedSize, int SourceSize, string Md5);
