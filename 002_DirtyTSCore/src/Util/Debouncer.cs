/*
 * A one-shot timer is re-armed on each Trigger, so the action runs once per quiet period. Dispose
 * takes the same lock to stop both further triggers and further ticks.
 */
namespace DirtyTS.Core.Util;

/// <summary>Zlacza serie wywolan <see cref="Trigger"/> w jedno wywolanie akcji po uplywie
/// opoznienia. Akcja idzie na watku timera — wolajacy sam przerzuca na watek UI.</summary>
public sealed class Debouncer : IDisposable
{
    private readonly TimeSpan _delay;
    private readonly Action _action;
    private readonly ITimer _timer;
    private bool _disposed;
    private readonly object _gate = new();

    public Debouncer(TimeSpan delay, TimeProvider time, Action action)
    {
        _delay = delay;
        _action = action;
        // The timer is created disarmed, so nothing fires until the first Trigger.
        _timer = time.CreateTimer(OnTick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Trigger()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // An infinite period keeps each arming one-shot. With a 2 s delay, triggers at 0 s and
            // 1.5 s fire once, at 3.5 s.
            _timer.Change(_delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Disposal is checked under the lock, but the action runs after the lock is released, so a
    /// slow action never blocks Trigger or Dispose.
    /// </summary>
    private void OnTick(object? _) { lock (_gate) { if (_disposed) return; } _action(); }

    public void Dispose()
    {
        lock (_gate) { if (_disposed) return; _disposed = true; _timer.Dispose(); }
    }
}
