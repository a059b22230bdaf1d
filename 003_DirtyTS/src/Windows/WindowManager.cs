/*
 * Tracks every open window and moves tabs between them. Register connects each window's shell
 * callbacks, drag-drop and change events to this manager, so a window can ask whether a node is
 * open in another window, pull a tab out, or report that it has become empty. Restore and PullOut
 * register a new window before showing it, and only then move tabs into it. MoveTab detaches a tab
 * from its source before the target takes its session, and puts the tab back in the source if that
 * fails. Pulled-out windows that end up empty close asynchronously, the main window never does,
 * and WorkspaceSaver writes the layout that Capture returns.
 */
using System.Windows;
using System.Windows.Interop;
using DirtyTS.Core.Model;
using DirtyTS.Core.Workspace;
using DirtyTS.ViewModels;
using DirtyTS.Views;
using WindowState = System.Windows.WindowState;

namespace DirtyTS.Windows;

/// <summary>
/// Every open window, in creation order. The first is the main window; the rest are
/// windows a tab was pulled out into. Wires each window's session area to the shell it
/// represents, and tears a window down when its last tab leaves.
/// </summary>
public sealed class WindowManager
{
    // A pulled-out window opens this far below and to the right of its source window's
    // top-left corner.
    private const double PullOutOffset = 40;

    /// <summary>
    /// Kept in creation order: Capture writes windows in this order, and OwnerOf and
    /// ActivateElsewhere search it front to back. Only the Closed handler set up in Register
    /// removes entries.
    /// </summary>
    private readonly List<MainWindow> _windows = [];

    public WindowManager(MainWindow main)
    {
        // Main has to be set before Register runs, because Register compares each window against
        // Main to decide whether to manage its title.
        Main = main;
        Register(main);
    }

    public IReadOnlyList<MainWindow> Windows => _windows;

    public MainWindow Main { get; }

    public event Action? MainClosing;
    public event Action? LayoutChanged;

    /// <summary>A window asked for an app command; the owner runs it on the main window.</summary>
    public event Action<MainWindow, Core.Input.AppCommand>? CommandRequested;

    public event Action? WindowsChanged;

    /// <summary>
    /// The native window handle of every open window, for raising input roots that cover
    /// all of them. Empty until a window has created its handle.
    /// </summary>
    public IntPtr[] Handles() => _windows
        .Select(w => new WindowInteropHelper(w).Handle)
        .Where(h => h != IntPtr.Zero)
        .ToArray();

    /// <summary>Rebuilds every window from a launch plan, main window first.</summary>
    public void Restore(IReadOnlyList<LaunchStep> steps, Func<Guid, TreeNode?> find)
    {
        // Only the first step marked IsMain applies to the main window, and the loop below skips
        // every IsMain step. With no main step, the main window shows at its current bounds and
        // restores no tabs.
        var main = steps.FirstOrDefault(s => s.IsMain);
        if (main is not null)
            Main.ApplyBounds(main.Bounds, main.Maximized);
        // Bounds are applied before Show so the window first appears at its saved place, and tabs
        // are restored only after it is shown.
        Main.Show();
        if (main is not null)
            Main.Shell.RestoreTabs(Resolve(main, find), main.Active);

        foreach (var step in steps.Where(s => !s.IsMain))
        {
            // Each pulled-out window is rebuilt in its own try block, so a failing step is logged
            // and the remaining windows still open.
            try
            {
                var nodes = Resolve(step, find);
                // A step whose tabs all failed to resolve creates no window at all.
                if (nodes.Count == 0)
                    continue;

                var window = new MainWindow(tree: null, Main.Shell.CreateSibling());
                window.ApplyBounds(step.Bounds, step.Maximized);
                // Registered before Show and RestoreTabs, so the collection and title changes
                // caused by restoring the tabs already reach this manager's handlers.
                Register(window);
                window.Show();
                window.Shell.RestoreTabs(nodes, step.Active);
                // Nodes can resolve and still produce no tab, and an empty restored window is
                // closed rather than left blank.
                if (window.Shell.Tabs.Count == 0)
                    CloseIfEmpty(window);
            }
            catch (Exception ex)
            {
                Diagnostics.AppLog.Write($"restoring a window failed: {Diagnostics.AppLog.Describe(ex)}");
            }
        }

        Main.Activate();
        // The main window may come up focused, in which case its own focus request ran too
        // early to land. Do it once it has really activated.
        Main.FocusRestoredFolderTabWhenActive();
    }

    /// <summary>
    /// find may return null or a node of another kind, and only connections and folders are kept,
    /// in the step's order. For example, tabs [A, unknown id, B] give [A, B] when A and B are
    /// connections or folders.
    /// </summary>
    private static List<TreeNode> Resolve(LaunchStep step, Func<Guid, TreeNode?> find) =>
        step.Tabs.Select(find).Where(n => n is Connection or Folder).Select(n => n!).ToList();

    /// <summary>Moves a tab out into a new window. It keeps running.</summary>
    public MainWindow PullOut(TabItem tab, Point screenPos)
    {
        // Ownership is found by searching each window's tab list, so a tab that belongs to no
        // window throws here.
        var source = OwnerOf(tab) ?? throw new InvalidOperationException("The tab is not in any window.");
        var session = source.SessionArea;

        // A new window is big enough to be usable rather than a sliver, but never bigger than
        // the screen it lands on: something larger than the work area clamps its position to
        // zero and its far edge, buttons and all, runs off screen.
        var width = Math.Max(560, (session.ActualWidth > 0 ? session.ActualWidth : 800) + 16);
        var height = Math.Max(360, source.ActualHeight > 0 ? source.ActualHeight : 640);
        var work = SystemParameters.WorkArea;
        // Worked example: a session area 900 wide, a source 700 tall and a 1280×720 work area give
        // width max(560, 916) = 916, which stays under 1280, and height 700, which stays under
        // 720. Before layout, the fallbacks give 816 × 640. The floors of 560 and 360 still apply
        // on a work area smaller than that.
        width = Math.Min(width, Math.Max(560, work.Width));
        height = Math.Min(height, Math.Max(360, work.Height));

        // The manual startup location puts the window's top-left corner at screenPos.
        var window = new MainWindow(tree: null, Main.Shell.CreateSibling())
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = screenPos.X,
            Top = screenPos.Y,
            Width = width,
            Height = height
        };
        Register(window);
        window.Show();

        // If the move fails, MoveTab returns the tab to its source and schedules this new window
        // to close, so the window is activated only when it really received the tab. The window is
        // returned either way.
        MoveTab(tab, window, 0);
        if (window.Shell.Tabs.Count > 0)
            window.Activate();
        return window;
    }

    /// <summary>
    /// Moves a tab to another window, at a position among that window's tabs. A tab dropped
    /// on its own window is reordered there and activated.
    /// </summary>
    public void MoveTab(TabItem tab, MainWindow target, int index)
    {
        var source = OwnerOf(tab);
        // An unknown source, or a target that has already left the list, is ignored silently.
        if (source is null || !_windows.Contains(target))
            return;

        if (source == target)
        {
            var tabs = target.Shell.Tabs;
            var from = tabs.IndexOf(tab);
            // index counts slots before the tab is removed, so a later slot shifts down by one.
            // For example, with tabs [A,B,C,D], moving A from 0 to index 3 gives to = 2, and the
            // result is [B,C,A,D]. Clamp keeps out-of-range indexes inside the list.
            var to = Math.Clamp(index > from ? index - 1 : index, 0, tabs.Count - 1);
            if (from != to)
                tabs.Move(from, to);
            target.Shell.Activate(tab);
            return;
        }

        var timer = System.Diagnostics.Stopwatch.StartNew();
        // The original slot is recorded before Detach so that a failed move can put the tab back
        // in the same place.
        var at = source.Shell.Tabs.IndexOf(tab);
        source.Shell.Detach(tab);

        // If the target can't take the session, put the tab back where it was rather than
        // have it vanish from both windows.
        try
        {
            target.SessionArea.Adopt(tab);
        }
        catch (Exception ex)
        {
            Diagnostics.AppLog.Write($"tab move failed: {Diagnostics.AppLog.Describe(ex)}");
            try
            {
                // The source takes the session back only if it does not still hold it.
                if (!source.SessionArea.Holds(tab))
                    source.SessionArea.Adopt(tab);
            }
            catch (Exception inner)
            {
                Diagnostics.AppLog.Write($"tab move back failed: {inner.GetType().Name}");
            }
            // The tab is reattached to the source shell even if taking the session back failed, so
            // it stays listed in a window.
            source.Shell.Attach(tab, at);
            source.Shell.ShowError("The session could not be moved to the other window.");
            // The target may be a fresh pulled-out window that now has no tabs. CloseIfEmpty never
            // closes the main window.
            CloseIfEmpty(target);
            return;
        }

        // The target shell lists the tab only after its session area has adopted it.
        target.Shell.Attach(tab, index);

        // How long the session hand-off took, and the session's state after it.
        var moved = tab as TabViewModel;
        var what = moved is null
            ? $"folder tab moved between windows in {timer.Elapsed.TotalMilliseconds:F1} ms"
            : $"tab {moved.Connection.Type} moved between windows in {timer.Elapsed.TotalMilliseconds:F1} ms, state {moved.Controller.State}";
        Diagnostics.AppLog.Write(what);

        // The source is checked last, so a pulled-out window disappears once its final tab has
        // left.
        CloseIfEmpty(source);
    }

    /// <summary>The windows to write, main first, with each one's open tabs.</summary>
    public WorkspaceState Capture() => WorkspaceCapture.Build(_windows.Select(w => w.Snapshot(w == Main)));

    /// <summary>
    /// Returns the first window whose tab list holds the tab, or null if none does.
    /// </summary>
    public MainWindow? OwnerOf(TabItem tab) => _windows.FirstOrDefault(w => w.Shell.Tabs.Contains(tab));

    private void Register(MainWindow w)
    {
        _windows.Add(w);
        // These callbacks capture w, so each shell asks only about the other windows and never
        // finds itself.
        w.Shell.ActivateElsewhere = id => ActivateElsewhere(w, id);
        w.Shell.IsOpenElsewhere = id => _windows.Any(x => x != w && x.Shell.Tabs.Any(t => t.NodeId == id));
        // A pull-out requested from the shell, rather than by a drag, opens at an offset from this
        // window instead of at a drop point.
        w.Shell.PullOutRequested += tab => PullOut(tab, DefaultPullOutPosition(w));
        w.Shell.Emptied += () => CloseIfEmpty(w);
        w.ClosingSessions += OnWindowClosing;
        w.Closed += (_, _) =>
        {
            // Removal waits for Closed, so a window that is still closing stays in the list.
            _windows.Remove(w);
            WindowsChanged?.Invoke();
        };
        w.SourceInitialized += (_, _) => WindowsChanged?.Invoke();
        w.Shell.CommandRequested += cmd => CommandRequested?.Invoke(w, cmd);
        new TabDragDrop(w, this);

        // Layout saves are coalesced by the caller, so raising this often is cheap.
        void Changed() => LayoutChanged?.Invoke();
        w.Shell.Tabs.CollectionChanged += (_, _) => Changed();
        w.LocationChanged += (_, _) => Changed();
        w.SizeChanged += (_, _) => Changed();
        w.StateChanged += (_, _) => Changed();

        // Follow the active tab, so a title change reaches the window frame and a node
        // change reaches the saved workspace.
        TabItem? watched = null;
        // Only one tab's PropertyChanged is subscribed at a time. Unhooking the previous tab stops
        // a formerly active tab from changing this window's title.
        void HookTitle()
        {
            if (watched == w.Shell.Active) return;
            if (watched != null) watched.PropertyChanged -= OnTitleChanged;
            watched = w.Shell.Active;
            if (watched != null) watched.PropertyChanged += OnTitleChanged;
        }

        void OnTitleChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The main window's title is never set here.
            if (e.PropertyName == nameof(TabItem.Title) && w != Main)
                UpdateTitle(w);
            else if (e.PropertyName == nameof(TabItem.NodeId))
                Changed();
        }

        w.Shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ShellViewModel.Active))
                return;
            HookTitle();
            Changed();
            if (w != Main)
                UpdateTitle(w);
        };
        w.Closed += (_, _) =>
        {
            // Unhooked on close, so the last active tab no longer calls into this closed window.
            if (watched != null) watched.PropertyChanged -= OnTitleChanged;
            watched = null;
        };
        // Hooks the tab that is already active when the window is registered.
        HookTitle();

        if (w != Main)
            UpdateTitle(w);
        WindowsChanged?.Invoke();
    }

    /// <summary>
    /// For example, an active tab titled "Server" gives "Server - DirtyTS". With no active tab, the
    /// title is the app name and version.
    /// </summary>
    private static void UpdateTitle(MainWindow w) =>
        w.Title = w.Shell.Active is { } tab ? $"{tab.Title} - DirtyTS" : $"DirtyTS {AppVersion.Current}";

    /// <summary>
    /// Returns true after bringing forward the first other window, in creation order, that has a
    /// tab for the node. Returns false when no such window exists, and the calling window itself
    /// never counts.
    /// </summary>
    private bool ActivateElsewhere(MainWindow from, Guid nodeId)
    {
        foreach (var w in _windows)
        {
            if (w == from) continue;
            var tab = w.Shell.Tabs.FirstOrDefault(t => t.NodeId == nodeId);
            if (tab is null) continue;
            w.BringToFront();
            w.Shell.ActivateByUser(tab);
            return true;
        }
        return false;
    }

    private static Point DefaultPullOutPosition(MainWindow source)
    {
        // RestoreBounds is used only for a normal-state window that has it set, and otherwise the
        // current position and actual size are used. For example, a source at (100, 50) gives a
        // new window at (140, 90).
        var bounds = source.WindowState == WindowState.Normal && !source.RestoreBounds.IsEmpty
            ? source.RestoreBounds
            : new Rect(source.Left, source.Top, source.ActualWidth, source.ActualHeight);
        return new Point(bounds.Left + PullOutOffset, bounds.Top + PullOutOffset);
    }

    /// <summary>
    /// A pulled out window's last tab left: its reason for existing is gone. The main
    /// window always stays.
    /// </summary>
    private void CloseIfEmpty(MainWindow w)
    {
        // Nothing to do for the main window, for a window that still has tabs, or for one already
        // removed.
        if (w == Main || w.Shell.Tabs.Count > 0 || !_windows.Contains(w))
            return;
        // Async, since this can be called from inside the tab's own Emptied handling.
        w.Dispatcher.BeginInvoke(() =>
        {
            // Checked again when the deferred call runs, because a tab may have been attached, or
            // the window closed, in the meantime.
            if (_windows.Contains(w) && w.Shell.Tabs.Count == 0)
                w.Close();
        });
    }

    /// <summary>
    /// Main is closing. Give the app a chance to save once, then close the pulled out
    /// windows.
    /// </summary>
    private void OnWindowClosing(MainWindow w)
    {
        // Raised for every window, but only the main window's closing triggers the save and the
        // closing of the other windows.
        if (w != Main)
            return;
        // The save handler runs before the other windows close, so the captured workspace still
        // includes them. A failure is logged and does not stop shutdown.
        try { MainClosing?.Invoke(); }
        catch (Exception ex) { Diagnostics.AppLog.Write($"main closing handler failed: {ex.GetType().Name}"); }

        // ToList takes a copy first, because each Close raises Closed, which removes that window
        // from _windows during the loop.
        foreach (var other in _windows.Where(x => x != Main).ToList())
        {
            try { other.Close(); }
            catch (Exception ex) { Diagnostics.AppLog.Write($"closing a pulled-out window failed: {ex.GetType().Name}"); }
        }
    }
}

/// <summary>
/// Writes the workspace on every meaningful change, debounced, and once more at exit.
/// It stays off until Enable, so restoring the previous session cannot clobber it first
/// with the blank workspace a brand new install starts out with.
/// </summary>
public sealed class WorkspaceSaver : IDisposable
{
    private readonly WorkspaceAutosave _auto;

    public WorkspaceSaver(
        WindowManager windows,
        WorkspaceStore store,
        System.Windows.Threading.Dispatcher ui,
        bool canSave)
    {
        // The capture runs on the UI thread, which owns the models; the write runs anywhere.
        _auto = new WorkspaceAutosave(
            capture: windows.Capture,
            store: store,
            canSave: canSave,
            time: TimeProvider.System,
            postToUi: a => ui.BeginInvoke(a),
            runBackground: a => System.Threading.Tasks.Task.Run(a),
            log: Diagnostics.AppLog.Write);

        // Layout changes feed the debounced saves, and the main window's closing triggers the
        // final save while the pulled-out windows are still open.
        windows.LayoutChanged += _auto.Changed;
        windows.MainClosing += _auto.SaveFinal;
    }

    /// <summary>
    /// Until this is called, the workspace is not written, so restoring can finish first.
    /// </summary>
    public void Enable() => _auto.Enable();
    public void Dispose() => _auto.Dispose();
}
