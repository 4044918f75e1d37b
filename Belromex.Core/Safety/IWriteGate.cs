using Belromex.Core.Contracts;

namespace Belromex.Core.Safety;

/// <summary>
/// Hard gate before any mutating call.
/// </summary>
public interface IWriteGate
{
    /// <summary>
    /// Call before each mutating call on the source; actor and reason name who asks and why.
    /// </summary>
    void ApproveWrite(ISourceHandle source, string actor, string reason);
}
