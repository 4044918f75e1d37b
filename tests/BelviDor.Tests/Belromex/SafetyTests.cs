/*
 * Tests that the orchestrator and SafetyEngine refuse risky work: an engine with a destructive
 * capability, high or critical risk without an acknowledgement, and writes with a blank reason or
 * a refusing write gate. FakeEngine records whether RunAsync was reached, so a test can show the
 * refusal came before running; Run registers it in a new registry and runs it against a one-sector
 * memory device. Refusals surface as SafetyViolationException and as entries in InMemoryAuditSink.
 */
using Belromex.Core.Contracts;
using Belromex.Core.Orchestration;
using Belromex.Core.Safety;
using Xunit;

namespace BelviDor.Tests;

public class SafetyTests
{
    /// <summary>
    /// Capabilities and risk level are fixed at construction, letting each test pick the case to be
    /// checked.
    /// </summary>
    private sealed class FakeEngine(Capability capabilities, RiskLevel risk) : IRecoveryEngine
    {
        public bool Ran { get; private set; }
        public string EngineId => "Fake";
        public Capability Capabilities(ISourceHandle source) => capabilities;
        public RiskReport AssessRisk(ISourceHandle source) => new(risk, [], "stop");

        public Task<EngineResult> RunAsync(ISourceHandle source, EngineOptions options, IProgress<EngineProgress> progress, CancellationToken cancellationToken)
        {
            // Set only when the orchestrator actually runs the engine.
            Ran = true;
            return Task.FromResult(new EngineResult(EngineResultStatus.Completed, [], []));
        }

        public void Pause() { }
        public void Resume() { }
        public SessionState SerializeState() => new(EngineId, [], false);
    }

    private sealed class DenyingGate : IWriteGate
    {
        /// <summary>
        /// Refuses every approval, so AuthorizeWrite must fail even with a valid reason.
        /// </summary>
        public void ApproveWrite(ISourceHandle source, string actor, string reason) => throw new SafetyViolationException("denied");
    }

    private static Task<EngineResult> Run(FakeEngine engine, InMemoryAuditSink audit, RiskAcknowledgement? ack)
    {
        var registry = new EngineRegistry();
        registry.Register(engine);
        return new CaseOrchestrator(registry, new SafetyEngine(audit))
            .RunEngineAsync("fake", new MemoryBlockDevice(new byte[512]), EngineOptions.Empty(), "tester", new Progress<EngineProgress>(), CancellationToken.None, ack);
    }

    [Fact]
    public async Task Destructive_engine_is_refused_even_when_acknowledged()
    {
        var engine = new FakeEngine(Capability.ReadOnlyScan | Capability.DestructiveSourceRepair, RiskLevel.Safe);
        var audit = new InMemoryAuditSink();

        // Risk is Safe and an acknowledgement is given, so the refusal can only come from the
        // DestructiveSourceRepair capability.
        await Assert.ThrowsAsync<SafetyViolationException>(() => Run(engine, audit, new RiskAcknowledgement("tester", "sure", DateTimeOffset.UtcNow)));

        Assert.False(engine.Ran);
        // The refusal is audited and the entry is not marked acknowledged.
        Assert.Contains(audit.Entries, e => !e.RiskAcknowledged && e.Action.Contains("destructive"));
    }

    /// <summary>
    /// Caution runs without acknowledgement, HighRisk and Critical are refused without one, and
    /// Critical runs once acknowledged.
    /// </summary>
    [Theory]
    [InlineData(RiskLevel.Caution, false, true)]
    [InlineData(RiskLevel.HighRisk, false, false)]
    [InlineData(RiskLevel.Critical, false, false)]
    [InlineData(RiskLevel.Critical, true, true)]
    public async Task High_and_critical_risk_need_an_acknowledgement(RiskLevel risk, bool acknowledged, bool runs)
    {
        var engine = new FakeEngine(Capability.ReadOnlyScan, risk);
        var ack = acknowledged ? new RiskAcknowledgement("tester", "image taken", DateTimeOffset.UtcNow) : null;

        // The task is started once and then either awaited or checked for the exception.
        Task run = Run(engine, new InMemoryAuditSink(), ack);

        if (runs) await run;
        else await Assert.ThrowsAsync<SafetyViolationException>(() => run);
        Assert.Equal(runs, engine.Ran);
    }

    [Fact]
    public void Write_needs_a_reason_and_the_gate_approval()
    {
        var source = new MemoryBlockDevice(new byte[512]);
        var audit = new InMemoryAuditSink();

        // A reason of only whitespace is refused.
        Assert.Throws<SafetyViolationException>(() => new SafetyEngine(audit).AuthorizeWrite(source, "tester", " "));
        Assert.Throws<SafetyViolationException>(() => new SafetyEngine(audit, new DenyingGate()).AuthorizeWrite(source, "tester", "fix table"));
        var grant = new SafetyEngine(audit).AuthorizeWrite(source, "tester", "fix table");

        Assert.Equal(AccessMode.Write, grant.Mode);
        Assert.Equal(source.Id, grant.SourceId);
        // One audit sink is shared by all three engines, so the entry comes from one of the
        // earlier refusals.
        Assert.Contains(audit.Entries, e => !e.RiskAcknowledged && e.Action.StartsWith("write denied"));
    }
}
