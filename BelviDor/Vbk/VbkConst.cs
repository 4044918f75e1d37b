/*
 * Shared format constants: page size and slot offset, record and block size limits, directory
 * entry kinds and compression codes.
 */
namespace BelviDor.Vbk;

/// <summary>Layout constants of the backup file format.</summary>
public static class VbkConst
{
    public const int Page = 4096;
    /// <summary>
    /// Slot 1 starts one page into the file, at byte 4096.
    /// </summary>
    public const long Slot1Offset = Page;

    public const uint Lz4Magic = 0xF800_000FU;

    public const int DirRecordSize = 192;
    /// <summary>
    /// 64 * 1024 * 1024 = 67,108,864 bytes.
    /// </summary>
    public const int MaxBlockSource = 64 * 1024 * 1024;

    public const uint DirSubFolder = 1;
    public const uint DirExtFib = 2;
    public const uint DirIntFib = 3;
    public const uint DirPatch = 4;
    public const uint DirIncrement = 5;

    public const sbyte CompPlain = -1;
    public const sbyte CompRl = 2;
    public const sbyte CompZlh = 3;
    public const sbyte CompZll = 4;
    public const sbyte CompLz4 = 7;
}
