/*
 * Decides whether sources may be read or written and whether an engine may run, recording each
 * decision in the audit sink. Reads are granted without checks. Writes need a non-blank reason
 * and, when a write gate is supplied, its approval. An engine declaring destructive repair is
 * refused outright, and high or critical risk needs an acknowledgement.
 */
using Belromex.Core.Contracts;

namespace Belromex.Core.Safety;

public sealed class SafetyEngine
{
    private readonly IAuditSink _auditSink;
    /// <summary>
    /// When null, a write is authorized on the reason check alone.
    /// </summary>
    private readonly IWriteGate? _writeGate;

    public SafetyEngine(IAuditSink auditSink, IWriteGate? writeGate = null)
    {
        _auditSink = auditSink;
        _writeGate = writeGate;
    }

    public bool WriteGateEnabled => _writeGate is not null;

    public AccessGrant RequestReadAccess(ISourceHandle source, string actor, string? caseId = null)
    {
        Audit(caseId, actor, "read access granted: " + source.Id, true);
        return new AccessGrant(source.Id, AccessMode.ReadOnly, actor, DateTimeOffset.UtcNow);
    }

    public AccessGrant AuthorizeWrite(ISourceHandle source, string actor, string reason, string? caseId = null)
    {
        // A blank reason is rejected before the gate is consulted or anything is audited.
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new SafetyViolationException("A justification is required for any write operation.");
        }

        if (_writeGate is not null)
        {
            try
            {
                _writeGate.ApproveWrite(source, actor, reason);
            }
            catch (SafetyViolationException ex)
            {
                // Only SafetyViolationException from the gate is audited as a denial; it is then
                // rethrown unchanged.
                Audit(caseId, actor, "write denied for " + source.Id + ": " + ex.Message, false);
                throw;
            }
        }

        Audit(caseId, actor, "write authorized for " + source.Id + ": " + reason, true);
        return new AccessGrant(source.Id, AccessMode.Write, actor, DateTimeOffset.UtcNow);
    }

    public void EnforceBeforeRun(IRecoveryEngine engine, ISourceHandle source, string actor, RiskAcknowledgement? acknowledgement, string? caseId = null)
    {
        var capabilities = engine.Capabilities(source);
        // HasFlag also matches when the destructive bit is set together with other capabilities.
        if (capabilities.HasFlag(Capability.DestructiveSourceRepair))
        {
            Audit(caseId, actor, $"engine {engine.EngineId} declared a destructive capability for {source.Id}", false);
            throw new SafetyViolationException(
                $"Engine {engine.EngineId} declared DestructiveSourceRepair, which is not permitted for any engine in this system.");
        }

        var risk = engine.AssessRisk(source);
        // Any non-null acknowledgement counts; its actor and reason aren't checked here.
        var acknowledged = acknowledgement is not null;
        // Audited before the risk decision, so a refused run still leaves a record.
        Audit(caseId, actor, $"risk assessed by engine {engine.EngineId} for {source.Id} at {risk.Level}", acknowledged);

        if (risk.Level is RiskLevel.HighRisk or RiskLevel.Critical && !acknowledged)
        {
            throw new SafetyViolationException(
                $"Engine {engine.EngineId} flagged {risk.Level} risk for {source.Id}: {risk.RecommendedAction}. " +
                "An explicit acknowledgement is required before running this engine.");
        }
    }

    /// <summary>
    /// Each call adds an entry with a new Guid and the current UTC time.
    /// </summary>
    private void Audit(string? caseId, string actor, string action, bool riskAcknowledged) =>
        _auditSink.Record(new AuditEntry(Guid.NewGuid(), caseId, actor, action, riskAcknowledged, DateTimeOffset.UtcNow));
}
