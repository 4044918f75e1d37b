/*
 * One audit record: who did what, under which case, and when.
 */
namespace Belromex.Core.Safety;

public sealed record AuditEntry(
    Guid Id,
    string CaseId,
    string Actor,
    string Action,
    bool RiskAcknowledged,
    DateTimeOffset At);
