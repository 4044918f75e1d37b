/*
 * Records who accepted a risk, why, and when.
 */
namespace Belromex.Core.Safety;

public sealed record RiskAcknowledgement(string Actor, string Reason, DateTimeOffset AcknowledgedAt);
