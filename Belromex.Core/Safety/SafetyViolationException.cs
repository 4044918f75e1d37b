/*
 * Thrown when a write or an engine run breaks a safety rule.
 */
namespace Belromex.Core.Safety;

public sealed class SafetyViolationException : Exception
{
    public SafetyViolationException(string message) : base(message)
    {
    }
}
