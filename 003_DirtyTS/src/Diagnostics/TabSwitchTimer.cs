/*
 * Times tab switches when the program was started with --perf. Start takes a timestamp when a
 * switch begins; Begin, called once the new tab is active, waits on the dispatcher until layout and
 * rendering have run (ContextIdle comes after Render and Loaded) and then appends one
 * PerfStats.FormatLine line with the elapsed milliseconds to the perf log. Off, Start returns 0 and
 * Begin does nothing.
 */
using System.Diagnostics;
using System.Windows.Threading;
using DirtyTS.Core.Model;
using DirtyTS.Core.Util;

namespace DirtyTS.Diagnostics;

/// <summary>Tab switch timing for the --perf switch, written to a perf log.</summary>
public static class TabSwitchTimer
{
    private static readonly object Gate = new();
    private static volatile string? _path;
    private static bool _failureLogged;

    /// <summary>Turns timing on for this run, writing lines to <paramref name="perfLogPath"/>.</summary>
    public static void Enable(string perfLogPath)
    {
        _path = perfLogPath;
        AppLog.Write("tab switch timing on");
    }

    /// <summary>The moment a switch starts, or 0 while timing is off.</summary>
    public static long Start() => _path is null ? 0 : Stopwatch.GetTimestamp();

    /// <summary>
    /// The switch that started at <paramref name="t0"/> has made its tab active; the line is written
    /// once the dispatcher has rendered it.
    /// </summary>
    public static void Begin(long t0, ConnectionType type, SwitchKind kind)
    {
        if (_path is null || t0 == 0) return;
        try
        {
            // Only a thread with a running dispatcher can tell when the frame is done; anywhere
            // else the time so far is written at once.
            var dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
            if (dispatcher is null)
            {
                Append(type, t0, kind);
                return;
            }
            dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => Append(type, t0, kind));
        }
        catch (Exception ex)
        {
            AppLog.Write("tab switch timing failed: " + ex.GetType().Name);
        }
    }

    private static void Append(ConnectionType type, long t0, SwitchKind kind)
    {
        var path = _path;
        if (path is null) return;
        var line = PerfStats.FormatLine(type, Stopwatch.GetElapsedTime(t0).TotalMilliseconds, kind);
        try
        {
            lock (Gate)
            {
                if (Path.GetDirectoryName(path) is { Length: > 0 } folder)
                    Directory.CreateDirectory(folder);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            // One log line for a perf log that can't be written, not one per switch.
            if (_failureLogged) return;
            _failureLogged = true;
            AppLog.Write("perf log not written: " + ex.GetType().Name);
        }
    }
}
