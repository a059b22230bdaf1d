/*
 * Keeps one instance per user and logon session through a named mutex built from the user's SID.
 * TryAcquire holds that mutex in a static field until Release is called. When TryAcquire returns
 * false, ActivateExisting looks for another process with the same name in the same session and
 * brings its main window forward.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DirtyTS.Windows;

/// <summary>
/// One running shell per user session. A named mutex
/// serialises startup; a second launch activates the first instead of
/// opening another window.
/// </summary>
internal static class SingleInstance
{
    /// <summary>
    /// Holds the owned mutex for the life of the process. It is null before acquisition and after
    /// Release.
    /// </summary>
    private static Mutex? _mutex;

    public static bool TryAcquire()
    {
        string sid;
        // The SID is preferred because it is stable. The user name is the fallback when no
        // identity or SID is available.
        try { sid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName; }
        catch (Exception) { sid = Environment.UserName; }

        // The Local\ namespace scopes the mutex to the current logon session, so the same user in
        // another session gets a separate instance.
        var name = $@"Local\DirtyTS-{sid}";
        var mutex = new Mutex(initiallyOwned: true, name, out var created);
        if (!created)
        {
            // The mutex already exists. Either another instance genuinely
            // holds it (WaitOne fails, return false) or it is abandoned —
            // its previous owner was force-killed, which is exactly the
            // post-test-crash case we need to recover from.
            bool acquired;
            // A zero timeout polls without blocking. For an abandoned mutex, the exception comes
            // with ownership granted to this thread.
            try { acquired = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired)
            {
                mutex.Dispose();
                return false;
            }
        }
        _mutex = mutex;
        return true;
    }

    /// <summary>
    /// The field is cleared first, so a second call does nothing. A ReleaseMutex failure, for
    /// example on a thread that does not own it, is swallowed so that Dispose still runs.
    /// </summary>
    public static void Release()
    {
        var m = _mutex;
        _mutex = null;
        if (m is null) return;
        try { m.ReleaseMutex(); } catch (Exception) { }
        m.Dispose();
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    private const int SW_RESTORE = 9;

    /// <summary>
    /// Brings the already-running shell to the front: a minimised window
    /// is restored, otherwise just raised and focused.
    /// </summary>
    public static bool ActivateExisting()
    {
        try
        {
            using var me = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(me.ProcessName))
            {
                using (p)
                {
                    // The first other process in this session that has a main window is activated.
                    // Processes without a main window are skipped.
                    if (p.Id == me.Id || p.SessionId != me.SessionId) continue;
                    var h = p.MainWindowHandle;
                    if (h == IntPtr.Zero) continue;
                    if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
                    return SetForegroundWindow(h);
                }
            }
        }
        catch (Exception) { }
        return false;
    }
}
