/*
 * Holds recovery engines keyed by their id, compared without regard to case.
 */
using Belromex.Core.Contracts;

namespace Belromex.Core.Orchestration;

public sealed class EngineRegistry
{
    private readonly Dictionary<string, IRecoveryEngine> _engines = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A second engine with an equal id silently replaces the first.
    /// </summary>
    public void Register(IRecoveryEngine engine) => _engines[engine.EngineId] = engine;

    public IRecoveryEngine Resolve(string engineId) =>
        _engines.TryGetValue(engineId, out var engine)
            ? engine
            : throw new KeyNotFoundException($"No recovery engine registered with id '{engineId}'.");

    /// <summary>
    /// Returns a copied array, so later registrations don't change it.
    /// </summary>
    public IReadOnlyCollection<string> RegisteredEngineIds => _engines.Keys.ToArray();
}
