using BelviDor.VM;

namespace BelviDor.UI.ViewModels;

/// <summary>One VM of the loaded restore point, with its disks.</summary>
public sealed class VmRow
{
    public VmRow(VmDescription vm)
    {
        Vm = vm;
        Disks = vm.Disks.Select(d => new DiskRow(d)).ToList();
    }

    public VmDescription Vm { get; }
    public string Name => Vm.Name;
    public IReadOnlyList<DiskRow> Disks { get; }
}

/// <summary>One virtual disk of a VM.</summary>
public sealed class DiskRow
{
    public DiskRow(VirtualDiskInfo disk) => Disk = disk;

    public VirtualDiskInfo Disk { get; }
    public string Name => Disk.FileName;
}

/// <summary>An export format offered for the selected disk, with its display text.</summary>
public sealed record FormatOption(DiskExportFormat Format, string Text);
