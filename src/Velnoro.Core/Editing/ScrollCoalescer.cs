namespace Velnoro.Core.Editing;

/// <summary>
/// Coalesces summarized scroll deltas for the once-per-frame drain: pointer wheel events can fire faster
/// than the render loop ticks, so an event ACCUMULATES here and the pending total applies once on the
/// next frame.
/// </summary>
public sealed class ScrollCoalescer
{
    private double _pendingX;
    private double _pendingY;
    /// <summary>
    /// This is a separate flag because deltas that sum to zero are still a pending event.
    /// </summary>
    private bool _pending;

    /// <summary>Adds one event's already-summarized (device-independent) deltas to the pending total.</summary>
    public void Add(double deltaX, double deltaY)
    {
        _pendingX += deltaX;
        _pendingY += deltaY;
        _pending = true;
    }

    /// <summary>True while unapplied deltas are pending: the once-per-frame drain's cheap outer guard.</summary>
    public bool HasPending => _pending;

    /// <summary>
    /// Takes the pending deltas (resetting them) for the once-per-frame application; returns false
    /// when nothing is pending.
    /// </summary>
    public bool TryTake(out double deltaX, out double deltaY)
    {
        // The outs get the totals even when nothing is pending; they are 0 then.
        deltaX = _pendingX;
        deltaY = _pendingY;
        bool hadPending = _pending;
        _pendingX = 0;
        _pendingY = 0;
        _pending = false;
        return hadPending;
    }

    /// <summary>Drops any pending deltas without applying them.</summary>
    public void Reset()
    {
        _pendingX = 0;
        _pendingY = 0;
        _pending = false;
    }
}
