/*
 * Decides for each key event whether the host swallows it and which command it runs, keeping one
 * swallow flag per virtual key between calls. KeyDown sets the flag to whether a command matched,
 * KeyUp swallows a flagged release and clears it, and Passed clears it when the host forwards a
 * key down after all.
 */
namespace DirtyTS.Core.Input;

/// <summary>What the host does for one key event a global shortcut sees.</summary>
/// <param name="Swallow">True when the host consumes the key.</param>
/// <param name="Run">The command to dispatch on a consumed key down, when any.</param>
public readonly record struct ShortcutKeyDown(bool Swallow, AppCommand? Run);

/// <summary>The key filter a global shortcut runs at the hook. A key down that matches a command is consumed and never passed to Windows; a key down that matches no command passes through.</summary>
/// <remarks>Pure and testable without Windows. A key swallowed on key down is swallowed on key up too, so the focused application never sees a stray release.</remarks>
public sealed class ShortcutKeyFilter
{
    private const int VkLeft = 0x25;
    private const int VkRight = 0x27;
    private const int VkF = 0x46;
    private const int VkW = 0x57;

    /// <summary>
    /// Indexed by virtual key 0 to 255; other codes are never recorded, so they never count as held
    /// and their releases always pass.
    /// </summary>
    private readonly bool[] _swallowUp = new bool[256];

    /// <summary>True for the keys a global shortcut can use.</summary>
    public static bool IsCandidate(int virtualKey) => virtualKey is VkLeft or VkRight or VkF or VkW;

    /// <summary>The action a key down owes the host, and records whether its release is to be swallowed.</summary>
    public ShortcutKeyDown KeyDown(int virtualKey, ModifierState s, LayoutAltGr layout)
    {
        AppCommand? run = ShortcutModifiers.Match(virtualKey, s, layout);
        // The uint cast turns negative keys into large values, so one comparison rejects both
        // ends.
        bool known = (uint)virtualKey < (uint)_swallowUp.Length;
        // Read before the overwrite below, so it tells whether this key's previous key down was a
        // swallowed match, which marks an auto-repeat.
        bool held = known && _swallowUp[virtualKey];

        // For example, holding Ctrl+Alt+Right runs NextTab once and swallows each repeat.
        if (known)
            _swallowUp[virtualKey] = run is not null;

        // A repeat of a held swallowed shortcut is swallowed but runs nothing.
        return run switch
        {
            // No command for this chord: the key passes through.
            null => default,
            _ when held => new(Swallow: true, Run: null),
            _ => new(Swallow: true, Run: run),
        };
    }

    /// <summary>Clears the swallow-up record for a key whose key down was passed on to Windows.</summary>
    public void Passed(int virtualKey)
    {
        if ((uint)virtualKey < (uint)_swallowUp.Length)
            _swallowUp[virtualKey] = false;
    }

    /// <summary>True when the key down was swallowed, so the key up is swallowed too; clears the record.</summary>
    public bool KeyUp(int virtualKey)
    {
        // Returns true at most once per swallowed key down, since the flag is cleared here.
        if ((uint)virtualKey >= (uint)_swallowUp.Length || !_swallowUp[virtualKey])
            return false;

        _swallowUp[virtualKey] = false;
        return true;
    }
}
