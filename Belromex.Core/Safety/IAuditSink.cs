/*
 * Defines a sink that accepts audit entries through one Record call each.
 */
namespace Belromex.Core.Safety;

public interface IAuditSink
{
    void Record(AuditEntry entry);
}
