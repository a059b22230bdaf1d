/*
 * Turns the raw modifier keys of a shortcut key event into generic Ctrl, Alt, Shift and Win flags
 * for the layout at hand, then passes the key and those flags to ShortcutMap. Match first rules
 * out F and W on layouts flagged as typing them, so the matcher only judges chords that no layout
 * uses for typing.
 */
namespace DirtyTS.Core.Input;

/// <summary>Bridges raw held modifier keys to the matcher's generic <see cref="Mods"/>.</summary>
/// <remarks>
/// <para>A Ctrl+Alt accelerator such as Ctrl+Alt+Right would otherwise treat the <c>RAlt</c> of an AltGr layout's literal character as a command modifier. The matcher never sees AltGr; this bridge does.</para>
/// <para>
/// On an AltGr layout a held <c>RAlt</c> is AltGr, not a command modifier:
/// <list type="bullet">
/// <item><c>Alt</c> counts only when <c>RAlt</c> is not held;</item>
/// <item><c>Ctrl</c> counts only when <c>RAlt</c> is not held.</item>
/// </list>
/// </para>
/// <para>On a non AltGr layout the held <c>RAlt</c> is a genuine modifier and counts like <c>LAlt</c>.</para>
/// </remarks>
public static class ShortcutModifiers
{
    private const int VkF = 0x46;
    private const int VkW = 0x57;

    /// <summary>Resolves a raw modifier state to the generic command modifiers on the given layout.</summary>
    public static Mods Resolve(ModifierState s, LayoutAltGr layout)
    {
        // AltGr is in play only when the layout has one and RAlt is down; for example, on a
        // HasAltGr layout, LCtrl+RAlt+Shift resolves to Shift alone, so no Ctrl+Alt command can
        // match.
        bool altgr = (layout & LayoutAltGr.HasAltGr) != 0 && s.RAlt;
        Mods result = Mods.None;

        // Under AltGr both Ctrl keys are dropped, not just the right one.
        if (!altgr)
        {
            if (s.LCtrl || s.RCtrl)
                result |= Mods.Ctrl;
        }

        if (!altgr)
        {
            if (s.LAlt || s.RAlt)
                result |= Mods.Alt;
        }

        if (s.Shift)
            result |= Mods.Shift;
        if (s.Win)
            result |= Mods.Win;

        return result;
    }

    /// <summary>Matches a key down to the command a global shortcut runs, after AltGr adjusting its modifiers.</summary>
    /// <remarks>The pure matching a global shortcut key event runs, testable without Windows. Ctrl+Alt+F / Ctrl+Alt+W on a layout where that chord types a character match no command, so the host forwards the key to Windows instead of swallowing the typing.</remarks>
    public static AppCommand? Match(int virtualKey, ModifierState s, LayoutAltGr layout)
    {
        // These checks run before any modifier is read, so on such a layout F or W never match,
        // whatever keys are held.
        if (virtualKey is VkF && (layout & LayoutAltGr.TypesF) != 0)
            return null;
        if (virtualKey is VkW && (layout & LayoutAltGr.TypesW) != 0)
            return null;

        return ShortcutMap.Match(virtualKey, Resolve(s, layout));
    }
}
