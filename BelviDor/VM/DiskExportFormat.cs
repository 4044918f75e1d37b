/*
 * Declares two public enums listing disk export formats and disk kinds.
 */
namespace BelviDor.VM;
public enum DiskExportFormat
{
    Native,
    Raw,
    Vmdk,
    Vhd,
    Vhdx
}
public enum DiskKind
{
    VmwareFlat,
    HyperV,
    VmwareDescriptor,
    Full
}
