/*
 * Progress report carrying a completion percentage and a status message.
 */
namespace Belromex.Core.Contracts;

public sealed record EngineProgress(double PercentComplete, string Message);
