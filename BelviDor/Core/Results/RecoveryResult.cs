namespace BelviDor.Core.Results;

/// <summary>What one job produced: its objects, plus the warnings and errors met on the way.</summary>
public sealed class RecoveryResult
{
    private readonly List<RecoveredObject> _objects = [];
    private readonly List<string> _warnings = [];
    private readonly List<string> _errors = [];

    public IReadOnlyList<RecoveredObject> Objects => _objects;
    public IReadOnlyList<string> Warnings => _warnings;
    public IReadOnlyList<string> Errors => _errors;

    public void Add(RecoveredObject item) => _objects.Add(item);

    public void Warn(string message) => _warnings.Add(message);
}
