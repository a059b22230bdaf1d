/*
 * A low-level keyboard hook (WH_KEYBOARD_LL) for the tab shortcuts Ctrl+Alt+Left/Right/F/W. A
 * terminal or RDP control owns its own native window and eats keys before WPF sees them, so the
 * shortcuts are caught here, ahead of every window. The hook acts only while one of the program's
 * windows (SetWindows) is the foreground window; otherwise every key passes. For each key it reads
 * the held modifier keys and the foreground layout's AltGr facts, lets the core's ShortcutKeyFilter
 * decide, swallows what the filter says to swallow and posts a matched command to the dispatcher,
 * so the hook itself returns at once. The layout facts are worked out once per keyboard layout.
 * Windows runs the hook on the thread that installed it, which is the dispatcher's thread, so the
 * filter and the layout cache are only ever touched there.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;
using DirtyTS.Core.Input;
using DirtyTS.Diagnostics;

namespace DirtyTS.Input;

/// <summary>
/// The global shortcut hook. Acts only while one of the given windows is in front; a key down it
/// swallows is swallowed on key up as well.
/// </summary>
public sealed class GlobalShortcutHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;
    private const int VK_LCONTROL = 0xA2;
    private const int VK_RCONTROL = 0xA3;
    private const int VK_LMENU = 0xA4;
    private const int VK_RMENU = 0xA5;
    private const int VK_F = 0x46;
    private const int VK_W = 0x57;
    private const uint MAPVK_VK_TO_VSC = 0;
    /// <summary>ToUnicodeEx flag: leave the keyboard state (a pending dead key) untouched.</summary>
    private const uint ToUnicodeKeepState = 0x4;

    private delegate nint HookProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint threadId);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern short VkKeyScanEx(char ch, nint hkl);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyEx(uint code, uint mapType, nint hkl);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint vk, uint scanCode, byte[] keyState,
        [Out] char[] buffer, int bufferSize, uint flags, nint hkl);

    private readonly Dispatcher _dispatcher;
    private readonly Action<AppCommand> _run;
    private readonly ShortcutKeyFilter _filter = new();
    /// <summary>Held in a field so the delegate Windows calls is never collected.</summary>
    private readonly HookProc _proc;
    private readonly Dictionary<nint, LayoutAltGr> _layouts = [];
    private volatile IntPtr[] _windows = [];
    private nint _hook;
    private volatile bool _disposed;

    private GlobalShortcutHook(Dispatcher dispatcher, Action<AppCommand> run)
    {
        _dispatcher = dispatcher;
        _run = run;
        _proc = OnKey;
    }

    /// <summary>
    /// Installs the hook on the dispatcher's thread and hands matched commands to
    /// <paramref name="run"/> there. Null when Windows refuses the hook.
    /// </summary>
    public static GlobalShortcutHook? TryInstall(Dispatcher dispatcher, Action<AppCommand> run)
    {
        try
        {
            var hook = new GlobalShortcutHook(dispatcher, run);
            return dispatcher.Invoke(hook.Install) ? hook : null;
        }
        catch (Exception ex)
        {
            AppLog.Write("shortcut hook not installed: " + AppLog.Describe(ex));
            return null;
        }
    }

    /// <summary>The native handles of the windows the shortcuts work in.</summary>
    public void SetWindows(IntPtr[] handles) => _windows = handles.ToArray();

    /// <summary>
    /// Installs the hook again. Windows drops a low-level hook silently when it once answers too
    /// slowly, so this is repeated whenever the program comes to the front; the new hook is in
    /// place before the old one is removed.
    /// </summary>
    public void Reinstall()
    {
        if (_disposed) return;
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(Reinstall);
            return;
        }
        var old = _hook;
        if (Install() && old != 0)
            UnhookWindowsHookEx(old);
    }

    /// <summary>Removes the hook. Safe to call more than once.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.Invoke(Dispose);
            return;
        }
        _disposed = true;
        var hook = _hook;
        _hook = 0;
        if (hook != 0 && !UnhookWindowsHookEx(hook))
            AppLog.Write("shortcut hook removal failed: Win32 error " + Marshal.GetLastPInvokeError());
    }

    private bool Install()
    {
        if (_disposed) return false;
        var hook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, GetModuleHandle(null), 0);
        if (hook == 0)
        {
            AppLog.Write("shortcut hook not installed: Win32 error " + Marshal.GetLastPInvokeError());
            return false;
        }
        _hook = hook;
        return true;
    }

    private nint OnKey(int nCode, nint wParam, nint lParam)
    {
        // A negative code must go straight on, as must everything once disposed.
        if (nCode >= 0 && !_disposed)
        {
            try
            {
                if (Handle((int)wParam, Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam)))
                    return 1;
            }
            catch (Exception ex)
            {
                // Whatever went wrong, the key goes on to Windows.
                AppLog.Write("shortcut hook failed: " + ex.GetType().Name);
            }
        }
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>True when the key is to be swallowed.</summary>
    private bool Handle(int message, KBDLLHOOKSTRUCT key)
    {
        var vk = (int)key.vkCode;
        if (!ShortcutKeyFilter.IsCandidate(vk)) return false;

        if (message is WM_KEYUP or WM_SYSKEYUP)
        {
            // A release whose press was swallowed is swallowed too, even if another window has
            // come to the front since.
            return _filter.KeyUp(vk);
        }
        if (message is not (WM_KEYDOWN or WM_SYSKEYDOWN)) return false;

        var foreground = GetForegroundWindow();
        if (Array.IndexOf(_windows, foreground) < 0)
        {
            _filter.Passed(vk);
            return false;
        }

        var result = _filter.KeyDown(vk, HeldModifiers(), LayoutOf(foreground));
        if (result.Run is { } command)
        {
            // Run later on the dispatcher: the hook has to return quickly.
            _dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (_disposed) return;
                try { _run(command); }
                catch (Exception ex) { AppLog.Write("shortcut " + command + " failed: " + AppLog.Describe(ex)); }
            });
        }
        return result.Swallow;
    }

    /// <summary>
    /// The modifier keys down at this key event. In a low-level hook the async state already holds
    /// every earlier key, which is what a chord needs.
    /// </summary>
    private static ModifierState HeldModifiers()
    {
        static bool Down(int vk) => GetAsyncKeyState(vk) < 0;
        return new ModifierState(
            LCtrl: Down(VK_LCONTROL),
            RCtrl: Down(VK_RCONTROL),
            LAlt: Down(VK_LMENU),
            RAlt: Down(VK_RMENU),
            Shift: Down(VK_SHIFT),
            Win: Down(VK_LWIN) || Down(VK_RWIN));
    }

    /// <summary>The AltGr facts of the keyboard layout the foreground window's thread types with.</summary>
    private LayoutAltGr LayoutOf(nint foreground)
    {
        var hkl = GetKeyboardLayout(GetWindowThreadProcessId(foreground, out _));
        if (_layouts.TryGetValue(hkl, out var known)) return known;
        var found = Probe(hkl);
        _layouts[hkl] = found;
        return found;
    }

    /// <summary>
    /// Works out a layout's AltGr facts: whether any character it types needs Ctrl+Alt (which makes
    /// right Alt an AltGr key), and whether Ctrl+Alt+F or Ctrl+Alt+W types a character.
    /// </summary>
    private static LayoutAltGr Probe(nint hkl)
    {
        var result = LayoutAltGr.None;
        // VkKeyScanEx gives the shift state a character needs in its high byte: Ctrl is 2, Alt 4.
        // The Latin blocks and the euro sign cover the characters AltGr layouts put there.
        foreach (var ch in Enumerable.Range(0x21, 0x250 - 0x21).Select(c => (char)c).Append('\u20AC'))
        {
            var scan = VkKeyScanEx(ch, hkl);
            if (scan != -1 && ((scan >> 8) & 6) == 6)
            {
                result |= LayoutAltGr.HasAltGr;
                break;
            }
        }
        if (TypesWithCtrlAlt(VK_F, hkl)) result |= LayoutAltGr.TypesF;
        if (TypesWithCtrlAlt(VK_W, hkl)) result |= LayoutAltGr.TypesW;
        return result;
    }

    /// <summary>Whether the key with Ctrl+Alt held types a character (a dead key counts) on the layout.</summary>
    private static bool TypesWithCtrlAlt(int vk, nint hkl)
    {
        var state = new byte[256];
        state[VK_CONTROL] = 0x80;
        state[VK_LCONTROL] = 0x80;
        state[VK_MENU] = 0x80;
        state[VK_RMENU] = 0x80;
        var buffer = new char[8];
        var scan = MapVirtualKeyEx((uint)vk, MAPVK_VK_TO_VSC, hkl);
        var count = ToUnicodeEx((uint)vk, scan, state, buffer, buffer.Length, ToUnicodeKeepState, hkl);
        return count < 0 || (count > 0 && !char.IsControl(buffer[0]));
    }
}
