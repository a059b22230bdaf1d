/*
 * Tracks one left-button gesture on a window's tab strip from press to release. Press records the
 * tab and its start point. Moving past the system drag threshold captures the mouse. Inside the
 * strip it then reorders tabs live, and outside it sets a cursor that shows what kind of drop
 * would happen. Releasing outside the strip queues a drop that hands the tab to another window
 * through WindowManager, moves a single-tab secondary window, or pulls the tab out. _dragTab,
 * _dragStart and _dragging hold the gesture state, and EndDrag, Escape or lost capture reset it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DirtyTS.Core.Tabs;
using DirtyTS.ViewModels;
using DirtyTS.Views;
using TabItem = DirtyTS.ViewModels.TabItem;

namespace DirtyTS.Windows;

/// <summary>
/// Owns drag gestures on a shell window's tab strip: reorder, host-to-host
/// drop, and pull-out, including the cross-window variants those drops
/// imply. The strip is an <see cref="ItemsControl"/> rather than a
/// <see cref="System.Windows.Controls.TabControl"/>, so the default tab-drag
/// gesture does not exist. Coordinates go WPF to screen and back to DIP
/// inside this class only.
/// </summary>
public sealed class TabDragDrop
{
    /// <summary>
    /// Tolerance passed to TabDropMath.IsOutside for the strip's own bounds. The target-strip hit
    /// test passes 0 instead.
    /// </summary>
    private const double LeaveMargin = 24;
    // The grab point a dragged window sits under, so it does not snap its
    // top-left corner to the cursor.
    private const double TabGrabX = 80, TabGrabY = 16;

    private readonly MainWindow _window;
    private readonly WindowManager _manager;
    private readonly ItemsControl _strip;
    private TabItem? _dragTab;
    private Point _dragStart;
    /// <summary>
    /// Stays false until the pointer passes the drag threshold, so a plain click never reorders or
    /// drops.
    /// </summary>
    private bool _dragging;

    public TabDragDrop(MainWindow window, WindowManager manager)
    {
        _window = window;
        _manager = manager;
        _strip = window.Strip;
        _strip.PreviewMouseDown += OnPreviewMouseDown;
        _strip.PreviewMouseMove += OnPreviewMouseMove;
        _strip.PreviewMouseUp += OnPreviewMouseUp;
        _strip.LostMouseCapture += OnLostMouseCapture;
        // Hooked on the window rather than the strip, so Escape is seen wherever the keyboard
        // focus is.
        window.PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || _dragTab is null) return;
        EndDrag();
        e.Handled = true;
    }

    private ShellViewModel Shell => _window.Shell;

    #region In-strip reorder + start

    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var origin = e.OriginalSource as DependencyObject;
        var tab = TabFrom(origin);
        if (tab is null) return;

        if (e.ChangedButton == MouseButton.Middle)
        {
            Shell.Close(tab);
            e.Handled = true;
            return;
        }
        if (e.ChangedButton != MouseButton.Left || IsInside<System.Windows.Controls.Primitives.ButtonBase>(origin))
            return; // the close button handles itself

        // Activation happens on press, so a click selects the tab even when no drag follows.
        Shell.ActivateByUser(tab);
        _dragTab = tab;
        _dragStart = e.GetPosition(_strip);
        _dragging = false;
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragTab is null) return;
        // The button was released without a mouse-up reaching the strip, which can happen before
        // capture is taken, so the gesture is abandoned.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndDrag();
            return;
        }

        var p = e.GetPosition(_strip);
        if (!_dragging)
        {
            if (Math.Abs(p.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(p.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            _dragging = true;
            // Capture keeps move and up events arriving after the pointer leaves the strip or the
            // window.
            _strip.CaptureMouse();
        }

        int from = Shell.Tabs.IndexOf(_dragTab);
        if (from < 0) { EndDrag(); return; } // tab left this strip mid-gesture
        if (OutsideOwnStrip(p))
        {
            // Outside the own strip: a hand over another window's strip,
            // a move cursor over empty space (pull-out).
            Mouse.OverrideCursor = StripUnder(ToScreen(p)) is not null ? Cursors.Hand : Cursors.SizeAll;
            return;
        }
        Mouse.OverrideCursor = null;
        // A tab moves one step only once the pointer crosses the midpoint of a neighbour while
        // still over it. For example, with from=0 and tab 1 at x=100 and width 120, the move
        // happens for p.X in (160, 220]. The break limits it to one move per event, and the next
        // event recomputes from.
        for (int i = 0; i < Shell.Tabs.Count; i++)
        {
            if (i == from) continue;
            // Items whose containers are not generated take no part in reordering.
            if (_strip.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement el) continue;
            double x = el.TransformToAncestor(_strip).Transform(new Point(0, 0)).X;
            double mid = x + el.ActualWidth / 2;
            if ((i > from && p.X > mid && p.X <= x + el.ActualWidth) ||
                (i < from && p.X < mid && p.X >= x))
            {
                Shell.Tabs.Move(from, i);
                break;
            }
        }
    }

    private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        var tab = _dragTab;
        // Read before EndDrag clears the state.
        bool wasDragging = _dragging;
        var p = e.GetPosition(_strip);
        EndDrag();
        // A plain click, or a release inside or near the own strip, needs nothing more, because
        // reordering already happened during the moves.
        if (!wasDragging || tab is null || !OutsideOwnStrip(p)) return;

        var screen = ToScreen(p); // screen pixels, used for the drop hit-test
        // The conversion uses the strip's presentation source, so window Left and Top in DIPs land
        // under the cursor on scaled displays.
        var dip = ToDip(screen);  // DIP, used for a moved window's top-left
        // Deferred: a drop changes the visual tree under the pointer, which
        // must not happen while the mouse-up is still being routed.
        _strip.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
            new Action(() => Drop(tab, screen, dip)));
    }

    private void Drop(TabItem tab, Point screen, Point dip)
    {
        // The owner is looked up at drop time because this runs after the mouse-up, and the tab
        // may have changed window by then.
        var source = _manager.OwnerOf(tab);
        if (source is null) return;
        var target = StripUnder(screen);
        if (target is not null)
        {
            // A drop back onto the source strip changes nothing here.
            if (target != source)
                _manager.MoveTab(tab, target, InsertIndex(target, screen));
            return;
        }

        // Dropped on empty space. Pulling the only tab out of a secondary
        // window would leave it empty: move that window under the cursor
        // instead. Dragging a tab out of the primary window always pulls
        // out, even if it is the last one.
        if (source != _manager.Main && source.Shell.Tabs.Count == 1)
        {
            // The window is restored first so the new Left and Top place the visible window, not
            // only its restore bounds.
            if (source.WindowState != WindowState.Normal) source.WindowState = WindowState.Normal;
            // For example, a drop at DIP (500, 300) puts the window at (420, 284), so the cursor
            // sits over the tab area.
            source.Left = dip.X - TabGrabX;
            source.Top = dip.Y - TabGrabY;
            source.Activate();
            return;
        }
        _manager.PullOut(tab, new Point(dip.X - TabGrabX, dip.Y - TabGrabY));
    }

    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        // A cancel path (Escape) releases capture on purpose; treating that
        // as a drop outside the strip would pull the tab out.
        if (!_dragging) return;
        // Capture is already gone, so ReleaseMouseCapture is not called, unlike in EndDrag.
        _dragTab = null;
        _dragging = false;
        Mouse.OverrideCursor = null;
    }

    private void EndDrag()
    {
        bool wasDragging = _dragging;
        _dragTab = null;
        _dragging = false;
        Mouse.OverrideCursor = null;
        // Capture is released only if this gesture took it.
        if (wasDragging && _strip.IsMouseCaptured) _strip.ReleaseMouseCapture();
    }

    private bool OutsideOwnStrip(Point p) =>
        TabDropMath.IsOutside(0, 0, _strip.ActualWidth, _strip.ActualHeight, p.X, p.Y, LeaveMargin);
    #endregion

    #region Drop target resolution

    private struct POINT { public int X; public int Y; }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(POINT point);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    private const uint GA_ROOT = 2;

    private MainWindow? StripUnder(Point screen)
    {
        // WindowFromPoint works in physical pixels, so the screen point is rounded.
        var hwnd = WindowFromPoint(new POINT { X = (int)Math.Round(screen.X), Y = (int)Math.Round(screen.Y) });
        if (hwnd == IntPtr.Zero) return null;
        // A child HWND under the point resolves to its root window, which
        // is matched against the shell windows below.
        var root = GetAncestor(hwnd, GA_ROOT);
        // The first shell window whose handle matches the root decides the result. The pointer
        // must be inside that window's strip with zero margin, so a point over the window's
        // content does not count.
        foreach (var window in _manager.Windows)
        {
            if (new System.Windows.Interop.WindowInteropHelper(window).Handle != root) continue;
            // A hidden strip cannot be a drop target.
            var strip = window.Strip;
            if (!strip.IsVisible) return null;
            var p = strip.PointFromScreen(screen);
            return TabDropMath.IsOutside(0, 0, strip.ActualWidth, strip.ActualHeight, p.X, p.Y, 0) ? null : window;
        }
        return null;
    }

    /// <summary>
    /// Collects each generated tab's left edge and width in the target strip's coordinates.
    /// TabDropMath.InsertIndexAt then maps the pointer's x to an index from those spans.
    /// </summary>
    private static int InsertIndex(MainWindow target, Point screen)
    {
        var strip = target.Strip;
        double x = strip.PointFromScreen(screen).X;
        var spans = new List<(double X, double Width)>();
        for (int i = 0; i < target.Shell.Tabs.Count; i++)
            if (strip.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement el)
                spans.Add((el.TransformToAncestor(strip).Transform(new Point(0, 0)).X, el.ActualWidth));
        return TabDropMath.InsertIndexAt(spans, x);
    }

    private Point ToScreen(Point stripPoint) => _strip.PointToScreen(stripPoint);

    private Point ToDip(Point screen)
    {
        var src = PresentationSource.FromVisual(_strip);
        // With no presentation source the point is returned unchanged, which treats one pixel as
        // one DIP.
        return src?.CompositionTarget?.TransformFromDevice.Transform(screen) ?? screen;
    }
    #endregion

    /// <summary>
    /// Walks up from the hit element to the first FrameworkElement whose DataContext is a TabItem.
    /// </summary>
    private static TabItem? TabFrom(DependencyObject? d)
    {
        while (d is not null)
        {
            if (d is FrameworkElement fe && fe.DataContext is TabItem t) return t;
            d = ParentOf(d);
        }
        return null;
    }

    private static bool IsInside<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null) { if (d is T) return true; d = ParentOf(d); }
        return false;
    }

    /// <summary>
    /// Visual and 3D nodes use the visual parent. Other nodes, such as text elements inside a
    /// TextBlock, have no visual parent, so the logical parent is used.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject d) =>
        d is Visual || d is System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(d)
            : LogicalTreeHelper.GetParent(d);
}
