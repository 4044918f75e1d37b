using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskImage;

/// <summary>Tells whether a new file's volume keeps unwritten ranges as holes, so a flat image takes only the space of its data.</summary>
static class SparseFileProbe
{
    const uint FsctlSetSparse = 0x000900C4;
    const int SeekHole = 4; // Linux

    /// <summary>
    /// On Windows the file is marked sparse, as NTFS fills the gaps of a plain file with real zeros;
    /// true if the volume accepted it. On Linux the file is grown by 1 MiB without writing, true if
    /// the file system then reports a hole there; the length is put back. False elsewhere.
    /// </summary>
    public static bool IsSupported(SafeFileHandle handle)
    {
        if (OperatingSystem.IsWindows())
        {
            return DeviceIoControl(handle, FsctlSetSparse, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);
        }
        if (!OperatingSystem.IsLinux())
        {
            return false;
        }
        long length = RandomAccess.GetLength(handle);
        RandomAccess.SetLength(handle, length + 1024 * 1024);
        try
        {
            // A file system without holes reports none before the end of the file.
            long hole = lseek((int)handle.DangerousGetHandle(), length, SeekHole);
            return hole >= 0 && hole < length + 1024 * 1024;
        }
        finally
        {
            RandomAccess.SetLength(handle, length);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr input, uint inputSize,
        IntPtr output, uint outputSize, out uint returned, IntPtr overlapped);

    [DllImport("libc", SetLastError = true)]
    static extern long lseek(int fd, long offset, int whence);
}
