namespace BelviDor.VM;

/// <summary>A virtual disk file of a VM (.vbk .vhdx .vmdk).</summary>
/// <param name="FileName">File name of the disk.</param>
/// <param name="Kind">Full backup or incremental.</param>
/// <param name="StoredSize">Bytes stored in this restore point for the disk.</param>
/// <param name="FullDiskSize">The disk's full size, when known.</param>
/// <param name="DescriptorFileName">Disk descriptor file, when the backup has one.</param>
/// <param name="IsBrowsable">Whether the disk can be reconstructed as a block device.</param>
public sealed record VirtualDiskInfo(
    string FileName,
    DiskKind Kind,
    ulong StoredSize,
    ulong? FullDiskSize,
    string? DescriptorFileName,
    bool IsBrowsable)
{
    /// <summary>What the disk is, in words most users know.</summary>
    public string TypeText => Kind == DiskKind.Full
        ? "Full backup"
        : "Disk file " + Path.GetExtension(FileName).TrimStart('.').ToUpperInvariant();
}

/// <summary>The virtual machine inside a restore point.</summary>
/// <param name="FolderName">Storage folder name (e.g. a VM's GUID).</param>
/// <param name="Name">VM name.</param>
/// <param name="VmId">VM object id, e.g. VirtualMachine-vm-272.</param>
/// <param name="InstanceUuid">VMware instance UUID, when present.</param>
/// <param name="GuestOs">ESXi guest OS identifier, e.g. ubuntu64Guest.</param>
/// <param name="Cpus">Virtual CPU count.</param>
/// <param name="MemoryMb">RAM in MB.</param>
/// <param name="Disks">Disks belonging to the VM.</param>
/// <param name="ConfigFiles">Other files in the folder (.vmx, .vmxf, .nvram, .vmsd, .vmtx).</param>
public sealed record VmDescription(
    string FolderName,
    string Name,
    string VmId,
    string InstanceUuid,
    string GuestOs,
    int? Cpus,
    int? MemoryMb,
    IReadOnlyList<VirtualDiskInfo> Disks,
    IReadOnlyList<string> ConfigFiles);
