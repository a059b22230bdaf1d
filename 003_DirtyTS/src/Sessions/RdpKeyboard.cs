/*
 * A lookup from a character to the scan code and Shift, Ctrl and Alt flags needed to type it on
 * the current thread's keyboard layout is built with user32. VkKeyScanExW gives the virtual key
 * and shift state, and MapVirtualKeyExW turns that key into a scan code.
 */
using System.Runtime.InteropServices;
using DirtyTS.Core.Rdp;

namespace DirtyTS.Sessions;

/// <summary>
/// Translates a character into the scan code (plus modifier flags) the client has to type it
/// on the client's layout — which is all a FastPath keyboard event gives the server to go on.
/// </summary>
internal static class RdpKeyboard
{
    private const uint MAPVK_VK_TO_VSC = 0;

    /// <summary>
    /// Reads the layout once and returns a lookup over it. A character the layout cannot
    /// type, or one that needs a state beyond Shift, Ctrl and Alt, maps to null.
    /// </summary>
    public static Func<char, KeyMapping?> ForCurrentLayout()
    {
        // Passing 0 asks for the calling thread's layout, which is captured once, so a later
        // layout switch is not seen until this is called again.
        var layout = GetKeyboardLayout(0);
        return ch =>
        {
            var scan = VkKeyScanExW(ch, layout);
            if (scan == -1)
            {
                return null;
            }

            // The low byte is the virtual key and the high byte the shift state, where bit 1 is
            // Shift, 2 Ctrl and 4 Alt; for example, a state byte of 1 maps to Shift only.
            var vk = (uint)(scan & 0xFF);
            var states = (scan >> 8) & 0xFF;
            if ((states & ~0b111) != 0)
            {
                return null; // a state (Hankaku, Kana) beyond Shift, Ctrl and Alt
            }

            var code = MapVirtualKeyExW(vk, MAPVK_VK_TO_VSC, layout);
            if (code == 0 || code > 0xFF)
            {
                return null; // no make code, or an extended one FastPath cannot carry
            }

            return new KeyMapping((ushort)code,
                Shift: (states & 1) != 0,
                Ctrl: (states & 2) != 0,
                Alt: (states & 4) != 0);
        };
    }

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint idThread);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern short VkKeyScanExW(char ch, nint dwhkl);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyExW(uint uCode, uint uMapType, nint dwhkl);
}
