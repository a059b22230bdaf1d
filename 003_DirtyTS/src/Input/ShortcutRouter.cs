/*
 * Brings the two ways a tab shortcut arrives to one place. The global hook reports commands
 * through FromHook; a window's shell reports the ones a session view raised (a terminal hands
 * Ctrl+Alt+Left/Right back as a focus release) through WindowManager.CommandRequested. Both pass
 * the core's CommandDeduper, so one key press delivered both ways runs once, and then run on the
 * dispatcher through the window's ExecuteShortcut: FocusFilter on the main window (the one with
 * the tree), a tab command on the window that asked, or for the hook the window in front.
 */
using System.Windows.Threading;
using DirtyTS.Core.Input;
using DirtyTS.Diagnostics;
using DirtyTS.Views;
using DirtyTS.Windows;

namespace DirtyTS.Input;

/// <summary>Routes shortcut commands from the hook and from the windows to the window that runs them.</summary>
public sealed class ShortcutRouter
{
    private readonly WindowManager _windows;
    private readonly Dispatcher _dispatcher;
    private readonly CommandDeduper _deduper;

    /// <summary>Joins the windows' command requests; <paramref name="time"/> clocks the deduper.</summary>
    public ShortcutRouter(WindowManager windows, Dispatcher dispatcher, TimeProvider time)
    {
        _windows = windows;
        _dispatcher = dispatcher;
        _deduper = new CommandDeduper(time);
        windows.CommandRequested += Route;
    }

    /// <summary>A command the global hook caught; a tab command runs in the window that is in front.</summary>
    public void FromHook(AppCommand command) => Route(null, command);

    private void Route(MainWindow? from, AppCommand command)
    {
        // The deduper and the windows belong to the dispatcher's thread.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(() => Route(from, command));
            return;
        }
        // A session view hands Ctrl+Alt+Left/Right back as focus running off its edge, which in a
        // window of tabs moves to the neighbouring tab, so both arrivals dedupe as one command.
        command = command switch
        {
            AppCommand.FocusPrevious => AppCommand.PreviousTab,
            AppCommand.FocusNext => AppCommand.NextTab,
            _ => command,
        };
        if (!_deduper.TryAccept(command)) return;

        var target = command == AppCommand.FocusFilter ? _windows.Main
            : from ?? _windows.Windows.FirstOrDefault(w => w.IsActive) ?? _windows.Main;
        // Run after the input that raised it has been handled, so a session view isn't switched
        // away from inside its own key handling.
        _dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // A window that closed in the meantime runs nothing.
            if (!_windows.Windows.Contains(target)) return;
            try { target.ExecuteShortcut(command); }
            catch (Exception ex) { AppLog.Write("shortcut " + command + " failed: " + AppLog.Describe(ex)); }
        });
    }
}
