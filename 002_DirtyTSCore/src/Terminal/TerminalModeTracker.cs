/*
 * Follows the private modes a remote program sets with DECSET and DECRST (ESC [ ? n h and
 * ESC [ ? n l) in the raw output, for the two things the terminal view must know: whether the
 * program reports the mouse, and whether it wants pastes bracketed. The parser keeps its state
 * between calls, so a sequence split across two reads is still seen. ESC c (a full reset) clears
 * every mode, as the terminal does.
 */
namespace DirtyTS.Core.Terminal;

/// <summary>Tracks mouse reporting (?1000, ?1002, ?1003, with the ?1006 encoding) and bracketed
/// paste (?2004) from terminal output.</summary>
public sealed class TerminalModeTracker
{
    private const byte Esc = 0x1b;
    /// <summary>Parameters past this are out of any mode's range and are not tracked.</summary>
    private const int MaxParameter = 99_999;
    /// <summary>Parameters kept per sequence; a longer list only repeats what it set.</summary>
    private const int MaxParameters = 32;

    private enum Phase { Ground, Escape, Csi, Ignore }

    private Phase _phase;
    private bool _private;
    private int _current = -1;
    private readonly List<int> _parameters = new();
    private readonly HashSet<int> _modes = new();

    /// <summary>The remote program asked for mouse events (button, drag or any motion).</summary>
    public bool MouseReporting => _modes.Contains(1000) || _modes.Contains(1002) || _modes.Contains(1003);

    /// <summary>The remote program asked for pastes wrapped in ESC [200~ … ESC [201~.</summary>
    public bool BracketedPaste => _modes.Contains(2004);

    /// <summary>Reads one chunk of output; an unfinished sequence at its end carries over.</summary>
    public void Feed(ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
        {
            // ESC starts a new sequence wherever it appears; CAN and SUB abort one.
            if (b == Esc) { _phase = Phase.Escape; continue; }
            if (b is 0x18 or 0x1a) { _phase = Phase.Ground; continue; }
            switch (_phase)
            {
                case Phase.Escape:
                    if (b == (byte)'[') StartCsi();
                    else
                    {
                        if (b == (byte)'c') _modes.Clear();
                        _phase = Phase.Ground;
                    }
                    break;
                case Phase.Csi:
                    Csi(b);
                    break;
                case Phase.Ignore:
                    // A sequence not worth reading runs to its final byte.
                    if (b is >= 0x40 and <= 0x7e) _phase = Phase.Ground;
                    break;
            }
        }
    }

    /// <summary>Forgets every mode and any sequence in progress (a new remote shell).</summary>
    public void Reset()
    {
        _modes.Clear();
        _phase = Phase.Ground;
    }

    private void StartCsi()
    {
        _phase = Phase.Csi;
        _private = false;
        _current = -1;
        _parameters.Clear();
    }

    private void Csi(byte b)
    {
        if (b == (byte)'?' && _current < 0 && _parameters.Count == 0 && !_private) { _private = true; return; }
        if (b is >= (byte)'0' and <= (byte)'9')
        {
            _current = Math.Min(MaxParameter, (_current < 0 ? 0 : _current * 10) + (b - '0'));
            return;
        }
        if (b == (byte)';')
        {
            if (_parameters.Count < MaxParameters) _parameters.Add(_current);
            _current = -1;
            return;
        }
        if (b is (byte)'h' or (byte)'l')
        {
            _parameters.Add(_current);
            if (_private)
                foreach (var mode in _parameters)
                    if (b == (byte)'h') _modes.Add(mode); else _modes.Remove(mode);
            _phase = Phase.Ground;
            return;
        }
        // Any other final byte ends a sequence that sets no mode; anything else (an intermediate
        // such as '!' or '$') makes it one this tracker does not read.
        _phase = b is >= 0x40 and <= 0x7e ? Phase.Ground : Phase.Ignore;
    }
}
