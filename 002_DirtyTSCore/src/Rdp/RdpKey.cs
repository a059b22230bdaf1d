/*
 * Builds keystroke sequences for the remote side. TypeLine asks a layout map for each character's
 * scancode and modifiers, wraps the key in modifier presses and adds Enter at the end. Wake is a
 * bare Ctrl tap.
 */
namespace DirtyTS.Core.Rdp;

/// <summary>A scancode pressed or released on the remote side.</summary>
public readonly record struct RdpKey(int ScanCode, bool Up);

/// <summary>Scancodes sent while driving the remote side.</summary>
public static class RdpKeys
{
    public const int LeftShift = 0x2A, LeftCtrl = 0x1D, LeftAlt = 0x38, Enter = 0x1C;

    /// <summary>A press and release of Ctrl - activity on the remote side without typing anything.</summary>
    public static RdpKey[] Wake => [new(LeftCtrl, false), new(LeftCtrl, true)];

    /// <summary>
    /// The events that type <paramref name="text"/> - which must be a single line - and submit it
    /// with Enter. Null if the text is empty, or holds a control character, a surrogate or a
    /// character the layout map cannot key.
    /// </summary>
    public static IReadOnlyList<RdpKey[]>? TypeLine(string text, Func<char, KeyMapping?> map)
    {
        // An empty or null line yields null rather than a lone Enter.
        if (string.IsNullOrEmpty(text)) return null;
        var keys = new List<RdpKey[]>(text.Length + 1);
        foreach (var ch in text)
        {
            // One rejected character rejects the whole line, so nothing partial is ever typed.
            if (char.IsControl(ch) || char.IsSurrogate(ch)) return null;
            // A missing mapping or a zero scancode counts as unkeyable.
            if (map(ch) is not { ScanCode: > 0 } pair) return null;
            var events = new List<RdpKey>(8);
            // Modifiers go down before the key and come up in reverse order, so a Shift-mapped 'A'
            // gives Shift down, A down, A up, Shift up.
            if (pair.Ctrl) events.Add(new(LeftCtrl, false));
            if (pair.Alt) events.Add(new(LeftAlt, false));
            if (pair.Shift) events.Add(new(LeftShift, false));
            events.Add(new(pair.ScanCode, false));
            events.Add(new(pair.ScanCode, true));
            if (pair.Shift) events.Add(new(LeftShift, true));
            if (pair.Alt) events.Add(new(LeftAlt, true));
            if (pair.Ctrl) events.Add(new(LeftCtrl, true));
            // Each character keeps its own event array, and the final Enter adds one more entry.
            keys.Add(events.ToArray());
        }
        keys.Add([new(Enter, false), new(Enter, true)]);
        return keys;
    }
}

/// <summary>A scancode plus the modifiers that produce a character with it under one layout.</summary>
public readonly record struct KeyMapping(ushort ScanCode, bool Shift, bool Ctrl, bool Alt);
