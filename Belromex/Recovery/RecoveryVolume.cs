namespace Belromex.Recovery;

/// <summary>Filesystems whose files a <see cref="RecoverySession" /> lists.</summary>
public enum RecoveryFilesystem
{
    Ntfs,
    Fat,
    ExFat,
}

/// <summary>A volume found on the device, from its partition table or as the whole device.</summary>
public sealed class RecoveryVolume
{
    internal RecoveryVolume(string label, RecoveryFilesystem filesystem, long offset)
    {
        Label = label;
        Filesystem = filesystem;
        Offset = offset;
    }

    public string Label { get; }
    public RecoveryFilesystem Filesystem { get; }

    /// <summary>Byte offset of the volume's boot sector on the device.</summary>
    internal long Offset { get; }
}
