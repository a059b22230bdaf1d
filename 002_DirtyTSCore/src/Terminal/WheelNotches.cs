namespace DirtyTS.Core.Terminal;

/// <summary>Adds up mouse-wheel deltas into whole notches of 120, so a high-resolution wheel or
/// touchpad that sends small deltas steps as often as a notched wheel.</summary>
public sealed class WheelNotches
{
    private const int Notch = 120;
    private int _remainder;

    /// <summary>Adds a delta; returns the whole notches it completes (negative for down), 0 until a
    /// full notch is reached. Turning the wheel back drops what was gathered the other way.</summary>
    public int Add(int delta)
    {
        if ((delta < 0 && _remainder > 0) || (delta > 0 && _remainder < 0)) _remainder = 0;
        _remainder += delta;
        var steps = _remainder / Notch;
        _remainder -= steps * Notch;
        return steps;
    }
}
