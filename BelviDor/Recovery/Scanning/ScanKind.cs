/*
 * Declares six scan kinds numbered implicitly, Quick as zero through FileRecovery as five.
 */
namespace BelviDor.Recovery.Scanning
{
public enum ScanKind { Quick, Deep, Advanced, Disk, Recovery, FileRecovery }
}
