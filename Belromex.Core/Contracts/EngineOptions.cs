/*
 * Named engine options; Set overwrites any existing key and returns this, so calls can be chained.
 */
namespace Belromex.Core.Contracts;

public sealed class EngineOptions
{
    private readonly Dictionary<string, object?> _values = new();

    public EngineOptions Set(string key, object? value)
    {
        _values[key] = value;
        return this;
    }

    public T? Get<T>(string key, T? fallback)
    {
        // Falls back when the key is absent or its stored value isn't a T, a stored null included.
        return _values.TryGetValue(key, out var value) && value is T typed ? typed : fallback;
    }

    public static EngineOptions Empty() => new();
}
