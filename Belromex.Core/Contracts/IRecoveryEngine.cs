namespace Belromex.Core.Contracts;

using System;
using System.Threading;
using System.Threading.Tasks;
using Belromex.Core.Safety;

/// <summary>
/// Contract every recovery engine must implement. Engines are isolated behind this
/// interface; the UI consumes progress and risk reports through it.
/// </summary>
public interface IRecoveryEngine
{
    /// <summary>Stable machine identifier of the engine.</summary>
    string EngineId { get; }

    /// <summary>Capabilities bitfield for the given source.</summary>
    Capability Capabilities(ISourceHandle source);

    /// <summary>Pre-flight risk assessment before any run is requested.</summary>
    RiskReport AssessRisk(ISourceHandle source);

    /// <summary>
    /// Execute the engine. Progress is reported via <paramref name="progress"/>;
    /// the run observes <paramref name="cancellationToken"/>.
    /// </summary>
    Task<EngineResult> RunAsync(
        ISourceHandle source,
        EngineOptions options,
        IProgress<EngineProgress> progress,
        CancellationToken cancellationToken);

    /// <summary>Pause an in-flight run.</summary>
    void Pause();

    /// <summary>Resume a paused run.</summary>
    void Resume();

    /// <summary>Return the resumable state for this engine instance.</summary>
    SessionState SerializeState();
}
