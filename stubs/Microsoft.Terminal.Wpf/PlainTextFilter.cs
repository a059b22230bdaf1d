// STAND-IN part of the Windows Terminal WPF control stand-in: turns terminal output into plain
// text for the control's text box.
/*
 * The stand-in shows output as plain scrolling text, not as a character grid. This filter drops
 * escape sequences (CSI, OSC and the other string sequences, and two-character escapes) and the
 * control characters a text box cannot show, keeps tabs, turns line feeds into CR LF and drops
 * carriage returns. A backspace removes the last character of the current line, so an echoed
 * "\b \b" erases as it does on a terminal. "Erase saved lines" (CSI 3 J) clears the text. State
 * is kept between calls, so a sequence split across two chunks is still recognised.
 */
using System.Text;

namespace Microsoft.Terminal.Wpf;

/// <summary>What one chunk of output does to the shown text: clear it first if <see cref="Clear"/>,
/// then remove <see cref="Erase"/> characters from its end, then append <see cref="Append"/>.</summary>
internal readonly record struct PlainTextEdit(bool Clear, int Erase, string Append);

/// <summary>Turns terminal output into edits of plain text.</summary>
internal sealed class PlainTextFilter
{
    private enum State { Ground, Escape, EscapeIntermediate, Csi, String, StringEscape }

    private const char Esc = '\x1b';

    private State _state = State.Ground;

    /// <summary>Parameter characters of the CSI sequence being read.</summary>
    private readonly StringBuilder _csiParams = new();

    /// <summary>Characters on the current line, so a backspace never joins two lines.</summary>
    private int _lineLength;

    /// <summary>Filters one chunk of output.</summary>
    public PlainTextEdit Apply(string data)
    {
        var append = new StringBuilder(data.Length);
        bool clear = false;
        int erase = 0;

        foreach (char c in data)
        {
            // CAN and SUB abort any sequence in progress.
            if (c is '\x18' or '\x1a') { _state = State.Ground; continue; }

            switch (_state)
            {
                case State.Ground:
                    Ground(c);
                    break;
                case State.Escape:
                    AfterEscape(c);
                    break;
                case State.EscapeIntermediate:
                    // Intermediates (space to '/') continue, anything else ends the sequence.
                    if (c is < ' ' or > '/') _state = State.Ground;
                    break;
                case State.Csi:
                    if (c is >= '@' and <= '~')
                    {
                        // Erase in display, saved lines: the scrollback is cleared.
                        if (c == 'J' && _csiParams.ToString() == "3")
                        {
                            clear = true;
                            erase = 0;
                            append.Clear();
                            _lineLength = 0;
                        }
                        _state = State.Ground;
                    }
                    else if (c is >= '0' and <= '?') _csiParams.Append(c);
                    else if (c == Esc) _state = State.Escape;
                    break;
                case State.String:
                    // BEL ends an OSC string; ESC \ ends any string.
                    if (c == '\a') _state = State.Ground;
                    else if (c == Esc) _state = State.StringEscape;
                    break;
                case State.StringEscape:
                    if (c == '\\') _state = State.Ground;
                    else AfterEscape(c);
                    break;
            }
        }

        return new PlainTextEdit(clear, erase, append.ToString());

        void Ground(char c)
        {
            switch (c)
            {
                case Esc:
                    _state = State.Escape;
                    break;
                case '\n':
                    append.Append("\r\n");
                    _lineLength = 0;
                    break;
                case '\b':
                    if (_lineLength == 0) break;
                    _lineLength--;
                    // Removed from this chunk's text when it has any, else from the shown text.
                    if (append.Length > 0) append.Length--;
                    else erase++;
                    break;
                case '\t':
                    append.Append(c);
                    _lineLength++;
                    break;
                case < ' ' or '\x7f':
                    break;
                default:
                    append.Append(c);
                    _lineLength++;
                    break;
            }
        }
    }

    /// <summary>Reads the character after an ESC.</summary>
    private void AfterEscape(char c)
    {
        switch (c)
        {
            case '[':
                _csiParams.Clear();
                _state = State.Csi;
                break;
            case ']' or 'P' or 'X' or '^' or '_':
                _state = State.String;
                break;
            case >= ' ' and <= '/':
                _state = State.EscapeIntermediate;
                break;
            case Esc:
                _state = State.Escape;
                break;
            default:
                _state = State.Ground;
                break;
        }
    }
}
