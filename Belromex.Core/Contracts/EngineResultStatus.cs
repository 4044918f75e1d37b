namespace Belromex.Core.Contracts;

/// <summary>
/// Terminal outcome of an engine run.
/// </summary>
public enum EngineResultStatus
{
    /// <summary>The run finished successfully.</summary>
    Completed,

    /// <summary>The run was cancelled before completion.</summary>
    Cancelled,

    /// <summary>The run failed with <see cref="EngineResult.FailureReason"/> populated.</summary>
    Failed,
}
