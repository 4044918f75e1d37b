namespace BelviDor.Recovery;

/// <summary>A cooperative pause flag. The scanning thread(s) call <see cref="WaitIfPaused"/> between work units.
/// Backed by a <see cref="ManualResetEventSlim"/> so waiting threads block without spinning.</summary>
public sealed class PauseGate : IDisposable
{
    /// <summary>
    /// Starts set so a fresh gate is open and scanning proceeds until Pause is called; Dispose
    /// releases the handle, so no method may be called after it.
    /// </summary>
    private readonly ManualResetEventSlim _go = new(initialState: true);

    /// <summary>Whether the gate is currently closed (paused).</summary>
    public bool IsPaused => !_go.IsSet;

    /// <summary>Closes the gate; <see cref="WaitIfPaused"/> callers block until <see cref="Resume"/>.</summary>
    public void Pause() => _go.Reset();

    /// <summary>Opens the gate, releasing any threads blocked in <see cref="WaitIfPaused"/>.</summary>
    public void Resume() => _go.Set();

    /// <summary>Blocks the caller while the gate is closed; returns immediately when it is open.
    /// <paramref name="ct"/> wakes a blocked caller as soon as it is cancelled, which also makes it throw.</summary>
    public void WaitIfPaused(CancellationToken ct)
    {
        // Cheap open path first: avoids bouncing through the wait handle for every unit of work.
        if (!_go.IsSet)
            _go.Wait(ct);
    }

    /// <summary>Releases the underlying wait handle.</summary>
    public void Dispose() => _go.Dispose();
}
