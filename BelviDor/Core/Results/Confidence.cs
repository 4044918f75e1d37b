namespace BelviDor.Core.Results;

/// <summary>How sure a reported status is.</summary>
public enum Confidence
{
    Confirmed,
    Verified,
    High,
    Uncertain,
}
