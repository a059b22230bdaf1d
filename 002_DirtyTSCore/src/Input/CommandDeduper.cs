/*
 * Filters repeated commands. TryAccept compares each command with the last accepted one and its
 * timestamp from the injected TimeProvider, and drops an identical command that arrives within 50
 * ms.
 */
namespace DirtyTS.Core.Input;

/// <summary>Collapses the double delivery of one command into a single action.</summary>
public sealed class CommandDeduper
{
    /// <summary>How soon a repeat of the same command counts as the same delivery.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMilliseconds(50);

    readonly TimeProvider _time;
    AppCommand? _last;
    long _lastAt;

    public CommandDeduper(TimeProvider time)
    {
        _time = time;
    }

    /// <summary>False when the same command was accepted less than <see cref="Window"/> ago.</summary>
    public bool TryAccept(AppCommand command)
    {
        var now = _time.GetTimestamp();
        // _last starts null, so the first command always passes. A rejection leaves _lastAt
        // unchanged, so the window runs from the last accepted delivery.
        if (_last == command && _time.GetElapsedTime(_lastAt, now) < Window) return false;
        _last = command;
        _lastAt = now;
        return true;
    }
}
