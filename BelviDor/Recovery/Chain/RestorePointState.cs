/*
 * Declares five restore point states; Available is zero, so it is the default.
 */
namespace BelviDor.Recovery.Chain
{
public enum RestorePointState { Available, DependsOnDamagedFile, NotARestorePoint, Unsupported, Unavailable }
}
