/*
 * Runs one recovery engine by id. It resolves the engine from the registry, passes it through the
 * safety checks, and only then starts it. This order lets an unknown id or a refused check throw
 * before the engine touches the source.
 */
using Belromex.Core.Contracts;
using Belromex.Core.Safety;

namespace Belromex.Core.Orchestration;

public sealed class CaseOrchestrator
{
    private readonly EngineRegistry _registry;
    private readonly SafetyEngine _safetyEngine;

    public CaseOrchestrator(EngineRegistry registry, SafetyEngine safetyEngine)
    {
        _registry = registry;
        _safetyEngine = safetyEngine;
    }

    public async Task<EngineResult> RunEngineAsync(
        string engineId,
        ISourceHandle source,
        EngineOptions options,
        string actor,
        IProgress<EngineProgress> progress,
        CancellationToken cancellationToken,
        RiskAcknowledgement? riskAcknowledgement = null,
        string? caseId = null)
    {
        var engine = _registry.Resolve(engineId);
        // Throws SafetyViolationException for a destructive engine or unacknowledged high risk, so
        // RunAsync is then never reached.
        _safetyEngine.EnforceBeforeRun(engine, source, actor, riskAcknowledgement, caseId);
        return await engine.RunAsync(source, options, progress, cancellationToken);
    }
}
