namespace BelviDor.VM;

/// <summary>VMware disk file naming, in lower case.</summary>
public static class VirtualDisk
{
    /// <summary>Extension of a VMware disk.</summary>
    public const string VmdkExtension = ".vmdk";

    /// <summary>Suffix of the companion file that goes with a disk's data file.</summary>
    public const string VmdkFlatSuffix = "-flat.vmdk";
}
