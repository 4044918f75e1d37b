namespace BelviDor.Vbk;

/// <summary>
/// The data block description in the VBK or VIB file.
/// </summary>
/// <param name="Offset">The offset of the data relative to the start of the Store0 or VIB payload.</param>
/// <param name="AllocatedSize">
/// The occupied size of the area in Store0 or VIB.
/// WARNING: The value may be 0xFFFFFFFF if the block data file is created but the checkpoint is not completed.
/// </param>
/// <param name="Digest">The MD5 hash of the uncompressed block contents.</param>
/// <param name="CompressedSize">Compressed block size.</param>
/// <param name="SourceSize">Decompressed block size.</param>
/// <param name="KeySetPresent">
/// <see langword="true" /> if the RecordType=7 record contained the key for this data block,
/// otherwise <see langword="false" />.
/// </param>
public readonly record struct StoreBlock(long Offset, uint AllocatedSize, byte[] Digest, sbyte Compression, uint CompressedSize,
    uint SourceSize, bool KeySetPresent);
