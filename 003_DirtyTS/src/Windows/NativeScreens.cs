/*
 * Lists monitors as pixel rectangles with a primary flag, reads a window's restored rectangle in
 * absolute screen pixels, and writes a rectangle back either directly or through window placement
 * together with a maximized flag. Capture and restore share WorkspaceOffset, so the
 * workspace-relative coordinates used by window placement convert the same way in both directions.
 * GetNormalRect adds the offset and SetPlacement subtracts it. A zero handle is ignored, and a
 * failed Win32 read gives null or an empty list.
 */
using System.Runtime.InteropServices;
using DirtyTS.Core.Workspace;

namespace DirtyTS.Windows;

/// <summary>
/// Win32 monitor enumeration + placement, restricted to what
/// saving and restoring the workspace needs.
/// </summary>
internal static class NativeScreens
{
    public static IReadOnlyList<MonitorPx> GetMonitors()
    {
        // EnumDisplayMonitors runs the callback synchronously, so the list is complete once the
        // call returns.
        var list = new List<MonitorPx>();
        try
        {
            // A null hdc and a null clip rectangle enumerate every monitor on the virtual desktop.
            // Returning true keeps the enumeration going to the last monitor.
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr h, IntPtr _, ref RECT _, IntPtr _) =>
            {
                // cbSize must hold the extended struct size before GetMonitorInfo is called. A
                // monitor whose info cannot be read is skipped, and enumeration does not stop.
                var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                if (GetMonitorInfo(h, ref info)) list.Add(ToMonitor(h, info));
                return true;
            }, IntPtr.Zero);
        }
        // A malformed OS state can yield no monitors or throw; WorkspaceRestorer then
        // falls back to a default screen.
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or
                                    MarshalDirectiveException)
        {
        }
        // After a caught interop failure the list can be empty or hold only the monitors read
        // before the failure.
        return list;
    }

    /// <summary>
    /// Converts edge coordinates to origin plus size. For example, rcMonitor (1920, 0, 3840, 1080)
    /// becomes PixelRect(1920, 0, 1920, 1080). Bit 1 of dwFlags is the Win32 primary-monitor flag
    /// and becomes the second MonitorPx argument. The full monitor rectangle is used, not the work
    /// area.
    /// </summary>
    private static MonitorPx ToMonitor(IntPtr h, MONITORINFOEX info)
    {
        var r = info.rcMonitor;
        return new MonitorPx(
            new PixelRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top),
            (info.dwFlags & 1) != 0);
    }

    /// <summary>Monitor origin → workspace origin delta.
    /// SetWindowPlacement interprets normal-position coordinates in
    /// workspace-relative space, so remembered absolute coordinates get
    /// this offset removed at restore and added back at capture.</summary>
    private static (int dx, int dy) WorkspaceOffset(RECT rect)
    {
        // Nearest-monitor lookup means a rectangle that is partly or fully off-screen still maps
        // to a monitor. For example, a monitor at 0,0 with a 48-pixel taskbar on its left has
        // rcWork.Left of 48, which gives an offset of (48, 0).
        const uint MONITOR_DEFAULTTONEAREST = 2;
        var h = MonitorFromRect(ref rect, MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
        if (h == IntPtr.Zero || !GetMonitorInfo(h, ref info)) return (0, 0);
        return (info.rcWork.Left - info.rcMonitor.Left, info.rcWork.Top - info.rcMonitor.Top);
    }

    /// <summary>
    /// GetWindowPlacement semantics: <c>rcNormalPosition</c> is
    /// coordinates of the normal (restored) state in workspace-relative
    /// space, even while the window is minimized or maximized. Converted to
    /// absolute screen coordinates for the core's monitor matching. Returns
    /// null when the request fails — the caller keeps its last valid
    /// geometry.
    /// </summary>
    public static PixelRect? GetNormalRect(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        var p = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        if (!GetWindowPlacement(hwnd, ref p)) return null;

        const int SW_SHOWNORMAL = 1;
        // A restored window's current rect already is its normal rect, in
        // absolute screen coordinates.
        if (p.showCmd == SW_SHOWNORMAL)
        {
            if (!GetWindowRect(hwnd, out var rect)) return null;
            return new PixelRect(rect.Left, rect.Top,
                rect.Right - rect.Left, rect.Bottom - rect.Top);
        }

        // A minimized/maximized window only has its workspace-relative
        // rcNormalPosition; add the workspace offset of its monitor.
        var rcp = p.rcNormalPosition;
        // For example, a rcNormalPosition.Left of 100 on a monitor whose offset is 48 gives an
        // absolute Left of 148.
        var (dx, dy) = WorkspaceOffset(rcp);
        return new PixelRect(rcp.Left + dx, rcp.Top + dy,
            rcp.Right - rcp.Left, rcp.Bottom - rcp.Top);
    }

    /// <summary>
    /// Moves and sizes the window in screen pixels as given, with no workspace conversion and no
    /// change to its maximized state. It keeps the z-order, does not activate the window, and
    /// ignores the result.
    /// </summary>
    public static void SetRect(IntPtr hwnd, PixelRect r)
    {
        if (hwnd == IntPtr.Zero) return;
        const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
        SetWindowPos(hwnd, IntPtr.Zero, r.Left, r.Top, r.Width, r.Height,
            SWP_NOZORDER | SWP_NOACTIVATE);
    }

    public static void SetPlacement(IntPtr hwnd, PixelRect screenRect, bool maximized)
    {
        if (hwnd == IntPtr.Zero) return;
        const int SW_SHOWNORMAL = 1, SW_SHOWMAXIMIZED = 3; // restores maximized state
        // SetWindowPlacement interprets rcNormalPosition in workspace-
        // relative space: convert from stored absolute
        // coordinates.
        var absolute = new RECT
        {
            Left = screenRect.Left, Top = screenRect.Top,
            Right = screenRect.Right, Bottom = screenRect.Bottom
        };
        // The offset comes from the monitor under the absolute rectangle, the same offset
        // GetNormalRect adds. A capture then restore therefore round-trips: an absolute Left of
        // 148 with offset 48 is written as 100.
        var (dx, dy) = WorkspaceOffset(absolute);
        var p = new WINDOWPLACEMENT
        {
            length = Marshal.SizeOf<WINDOWPLACEMENT>(),
            showCmd = maximized ? SW_SHOWMAXIMIZED : SW_SHOWNORMAL,
            ptMinPosition = new POINT { X = -1, Y = -1 },
            ptMaxPosition = new POINT { X = -1, Y = -1 },
            rcNormalPosition = new RECT
            {
                Left = absolute.Left - dx, Top = absolute.Top - dy,
                Right = absolute.Right - dx, Bottom = absolute.Bottom - dy
            }
        };
        // The result is not checked; if the call fails, the window stays where it was.
        SetWindowPlacement(hwnd, ref p);
    }

    #region P/Invoke

    /// <summary>
    /// The rect is passed by reference to match the native callback signature.
    /// </summary>
    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, ref RECT rect, IntPtr data);

    [DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);

    /// <summary>
    /// The Unicode charset makes szDevice marshal as 32 UTF-16 characters, so Marshal.SizeOf
    /// matches the wide struct that the Unicode GetMonitorInfo expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFOEX info);

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

    [DllImport("user32.dll", EntryPoint = "GetWindowPlacement")]
    private static extern bool GetWindowPlacement(IntPtr hwnd, ref WINDOWPLACEMENT p);

    [DllImport("user32.dll", EntryPoint = "SetWindowPlacement")]
    private static extern bool SetWindowPlacement(IntPtr hwnd, ref WINDOWPLACEMENT p);

    [DllImport("user32.dll", EntryPoint = "MonitorFromRect")]
    private static extern IntPtr MonitorFromRect(ref RECT rect, uint flags);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    private struct POINT { public int X; public int Y; }
    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }
    /// <summary>
    /// The field order mirrors the Win32 WINDOWPLACEMENT struct. length must be set before the Get
    /// and Set calls, and flags is left at 0.
    /// </summary>
    private struct WINDOWPLACEMENT
    {
        public int length; public int flags; public int showCmd;
        public POINT ptMinPosition; public POINT ptMaxPosition;
        public RECT rcNormalPosition;
    }

    #endregion
}
