/*
 * Maps a virtual key and already resolved modifiers to a tab or filter command, accepting only
 * exactly Ctrl+Alt: Ctrl+Alt+Shift+Right matches nothing, because any extra modifier fails the
 * equality test.
 */
namespace DirtyTS.Core.Input;

/// <summary>Pure mapping of a global shortcut chord to the command it runs, so the rules test without Windows: Ctrl+Alt+Right (next tab), Ctrl+Alt+Left (previous tab), Ctrl+Alt+F (focus filter), Ctrl+Alt+W (close tab).</summary>
public static class ShortcutMap
{
    /// <summary>
    /// Windows virtual key codes, kept equal to the copies in ShortcutKeyFilter and
    /// ShortcutModifiers, which test the same keys.
    /// </summary>
    private const int VkLeft = 0x25;
    private const int VkRight = 0x27;
    private const int VkF = 0x46;
    private const int VkW = 0x57;

    /// <summary>The command a shortcut key down with the given held modifiers runs, or null when the modifiers are not exactly Ctrl+Alt or the key has no command.</summary>
    public static AppCommand? Match(int virtualKey, Mods mods) =>
        mods != (Mods.Ctrl | Mods.Alt)
            ? null
            : virtualKey switch
            {
                VkRight => AppCommand.NextTab,
                VkLeft => AppCommand.PreviousTab,
                VkF => AppCommand.FocusFilter,
                VkW => AppCommand.CloseTab,
                _ => null,
            };
}
