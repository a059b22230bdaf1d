/*
 * Turns pointer, keyboard and context-menu input on the sidebar tree into calls on the tree view
 * model and a shared ConnectionActions helper, and keeps the tree's selection, scroll offset and
 * focus in step when the view model rebuilds its nodes. A rebuild arrives as two events:
 * Rebuilding takes a snapshot, and Rebuilt queues one deferred restore that creates the selected
 * node's container even when the tree is virtualized. The menu's target node is captured on
 * right-click or when the menu opens, and each action reads it and clears it before acting.
 * Dragging is handled by hand, with a drop-line adorner and auto-scroll near the edges. Imports
 * run one at a time: an encrypted .dtsx is decrypted and built on pool threads, and an .rtsz is
 * converted by a PowerShell script in its own work folder before it goes through the same path as
 * a .json the user picked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DirtyTS.Core.Backup;
using DirtyTS.Core.Import;
using DirtyTS.Core.Model;
using DirtyTS.Core.Storage;
using DirtyTS.Core.Util;
using DirtyTS.Diagnostics;
using DirtyTS.ViewModels;

namespace DirtyTS.Views;

public partial class ConnectionTreeView : UserControl
{
    /// <summary>
    /// Data format name under which a drag carries the dragged node's id as text; Resolve accepts
    /// only data present in this format.
    /// </summary>
    private const string DragFormat = "DirtyTS.TreeNodeId";
    /// <summary>
    /// The node a context-menu action applies to, or null for empty tree space. It is set by a
    /// right-click or by Menu_Opened, and each action reads it and clears it, so a stale value
    /// cannot steer a later shortcut.
    /// </summary>
    private TreeNodeViewModel? _contextTarget;
    /// <summary>
    /// The node under a single left press. It stays set until the pointer moves past the system
    /// drag distance, which starts a drag, or until the button is released.
    /// </summary>
    private TreeNodeViewModel? _dragCandidate;
    /// <summary>
    /// Press position in tree coordinates, the origin of the drag-distance test in
    /// Tree_PreviewMouseMove.
    /// </summary>
    private Point _dragOrigin;
    /// <summary>
    /// The drop-line adorner currently in the tree's adorner layer, or null when no line is shown.
    /// </summary>
    private DropAdorner? _adorner;
    /// <summary>
    /// True from a right-button press until the next Menu_Opened, telling it that _contextTarget
    /// came from the mouse and not from a keyboard-opened menu.
    /// </summary>
    private bool _menuFromMouse;

    // Rebuild restore. Saved on the Rebuilding edge, spent by the queued
    // restore the Rebuilt edge scheduled. The counter makes the deferral
    // single-shot, so it never chains.
    private double? _savedOffset;
    /// <summary>
    /// Whether keyboard focus was inside the tree when the snapshot was taken; the deferred restore
    /// moves focus back only in that case.
    /// </summary>
    private bool _hadFocus;
    /// <summary>
    /// Example: two Rebuilt events before the dispatcher runs queue callbacks that captured
    /// versions 1 and 2; the first finds the counter at 2 and returns, and only the second restores
    /// and spends the saved offset.
    /// </summary>
    private int _rebuildVersion;
    /// <summary>
    /// Cache for the tree's own ScrollViewer, filled and checked by TreeScroller.
    /// </summary>
    private ScrollViewer? _treeScroller;

    // The actions that can touch the tree: context menu, F2, Delete key and
    // double-click. Asked for once, cached per tree.
    private ConnectionActions? _actions;

    // The window that owns the dialogs of an import started from elsewhere.
    // Without one, or once it is gone, the tree's own window is used.
    private Func<Window?>? _importOwner;

    // Re-entrancy guard for the async import.
    private bool _importing;

    /// <summary>
    /// Upper bound on the PowerShell export; the token built from it ends the wait in
    /// WaitForExportAsync, which then kills the process tree.
    /// </summary>
    private static readonly TimeSpan ExportTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Caption shared by every message box and prompt in the import flows.
    /// </summary>
    private const string ImportTitle = "Import Saved Connections";

    // Auto-scrolls the tree while a drag hovers a scroll zone.
    private static readonly TimeSpan ScrollTick = TimeSpan.FromMilliseconds(50);

    // Reading `_lastDragPos` is only meaningful if the last drag step was recent;
    // otherwise fall back to the cursor.
    private static readonly TimeSpan DragPosFresh = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Position and counters for the drag in progress. It is reset at each drag start and logged
    /// when the drag ends, and its int fields are passed by ref so each caller of AutoScrollTick
    /// counts itself.
    /// </summary>
    private DragScroll _scroll;

    /// <summary>
    /// Reads the screen position of the cursor; AutoScrollTick falls back to it when no recent
    /// drag-over position exists.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out CursorPoint point);

    /// <summary>
    /// Two ints in the order the Win32 POINT structure uses, filled by GetCursorPos.
    /// </summary>
    private struct CursorPoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// LastStep and PosAt hold Stopwatch timestamps, X and Y hold the last drag position in tree
    /// coordinates, and the remaining int fields are counters that are only written to the log.
    /// </summary>
    private struct DragScroll
    {
        /// <summary>
        /// Time of the last scroll step, used for the one-step-per-tick limit.
        /// </summary>
        public long LastStep;
        /// <summary>
        /// Time the last drag-over position was recorded; zero means none yet in this drag.
        /// </summary>
        public long PosAt;
        public double X;
        public double Y;
        /// <summary>
        /// Counts the calls made by the timer; Over counts drag-over calls and Query counts
        /// query-continue calls.
        /// </summary>
        public int Timer;
        public int Over;
        public int Query;
        /// <summary>
        /// Counts the steps taken in a scroll zone; Lines counts the lines actually scrolled.
        /// </summary>
        public int InZone;
        public int Lines;
        /// <summary>
        /// Counts which source supplied the position, a recent drag-over event or the cursor.
        /// </summary>
        public int FromDragOver;
        public int FromCursor;
    }

    public ConnectionTreeView()
    {
        InitializeComponent();
        // The rebuild subscriptions follow whichever view model is the current DataContext.
        DataContextChanged += OnDataContextChanged;
        // AllowDrop is inherited, so drag events also arise over the filter box, where
        // OnSidebarPreviewDragOver can turn them down.
        AllowDrop = true;

        // The toolbar sits above the tree in this same control, so a drag that
        // crosses into it must stop being a tree drop here.
        PreviewDragOver += OnSidebarPreviewDragOver;
    }

    /// <summary>
    /// Unhooks the old view model before hooking the new one, so a replaced view model can no
    /// longer queue restores against this view.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ConnectionTreeViewModel old)
        {
            old.Rebuilding -= OnRebuilding;
            old.Rebuilt -= OnRebuilt;
        }

        if (e.NewValue is ConnectionTreeViewModel vm)
        {
            vm.Rebuilding += OnRebuilding;
            vm.Rebuilt += OnRebuilt;
        }
    }

    /// <summary>
    /// Returns the cached ScrollViewer only while its templated parent is still this tree. Once the
    /// template has been reapplied the cache is dropped and the visual tree is searched again.
    /// </summary>
    private ScrollViewer? TreeScroller
    {
        get
        {
            if (_treeScroller is { TemplatedParent: var host } && host == Tree) return _treeScroller;
            _treeScroller = null;

            // BFS for the ScrollViewer that is the tree's style template, never
            // an item's own ScrollViewer, so every item host sharing the style
            // cannot alias it.
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(Tree);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                if (node is ScrollViewer sv && sv.TemplatedParent == Tree) return _treeScroller = sv;
                // Item containers are not entered, which keeps the breadth-first walk short
                // however many rows are realized.
                if (node is TreeViewItem) continue;
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                    queue.Enqueue(VisualTreeHelper.GetChild(node, i));
            }
            // Null before the tree's template exists; callers then skip scrolling.
            return null;
        }
    }

    // First edge only: a second Rebuilding before the queued restore runs must
    // not overwrite the offset still waiting to be restored.
    private void OnRebuilding()
    {
        if (_savedOffset is not null) return;
        // Zero when no scroller exists yet, so the restore still has an offset to return to.
        _savedOffset = TreeScroller?.VerticalOffset ?? 0;
        _hadFocus = Tree.IsKeyboardFocusWithin;
    }

    /// <summary>
    /// select is the node to reselect after the rebuild; isNew marks a node that was just created,
    /// which is scrolled into view instead of restoring the old offset.
    /// </summary>
    private void OnRebuilt(TreeNodeViewModel? select, bool isNew)
    {
        var version = ++_rebuildVersion;

        // A Rebuilt with no Rebuilding before it took no snapshot, so focus is sampled here.
        if (_savedOffset is null) _hadFocus = Tree.IsKeyboardFocusWithin;

        // Loaded priority runs below render, so the rebuilt items have been laid out and can give
        // containers by the time the restore runs.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (version != _rebuildVersion) return;
            var offset = _savedOffset;
            // Cleared before the restore, so the next Rebuilding takes a fresh snapshot.
            _savedOffset = null;
            RestoreAfterRebuild(select, isNew, offset, _hadFocus);
        });
    }

    private void RestoreAfterRebuild(TreeNodeViewModel? select, bool isNew, double? offset, bool focus)
    {
        // Read before anything is selected or scrolled, so the restore uses the same scroller
        // throughout.
        var scroller = TreeScroller;

        TreeViewItem? realized = null;
        try
        {
            if (select is not null && Vm is { } vm)
            {
                // Realize never expands anything, so a node inside a collapsed folder or hidden by
                // the filter comes back null.
                realized = Realize(vm, select);
                if (realized is not null)
                {
                    // Selecting the container raises SelectedItemChanged, which writes the node
                    // back to vm.Selected.
                    realized.IsSelected = true;

                    // Keyboard focus only, and only if the window is still active:
                    // a deferred restore must not steal focus from a dialog that
                    // opened in the meantime.
                    if (focus && (Owner?.IsActive ?? false)) realized.Focus();
                }
                else
                {
                    // The tree cannot show the node, so the view model's selection is cleared to
                    // match.
                    vm.Selected = null;
                }
            }

            // When nothing could be selected, a container left selected from before the rebuild is
            // unselected as well.
            if (realized is null) ClearContainerSelection();

            if (isNew && realized is not null) realized.BringIntoView();
            else if (scroller is not null && offset is { } recorded)
            {
                // Settle the layout once before reading its extent.
                Tree.UpdateLayout();
                // ScrollViewer limits the offset to the new scrollable range, so an offset from a
                // taller tree lands at the bottom.
                scroller.ScrollToVerticalOffset(recorded);
            }
        }
        catch (InvalidOperationException ex)
        {
            // Only the exception's type is logged.
            AppLog.Write($"restoring the tree selection failed: {ex.GetType().Name}");
        }
    }

    private void ClearContainerSelection()
    {
        // A stale container keeps its IsSelected across the Selected=null
        // rebuild, so this walk is the only way out for it.
        if (Tree.SelectedItem is null) return;
        // Only the first selected container is unselected, since a TreeView holds one selection at
        // a time.
        if (FirstSelected(Tree) is { } selected) selected.IsSelected = false;
    }

    // Depth-first search for the first selected container.
    internal static TreeViewItem? FirstSelected(DependencyObject parent)
    {
        // Searches every realized visual, item content included, so its cost grows with the number
        // of realized rows.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TreeViewItem { IsSelected: true } item) return item;
            if (FirstSelected(child) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// Walks from the outermost ancestor down to the target, getting or generating the container at
    /// each level and using it as the host for the next. It stops at the first node that is
    /// filtered out, sits under a collapsed folder, or has no container.
    /// </summary>
    private TreeViewItem? Realize(ConnectionTreeViewModel vm, TreeNodeViewModel target)
    {
        // The loop reads this list outermost first; appending the target makes it the last step.
        var path = vm.AncestorsOf(target);
        path.Add(target);

        ItemsControl host = Tree;
        foreach (var node in path)
        {
            // A node hidden by the filter has a collapsed container, so nothing beneath it can be
            // shown.
            if (!node.IsVisible) return null;
            if (host is TreeViewItem parent && !parent.IsExpanded) return null;
            if (ContainerFor(host, node) is not { } container) return null;
            host = container;
        }
        return host as TreeViewItem;
    }

    /// <summary>
    /// Returns the existing container when there is one. Otherwise it forces one into being for a
    /// virtualized item: it applies templates, runs layout if the items host is empty, then asks
    /// the VirtualizingStackPanel to bring that index into view.
    /// </summary>
    private static TreeViewItem? ContainerFor(ItemsControl parent, object item)
    {
        if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem ready) return ready;

        var index = parent.Items.IndexOf(item);
        // The item is not among this level's items, for example when the view model and the tree
        // disagree just after a rebuild.
        if (index < 0) return null;

        // The template must be applied before FindName can find its named ItemsHost part.
        parent.ApplyTemplate();

        // A virtualized item has no container until it is brought into view, so
        // the items host is looked up and asked for that index directly.
        var host = (parent.Template?.FindName("ItemsHost", parent) as ItemsPresenter)
                   ?? FindVisualChild<ItemsPresenter>(parent);

        if (host is null || VisualTreeHelper.GetChildrenCount(host) == 0)
        {
            // The restore that asks for this runs deferred, outside layout, so a
            // layout pass here is allowed; it may also create the host.
            parent.UpdateLayout();
            host ??= FindVisualChild<ItemsPresenter>(parent);
        }
        if (host is null) return null;

        host.ApplyTemplate();
        // BringIndexIntoViewPublic is the panel's public route to its protected
        // BringIndexIntoView, which generates the container at that index.
        if (VisualTreeHelper.GetChildrenCount(host) > 0 && VisualTreeHelper.GetChild(host, 0) is VirtualizingStackPanel panel)
        {
            panel.BringIndexIntoViewPublic(index);
        }
        else
        {
            // Without a virtualizing panel, a layout pass generates every container.
            parent.UpdateLayout();
        }
        // Null if generation still produced nothing for that index.
        return parent.ItemContainerGenerator.ContainerFromIndex(index) as TreeViewItem;
    }

    /// <summary>
    /// Null before a view model is set, or when the DataContext is of another type.
    /// </summary>
    private ConnectionTreeViewModel? Vm => DataContext as ConnectionTreeViewModel;

    /// <summary>
    /// A new ConnectionActions is made whenever the view model changes, since its Tree must be the
    /// current one; the owner window is looked up again at each use through the lambda.
    /// </summary>
    private ConnectionActions? Actions
    {
        get
        {
            if (Vm is not { } vm) return null;
            return _actions?.Tree == vm ? _actions : _actions = new ConnectionActions(vm, () => Owner);
        }
    }

    /// <summary>
    /// Gives the filter box keyboard focus, putting any text in it
    /// selected. The F5 handoff lands here so a filter that already holds
    /// text is not appended to: the next keystroke replaces the selection.
    /// </summary>
    public bool FocusFilter()
    {
        // The result is true only if the box accepted focus and also holds keyboard focus
        // afterwards.
        var focused = FilterBox.Focus();
        FilterBox.SelectAll();
        return focused && FilterBox.IsKeyboardFocused;
    }

    /// <summary>
    /// Null when the control is not hosted in a window.
    /// </summary>
    private Window? Owner => Window.GetWindow(this);

    /// <summary>
    /// The supplied owner is used only while it is loaded and its presentation source has not been
    /// disposed; otherwise the tree's own window owns the dialogs.
    /// </summary>
    private Window ImportOwner
    {
        get
        {
            var candidate = _importOwner?.Invoke();
            return candidate is { IsLoaded: true } c && PresentationSource.FromVisual(c) is { IsDisposed: false }
                ? c
                : Owner!;
        }
    }

    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A new item that is not a TreeNodeViewModel, or no item at all, clears the view model's
        // selection.
        if (Vm is { } vm) vm.Selected = e.NewValue as TreeNodeViewModel;
    }

    // Double-click connects for a connection and expands for a folder. A
    // PreviewMouseLeftButtonDown with ClickCount 2 is claimed here on the row,
    // before the TreeView's own expander handling.
    private void Item_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only the second press of a double click on a row counts.
        if (e.ClickCount != 2 || sender is not TreeViewItem item) return;

        // A click down on the expand arrow leaves the rows, so Activate would
        // connect where WPF is about to expand or collapse.
        if (ItemUnder(e.OriginalSource) != item || IsInside<ToggleButton>(e.OriginalSource)) return;

        // The preview event tunnels through every enclosing item, outer folders first, and the
        // ItemUnder check above lets only the innermost row under the pointer act, so a double
        // click on a child does not also toggle its folder.
        Activate(item.DataContext as TreeNodeViewModel);
        e.Handled = true;
    }

    /// <summary>
    /// Walks up from the source, using visual parents for visuals and logical parents for anything
    /// else such as text content, and returns true at the first ancestor of type T.
    /// </summary>
    private static bool IsInside<T>(object? source) where T : DependencyObject
    {
        for (var d = source as DependencyObject; d is not null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is T) return true;
        return false;
    }

    private void Tree_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter is the keyboard form of the double-click above: on a connection
        // it makes the request - editing is F2 - and on a folder it expands or
        // collapses.
        if (e.Key == Key.Enter && Vm?.Selected is { } node)
        {
            Activate(node);
            e.Handled = true;
        }
        else if (e.Key == Key.Delete && Vm?.Selected is { } doomed)
        {
            // Delete goes through the same path as the menu's Delete.
            Delete(doomed);
            e.Handled = true;
        }
        else if (e.Key == Key.F2 && Vm?.Selected is { } selected)
        {
            // F2 edits the underlying model node.
            Edit(selected.Node);
            e.Handled = true;
        }
    }

    // A folder toggles its expansion; a connection asks to be opened.
    private void Activate(TreeNodeViewModel? node)
    {
        if (node is null) return;
        // The toggle goes through IsExpanded, which the item style binds two-way to the container.
        if (node.IsFolder) node.IsExpanded = !node.IsExpanded;
        else Vm?.RequestOpen(node);
    }

    // Right-click must select the item under the pointer before the context menu
    // opens, otherwise WPF loses track and no item is selected. handled=false so
    // the menu still opens.
    private void Tree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A right-click on empty space finds no item, so the target becomes null, which the menu
        // actions treat as the root or the whole tree.
        var item = ItemUnder(e.OriginalSource);
        _menuFromMouse = true;
        _contextTarget = (item as FrameworkElement)?.DataContext as TreeNodeViewModel;
        // Selecting the item raises SelectedItemChanged, so vm.Selected follows the right-click.
        if (item is not null) item.IsSelected = true;
    }

    /// <summary>
    /// Climbs to the nearest TreeViewItem. Visual and Visual3D elements go through
    /// VisualTreeHelper, and other elements, such as text content, go through their logical parent.
    /// </summary>
    private static TreeViewItem? ItemUnder(object source)
    {
        var current = source as DependencyObject;
        while (current is not null && current is not TreeViewItem)
            current = current is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        return current as TreeViewItem;
    }

    // Actions are enabled per item rather than by gating the whole menu, and disabled
    // rather than hidden where they only do not apply, so blank space still reaches the
    // menu's general entries.
    private void Menu_Opened(object sender, RoutedEventArgs e)
    {
        // From the keyboard nothing was captured, and a stale target from an earlier
        // right-click would otherwise steer a shortcut or decide what is greyed out.
        if (!_menuFromMouse) _contextTarget = Vm?.Selected;
        // Reset here, so the next menu opened from the keyboard is read as such.
        _menuFromMouse = false;

        // True when the menu applies to a node rather than to empty space.
        var item = _contextTarget is not null;
        EditItem.IsEnabled = item;
        DuplicateItem.IsEnabled = item;

        // Moving or deleting what Windows Terminal sync manages is switched off, with
        // the reason as a tooltip.
        var managed = _contextTarget is { } target && Vm is { } managedVm && managedVm.IsManaged(target.Node);
        // Move to is enabled only for a target that is not managed.
        SetAllowed(MoveToItem, item, managed);
        // The check covers the whole subtree, so a folder is not deletable while anything managed
        // lies inside it at any depth.
        var deleteManaged = _contextTarget is { } doomed && Vm is { } deleteVm && deleteVm.AnyManagedWithin(new Batch<TreeNode>(doomed.Node));
        SetAllowed(DeleteItem, item, deleteManaged);

        // New items go into the folder the menu targets; a folder that takes no
        // children switches both off.
        var accepts = Vm is not { } newVm || newVm.AcceptsChildren(FolderFor(_contextTarget?.Node, newVm));
        // New items always apply. With no view model, accepts stays true and both items stay
        // enabled; otherwise only a folder that refuses children greys them out.
        SetAllowed(NewConnectionItem, true, !accepts);
        SetAllowed(NewFolderItem, true, !accepts);

        // Only an SSH connection has a host key to forget, and only once one is trusted.
        var sshConnection = _contextTarget?.Node is Connection { Type: ConnectionType.Ssh } ssh ? ssh : null;
        // Hidden, not just disabled, for anything other than an SSH connection.
        ForgetHostKeyItem.Visibility = sshConnection is not null ? Visibility.Visible : Visibility.Collapsed;
        ForgetHostKeyItem.IsEnabled = sshConnection is not null && Vm is { } keyVm && keyVm.HasTrustedHostKey(sshConnection);

        // Expand and collapse apply to a folder, or to the whole tree from empty space.
        ExpandAllItem.Visibility = ExpandSeparator.Visibility = CollapseAllItem.Visibility = _contextTarget is null || _contextTarget.IsFolder
            ? Visibility.Visible
            : Visibility.Collapsed;

        // With a folder target, every connection in that folder at any depth goes to one
        // view; from empty tree space, the whole document does.
        OpenFolderViewItem.Header = _contextTarget is null ? "Open folder view (all)" : "Open folder view";
        // The folder view follows the same rule as expand and collapse: shown for a folder or
        // empty space, hidden for a connection.
        OpenFolderViewItem.Visibility = OpenFolderViewSeparator.Visibility = _contextTarget is null || _contextTarget.IsFolder
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OpenFolderView_Click(object sender, RoutedEventArgs e)
    {
        // Taken before any bail-out, for the reason Expand/Collapse take theirs first.
        var node = _contextTarget;
        // Cleared before the view model check, so no return path leaves a stale target.
        _contextTarget = null;
        if (Vm is not { } vm) return;

        // Empty tree space is the whole document, a folder its own subtree, and a
        // connection nothing.
        Folder folder;
        // Example: a right-click on blank space gives a null node, so the document root opens; a
        // right-click on a connection matches default and opens nothing.
        switch (node?.Node)
        {
            case null:
                vm.RequestOpenFolder(vm.Document.Root);
                return;
            case Folder f:
                folder = f;
                break;
            default:
                return;
        }

        vm.RequestOpenFolder(folder);
    }

    private void ExpandAll_Click(object sender, RoutedEventArgs e) => SetExpandedAll(true);

    private void CollapseAll_Click(object sender, RoutedEventArgs e) => SetExpandedAll(false);

    private void SetExpandedAll(bool expanded)
    {
        // Read and cleared first, as in OpenFolderView_Click.
        var node = _contextTarget;
        _contextTarget = null;
        // A connection target does nothing; a null target passes a null folder, which stands for
        // the whole tree.
        if (node is not null && !node.IsFolder) return;
        Vm?.SetExpandedAll(node?.Node as Folder, expanded);
    }

    // Enables the item when it applies and nothing managed is in the way, with a
    // tooltip on the managed case, so a disabled item answers "why is this greyed"
    // rather than dead-ending the user.
    internal static void SetAllowed(MenuItem item, bool applicable, bool managed)
    {
        // Example: a managed target gives a disabled item with the tooltip, while a missing target
        // gives a disabled item with no tooltip.
        item.IsEnabled = applicable && !managed;
        item.ToolTip = applicable && managed ? "Managed by Windows Terminal sync" : null;
    }

    /// <summary>
    /// The folder a context-menu action should target: the clicked folder, the
    /// folder holding the clicked connection, or the root for empty space.
    /// </summary>
    private Folder TargetFolder()
    {
        // Reads and clears the target in one step, so the action that follows cannot see a stale
        // target.
        var vm = Vm;
        var node = _contextTarget?.Node;
        _contextTarget = null;
        return FolderFor(node, vm);
    }

    /// <summary>
    /// The folder a new item goes into: the folder itself, a connection's
    /// parent, or the root.
    /// </summary>
    private static Folder FolderFor(TreeNode? n, ConnectionTreeViewModel? vm) =>
        n switch
        {
            Folder folder => folder,
            Connection c => vm!.Index.ParentOf(c.Id) ?? vm.Document.Root,
            _ => vm!.Document.Root,
        };

    /// <summary>
    /// The folder is chosen from the menu target at the time of the click.
    /// </summary>
    private void NewConnection_Click(object sender, RoutedEventArgs e) => NewConnection(TargetFolder());

    private void NewFolder_Click(object sender, RoutedEventArgs e) => NewFolder(TargetFolder());

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // Edit clears the target itself, so it is not cleared here.
        if (_contextTarget is not { } node) return;
        Edit(node.Node);
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        // Duplicate clears the target itself.
        if (_contextTarget is not { } node) return;
        Duplicate(node.Node);
    }

    private void Duplicate(TreeNode node)
    {
        _contextTarget = null;
        // Focus moves to the selection only when a duplicate was made.
        if (Actions?.Duplicate(node) is true) FocusSelectedLater();
    }

    private void MoveTo_Click(object sender, RoutedEventArgs e)
    {
        // Read and cleared before the checks, like the other actions.
        var node = _contextTarget;
        _contextTarget = null;
        if (node is null || Actions is not { } actions) return;
        actions.MoveTo(new Batch<TreeNode>(node.Node));
        // Queued whatever the move did, so the tree refocuses the selection as it then stands.
        FocusSelectedLater();
    }

    /// <summary>
    /// Runs at Loaded priority after the action. It does nothing unless the window is active and
    /// the selected node can be realized, and then selects and focuses that node's container.
    /// </summary>
    private void FocusSelectedLater() => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
    {
        if (Vm is not { } vm || vm.Selected is not { } selected || !(Owner?.IsActive ?? false)) return;
        try
        {
            if (Realize(vm, selected) is { } item)
            {
                item.IsSelected = true;
                item.Focus();
            }
        }
        catch (InvalidOperationException ex)
        {
            // Only the exception's type is logged.
            AppLog.Write($"focusing the tree selection failed: {ex.GetType().Name}");
        }
    });

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_contextTarget is not { } node) return;
        // Delete clears the target itself.
        Delete(node);
    }

    // The target is read before the selection moves, so the question is about the
    // entry that was asked about.
    private void ForgetHostKey_Click(object sender, RoutedEventArgs e)
    {
        var node = _contextTarget;
        _contextTarget = null;
        // Anything other than an SSH connection is ignored.
        if (node?.Node is Connection { Type: ConnectionType.Ssh } key) Actions?.ForgetHostKey(key);
    }

    private void ManageCredentials_Click(object sender, RoutedEventArgs e) => Actions?.ManageCredentials();

    /// <summary>
    /// The menu path passes no owner, so the tree's own window owns the dialogs.
    /// </summary>
    private void ImportSaved_Click(object sender, RoutedEventArgs e) => ImportSaved(null);

    /// <summary>
    /// Entry point for the menu and for other callers, which may pass an owner window. As an async
    /// void method it catches everything itself, since an exception escaping it would reach the
    /// dispatcher.
    /// </summary>
    internal async void ImportSaved(Func<Window?>? owner)
    {
        // A request made while an import runs is dropped, not queued.
        if (_importing || Vm is not { } vm) return;
        _importing = true;
        // The owner stays in effect for the whole import and is cleared in the finally.
        _importOwner = owner;
        try
        {
            await ImportSavedAsync(vm);
        }
        catch (Exception ex)
        {
            // The building steps already catch their own faults, so anything here
            // is unexpected - never report success after one.
            ImportFailed(ex, "Nothing was changed.");
        }
        finally
        {
            _importing = false;
            _importOwner = null;
        }
    }

    /// <summary>
    /// Runs the steps in order: the save check, the optional hint, the file picker, then the import
    /// path chosen by file kind.
    /// </summary>
    private async Task ImportSavedAsync(ConnectionTreeViewModel vm)
    {
        if (!vm.CanSave)
        {
            // Match Export's disabled state while a save problem stands.
            _ = System.Windows.MessageBox.Show(
                ImportOwner,
                "DirtyTS can't save connections right now (see the warning banner), so importing is disabled until that is fixed. Nothing was changed.",
                ImportTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The hint is shown until the user asks not to see it again.
        var app = App.Current as App;
        // When App.Current is not this App, the hint is always shown and the choice to skip it is
        // not saved.
        if (app is null || !app.Settings.SkipImportHint)
        {
            var hint = new ImportHintDialog { Owner = ImportOwner };
            var proceed = hint.ShowDialog() == true;
            if (hint.DontShowAgain && app is not null)
            {
                // Persisted regardless of which way the dialog closes, so an Esc dismissal still
                // remembers.
                app.Settings.SkipImportHint = true;
                app.SaveSettings();
            }
            if (!proceed) return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = ImportTitle,
            Filter = "All supported (*.dtsx;*.rtsz;*.json)|*.dtsx;*.rtsz;*.json|DirtyTS file (*.dtsx)|*.dtsx|Royal TS document (*.rtsz)|*.rtsz|Royal TS export (*.json)|*.json",
            FilterIndex = 1,
        };
        // Cancelling the picker ends the import with nothing changed.
        if (dialog.ShowDialog(ImportOwner) != true) return;
        var path = dialog.FileName;

        // The path is chosen from the file Classify is given, not from the filter entry picked in
        // the dialog.
        switch (ImportRouting.Classify(path))
        {
            case ImportFileKind.Dtsx:
                await ImportDtsxAsync(vm, app, path);
                break;
            case ImportFileKind.RoyalDocument:
                // Work folders for the one-step conversion are created under this folder.
                var importDir = LocalPaths.Import;
                await ImportFromRtszAsync(vm, path, importDir);
                break;
            case ImportFileKind.RoyalHandOff:
                // No cleanup is passed, so ImportHandOffAsync treats the file as the user's own
                // and deletes it only after a successful import.
                await ImportHandOffAsync(vm, path, null);
                break;
            default:
                _ = System.Windows.MessageBox.Show(
                    ImportOwner,
                    "DirtyTS can import .dtsx, .rtsz and .json files only." +
                    " Nothing was changed.",
                    ImportTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                break;
        }
    }

    /// <summary>
    /// Reads the file once and rejects what is not a readable .dtsx, then prompts for a password
    /// until decryption succeeds or fails for another reason. It builds against a snapshot of the
    /// tree, writes the key files, applies the import, and on success updates the backup-resume
    /// state and shows the report.
    /// </summary>
    private async Task ImportDtsxAsync(ConnectionTreeViewModel vm, App? app, string path)
    {
        // The bytes are read once; a wrong password is retried over the same ones.
        byte[] bytes;
        DtsxReadOutcome outcome;
        try
        {
            (bytes, outcome) = await Task.Run(() =>
            {
                // The read and the first TryRead run on a pool thread, so a large file does not
                // block the UI.
                var readBytes = File.ReadAllBytes(path);
                // This first read only classifies the file; its payload is dropped, and its
                // outcome is checked only for NotDtsx and UnsupportedVersion.
                return (readBytes, DtsxFile.TryRead(readBytes, "", out _));
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _ = System.Windows.MessageBox.Show(ImportOwner, "Could not read the file: " + ex.Message,
                ImportTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Not a DirtyTS file - telling the user to try a password would be wrong advice.
        if (outcome is DtsxReadOutcome.NotDtsx or DtsxReadOutcome.UnsupportedVersion)
        {
            _ = System.Windows.MessageBox.Show(ImportOwner, DtsxFile.Message(outcome),
                ImportTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // One payload is read from the decrypt and used from there on: the one
        // the password unlocked is exactly the one the import runs against.
        DtsxPayload payload = null!;
        string? error = null;
        for (;;)
        {
            // Null when the prompt was cancelled, which ends the import with nothing changed.
            var run = AskPasswordAndDecrypt(path, bytes, error);
            if (run is null) return;
            DtsxReadOutcome attempt;
            // The wait cursor covers only the decryption, never the prompt.
            using (WaitCursor())
            {
                (attempt, var got) = await run;
                if (attempt == DtsxReadOutcome.Ok) payload = got!;
            }
            if (attempt == DtsxReadOutcome.Ok) break;
            // Any failure other than a wrong password ends the import with DtsxFile's message for
            // that outcome.
            if (attempt != DtsxReadOutcome.WrongPasswordOrDamaged)
            {
                _ = System.Windows.MessageBox.Show(ImportOwner, DtsxFile.Message(attempt),
                    ImportTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The next prompt shows this message under the password box.
            error = "Wrong password, or the file is damaged.";
        }

        var sourceName = ImportRouting.SourceName(path);
        // Read on the UI thread, so the background work never touches the view model.
        var keysFolder = vm.KeysFolder;

        DtsxImportResult result;
        IReadOnlyList<string> writtenKeys;
        try
        {
            for (;;)
            {
                // Read together, before the build, so the staleness test below compares
                // against what the build saw.
                var empty = vm.Document.Root.Children.Count == 0;
                // The credential names go into the build and are compared again after it.
                var names = vm.Document.Credentials.Select(c => c.Name).ToList();
                using (WaitCursor())
                {
                    // The build runs on a pool thread with the local date, a reader for existing
                    // key files, and File.Exists.
                    result = await Task.Run(() => DtsxImporter.Build(
                        payload, empty, sourceName, DateOnly.FromDateTime(DateTime.Now), names,
                        name => ReadExistingKeyFile(keysFolder, name), File.Exists));
                    // Key files are written before the staleness test below, so a build that has
                    // to be repeated first removes the ones it wrote.
                    writtenKeys = await Task.Run(() => KeyFileWriter.WriteAll(keysFolder, result.KeyFilesToWrite));
                }
                // A change of how empty the tree is, or of the credential names, means the
                // snapshot no longer describes it, so the build is repeated.
                if (empty == (vm.Document.Root.Children.Count == 0) &&
                    names.SequenceEqual(vm.Document.Credentials.Select(c => c.Name))) break;
                // Example: a credential added while the build ran makes the names differ, so the
                // key files just written are deleted and the loop builds again from a new
                // snapshot.
                await DeleteKeyFilesAsync(writtenKeys);
            }
        }
        catch (FormatException)
        {
            _ = System.Windows.MessageBox.Show(ImportOwner,
                "The file was decrypted, but its contents aren't valid. Nothing was imported.",
                ImportTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Only the exception's type is logged.
            AppLog.Write($"dtsx import: writing the key files failed ({ex.GetType().Name})");
            _ = System.Windows.MessageBox.Show(ImportOwner, "The import failed. Nothing was changed.",
                ImportTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // If applying fails or is declined, the key files just written have nothing
        // referencing them, so they are removed again.
        bool applied;
        try
        {
            // False when the view model declines the import.
            applied = vm.ApplyDtsxImport(result);
        }
        catch
        {
            await DeleteKeyFilesAsync(writtenKeys);
            // Rethrown to ImportSaved, which reports the failure.
            throw;
        }
        if (!applied) { await DeleteKeyFilesAsync(writtenKeys); return; }

        var report = result.Report;
        // A payload that resumes backup clears the flag that marks backup as waiting to resume.
        if (DtsxImporter.ResumesBackup(payload))
        {
            app?.ClearBackupResumeNeeded();
        }
        else if (app?.Settings.BackupResumeNeeded == true)
        {
            // Checked with ResumesBackup, so the two cannot overlap.
            report.BackupNote = "Automatic backup stays paused — press Resume in Settings when ready.";
        }
        // Counts only; no names or secrets reach the log.
        AppLog.Write($"dtsx import: {report.Folders} folders, {report.Rdp} rdp, {report.Ssh} ssh, " +
                     $"{report.Serial} serial, {report.Local} local, {report.Credentials} credentials, " +
                     $"{report.KeyFilesWritten ?? 0} key files, passwords {(report.PasswordsIncluded == true ? "yes" : "no")}");
        ShowImportReport(report, "dtsx-import");
    }

    /// <summary>
    /// Prompts on the UI thread and returns null on cancel; otherwise it returns a pool task that
    /// decrypts the same bytes with the password entered, for the caller to await under the wait
    /// cursor.
    /// </summary>
    private Task<(DtsxReadOutcome Outcome, DtsxPayload? Payload)>? AskPasswordAndDecrypt(
        string path, byte[] bytes, string? error)
    {
        if (!FilePasswordDialog.Ask(ImportOwner, path, ImportTitle,
                FilePasswordDialog.DtsxLabel,
                error, out var password)) return null;
        return Task.Run(() =>
        {
            var outcome = DtsxFile.TryRead(bytes, password, out var parsed);
            return (outcome, parsed);
        });
    }

    /// <summary>
    /// Never throws: a positive count from DeleteAll, or an exception, is only logged, so cleanup
    /// cannot hide the failure that caused it.
    /// </summary>
    private static async Task DeleteKeyFilesAsync(IReadOnlyList<string> written)
    {
        if (written.Count == 0) return;
        try
        {
            if (await Task.Run(() => KeyFileWriter.DeleteAll(written)) > 0)
                AppLog.Write("dtsx import: some key files could not be removed after a failure");
        }
        catch (Exception ex)
        {
            AppLog.Write($"dtsx import: removing key files failed ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Returns the bytes of the key file with that name in the keys folder, or null when there is
    /// none.
    /// </summary>
    private static byte[]? ReadExistingKeyFile(string keysFolder, string name)
    {
        var path = Path.Combine(keysFolder, name);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    /// <summary>
    /// Sets an app-wide override cursor; the returned object clears it when disposed, so with using
    /// the cursor resets even when the awaited work throws.
    /// </summary>
    private static IDisposable WaitCursor()
    {
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        return new CursorReset();
    }

    private sealed class CursorReset : IDisposable
    {
        /// <summary>
        /// Clears the override instead of restoring an earlier cursor.
        /// </summary>
        public void Dispose() => Mouse.OverrideCursor = null;
    }

    // Saved beside the log and shown, so a partial result is something to act on.
    private void ShowImportReport(ImportReport report, string filePrefix)
    {
        var text = report.ToText();
        try
        {
            _ = Directory.CreateDirectory(AppLog.Directory);
            // The file name is the prefix, a dash, and the local time as yyyyMMdd-HHmmss, with a
            // .txt extension.
            File.WriteAllText(Path.Combine(AppLog.Directory, filePrefix + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt"), text);
        }
        catch (Exception ex)
        {
            // A report that cannot be saved is still shown below.
            AppLog.Write($"writing the import report failed: {ex.GetType().Name}");
        }
        _ = new ImportReportDialog(text) { Owner = ImportOwner }.ShowDialog();
    }

    // Builds and applies a converted Royal TS export. The one-step import passes a cleanup
    // that removes its work folder; the manual import deletes the file it was given.
    private async Task ImportHandOffAsync(ConnectionTreeViewModel vm, string path, Func<string?>? cleanup)
    {
        // oneStep means the file sits in a work folder that cleanup removes; otherwise the file is
        // the user's own, kept on failure and deleted after success.
        var oneStep = cleanup is not null;
        var failedTail = oneStep ? "Nothing was changed." : "Nothing was changed, and your export file was kept so you can try again.";

        ImportResult result;
        try
        {
            // Reading, parsing and building run on a pool thread; ImportSecret.TryUnprotect is
            // handed to the builder for the protected values the export holds.
            result = await Task.Run(() =>
                RoyalImporter.Build(RoyalImporter.Parse(File.ReadAllText(path)), ImportSecret.TryUnprotect,
                    File.Exists, DateOnly.FromDateTime(DateTime.Now)));
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException)
        {
            System.Windows.MessageBox.Show(ImportOwner, ex.Message + (oneStep ? "\n\nNothing was imported." : "\n\nThe file was kept."),
                ImportTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(ImportOwner, "Could not read the file: " + ex.Message,
                ImportTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        catch (Exception ex)
        {
            // Any other fault gets the generic message, ending with the tail that fits this path.
            ImportFailed(ex, failedTail);
            return;
        }

        try
        {
            // A declined apply returns quietly, with the file and the tree left as they were.
            if (!vm.ApplyImport(result, !oneStep)) return;
        }
        catch (Exception ex)
        {
            ImportFailed(ex, failedTail);
            return;
        }

        // The import has succeeded, so a deletion that fails afterwards is its own, smaller problem
        // - reported second, and never allowed to undo the import.
        var report = result.Report;
        string? undeleted = null;
        // The cleanup returns the folder it could not delete, or null.
        if (cleanup is not null) undeleted = cleanup();
        else
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                undeleted = path;
                AppLog.Write($"royal import: the hand-off file could not be deleted ({ex.GetType().Name})");
            }
        }

        // Counts only; no names or secrets reach the log.
        AppLog.Write($"royal import: {report.Folders} folders, {report.Rdp} rdp, {report.Ssh} ssh, " +
                     $"{report.Serial} serial, {report.Credentials} credentials");

        if (undeleted is not null)
        {
            // The warning about the leftover file is shown before the report.
            System.Windows.MessageBox.Show(ImportOwner,
                "The import worked, but the export file could not be deleted. It holds your Royal TS passwords (encrypted for your Windows account). Delete it yourself:\n\n" + undeleted,
                ImportTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        ShowImportReport(report, "royalts-import");
    }

    /// <summary>
    /// Logs only the exception's type, and names that type in the message, followed by the tail the
    /// caller chose.
    /// </summary>
    private void ImportFailed(Exception ex, string tail)
    {
        AppLog.Write($"import failed: {ex.GetType().Name}");
        System.Windows.MessageBox.Show(ImportOwner, $"The import failed ({ex.GetType().Name}). " + tail,
            ImportTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Checks for the bundled script, starts PowerShell with the password on stdin, waits behind a
    /// modal progress window, and hands the JSON it produced to ImportHandOffAsync. The per-run
    /// work folder is deleted on every way out.
    /// </summary>
    private async Task ImportFromRtszAsync(ConnectionTreeViewModel vm, string rtszPath, string importDir)
    {
        string? handOffPath = null;
        // The script is looked up under a tools folder beside the application.
        var script = Path.Combine(AppContext.BaseDirectory, "tools", "royalts-export.ps1");
        if (!File.Exists(script))
        {
            System.Windows.MessageBox.Show(ImportOwner,
                "The Royal TS export script is missing from the DirtyTS folder (tools\\royalts-export.ps1)," +
                " so the one-step import can't run. Reinstall DirtyTS, or run the script by hand and import its .json file.",
                ImportTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only a path so far; AskPasswordAndStart creates the folder after the prompt, so
        // cancelling it leaves nothing on disk.
        var runDir = NewRunDirPath(importDir);

        // Runs at most once: as the hand-off's cleanup after the import was applied, or
        // in the finally below on every other way out. Returns the folder if it could
        // not be deleted.
        var cleaned = false;
        string? LeftBehind()
        {
            cleaned = true;
            // Example: if the delete succeeds this returns null; if it still fails after the
            // retries, the folder path is returned for the warning.
            return TryDeleteRunDir(runDir) ? null : runDir;
        }

        try
        {
            RunningExport? run;
            try
            {
                run = AskPasswordAndStart(script, rtszPath, runDir);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                AppLog.Write($"royal one-step export: powershell.exe could not be started " +
                             $"({ex.GetType().Name} {ex.NativeErrorCode})");
                System.Windows.MessageBox.Show(ImportOwner,
                    "Windows PowerShell (powershell.exe) could not be started, so the one-step import can't run." +
                    " Run tools\\royalts-export.ps1 by hand and import its .json file instead.",
                    ImportTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                ImportFailed(ex, "Nothing was changed.");
                return;
            }

            // Nothing was created, but the finally still runs and finds no folder to delete.
            if (run is null) return;   // the user cancelled the password prompt

            // The Process and the timeout source are both disposed once the wait is over.
            using (run.Process)
            using (var timeout = new CancellationTokenSource(ExportTimeout))
            {
                // The progress window is modal, and WaitForExportAsync reports into it.
                var window = new RoyalExportProgressWindow();

                // Owned by the import's window while it is loaded; otherwise centred on screen.
                if (ImportOwner is { IsLoaded: true } owner) window.Owner = owner;
                else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                // Started before ShowDialog, which blocks in its own message loop; the
                // continuations of the wait run inside that loop, and the await below collects the
                // result after the window closes.
                var wait = WaitForExportAsync(run, runDir, window, timeout.Token);
                window.ShowDialog();
                handOffPath = await wait;
            }

            if (handOffPath is null) return;   // cancelled, timed out, or a failure dialog was shown

            // Hands off to the standard import, so this path and the manual one
            // take exactly the same warnings.
            await ImportHandOffAsync(vm, handOffPath, LeftBehind);
        }
        finally
        {
            // Every successful import's cleanup already ran; this is only for the ways out of
            // ImportHandOffAsync that never called it at all.
            if (!cleaned)
            {
                // Reached when the import never called its cleanup, such as on cancel, failure, or
                // an exception.
                var undeleted = LeftBehind();
                if (undeleted is not null)
                {
                    System.Windows.MessageBox.Show(ImportOwner,
                        "The temporary export folder could not be deleted. It may hold your Royal TS passwords (encrypted for your Windows account). Delete it yourself:\n\n" + undeleted,
                        ImportTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
    }

    /// <summary>
    /// Asks for the `.rtsz` password on the UI thread, creates the work folder, starts PowerShell,
    /// and writes the password as the first stdin line before closing stdin.
    /// </summary>
    /// <returns>null if the user cancelled the prompt - nothing exists yet, nothing to clean up</returns>
    private RunningExport? AskPasswordAndStart(string script, string rtszPath, string runDir)
    {
        // The prompt comes first, so cancelling it creates nothing.
        if (!FilePasswordDialog.Ask(ImportOwner, rtszPath, ImportTitle,
                FilePasswordDialog.RoyalLabel, null, out var password)) return null;

        // Created here as the process working directory and the place the script writes its
        // output.
        Directory.CreateDirectory(runDir);

        // PowerShellPath gives the executable, and BuildArguments builds the argument string from
        // the script, the document and the folder; the password is not part of it.
        var info = new ProcessStartInfo(PowerShellPath(),
            RoyalExportRunner.BuildArguments(script, rtszPath, runDir))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // UTF-8 without a byte order mark, so the password does not arrive with a
            // leading U+FEFF and characters outside ANSI survive.
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
            StandardOutputEncoding = new System.Text.UTF8Encoding(false),
            StandardErrorEncoding = new System.Text.UTF8Encoding(false),
            WorkingDirectory = runDir,
        };
        // Created unstarted, so a failed Start can still be disposed below.
        var process = new Process { StartInfo = info };

        try
        {
            process.Start();
        }
        catch
        {
            // A process that never started is still disposed before the error goes up.
            process.Dispose();
            // Rethrown to ImportFromRtszAsync, which turns the start failure into a message.
            throw;
        }

        // ReadToEndAsync starts immediately, so neither output pipe can fill and wedge the child
        // before the stdin write returns.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        try
        {
            // The password travels over stdin only, never on the command line.
            process.StandardInput.Write(password);
            // The newline ends the single line the script reads, and closing stdin ends its input.
            process.StandardInput.Write('\n');
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // The child died during exit, before reading stdin - WaitForExitAsync below
            // still runs and reports its real exit code.
        }

        // The pipe reads are already running, and the caller awaits them with the exit.
        return new RunningExport(process, stdout, stderr);
    }

    /// <summary>
    /// The started process and its two pipe reads, already in progress; the caller disposes the
    /// Process.
    /// </summary>
    private sealed record RunningExport(Process Process, Task<string> Stdout, Task<string> Stderr);

    // Waits for the export script and reports its outcome on the progress window.
    private static async Task<string?> WaitForExportAsync(
        RunningExport run, string runDir, RoyalExportProgressWindow progress, CancellationToken timeout)
    {
        // Every failure inside kills the process tree and reports through the progress window, and
        // returns null.
        var proc = run.Process;
        try
        {
            string stdout, stderr;
            try
            {
                // All three waits take the token, so a timeout in any of them throws
                // OperationCanceledException.
                await Task.WhenAll(
                    proc.WaitForExitAsync(timeout),
                    run.Stdout.WaitAsync(timeout),
                    run.Stderr.WaitAsync(timeout));
                // Both reads have finished by now; awaiting only unwraps their text.
                stdout = await run.Stdout;
                stderr = await run.Stderr;
            }
            catch (OperationCanceledException)
            {
                // Kill can throw when the process has already exited, and that is ignored.
                try { proc.Kill(entireProcessTree: true); }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }

                // Bounded wait for the kill to land, so cleanup below is not racing a process that
                // has not actually stopped yet.
                await Task.WhenAny(proc.WaitForExitAsync(), Task.Delay(TimeSpan.FromSeconds(5)));

                // Observed so that a fault in a pipe read left behind does not surface later as an
                // unobserved task exception.
                Observe(run.Stdout);
                Observe(run.Stderr);

                AppLog.Write("royal one-step export: timed out");
                progress.ShowError("The Royal TS export took longer than 5 minutes and was stopped. Nothing was imported.", null, null);
                return null;
            }

            // Valid here, because the wait above ran until the process exited.
            var code = proc.ExitCode;
            AppLog.Write($"royal one-step export: exit {code}");

            // ParseResult turns the exit code and stdout into an outcome and, on success, the
            // hand-off path.
            var result = RoyalExportRunner.ParseResult(code, stdout);
            switch (result.Outcome)
            {
                case RoyalExportOutcome.Ok:
                    // accepted only inside this run's own folder
                    if (IsInside(result.HandOffPath!, runDir) && File.Exists(result.HandOffPath!))
                    {
                        // A success whose path is outside this run's folder or missing falls
                        // through to the generic failure with the exit code.
                        progress.Finish();
                        return result.HandOffPath;
                    }
                    break;

                case RoyalExportOutcome.ModuleMissing:
                    progress.ShowError("The Royal TS PowerShell module isn't installed. Run this once in PowerShell, then try again:",
                        "Install-Module RoyalDocument.PowerShell -Scope CurrentUser", null);
                    return null;

                case RoyalExportOutcome.OpenFailed:
                    // The script's stderr is handed to the window for detail.
                    progress.ShowError("The Royal TS document could not be opened. Check the document password.", null, stderr);
                    return null;
            }

            progress.ShowError(
                $"The Royal TS export failed (exit code {code}).",
                null, stderr);
            return null;
        }
        catch (Exception ex)
        {
            // Only the exception's type is logged; a failing Kill is ignored.
            AppLog.Write($"royal one-step export failed: {ex.GetType().Name}");
            try { proc.Kill(entireProcessTree: true); } catch { }
            progress.ShowError($"The Royal TS export failed ({ex.GetType().Name}). Nothing was imported.", null, null);
            return null;
        }
    }

    /// <summary>
    /// Returns the absolute path of the system copy when it exists, and otherwise the bare name for
    /// process start to resolve.
    /// </summary>
    private static string PowerShellPath()
    {
        // Absolute, so a powershell.exe elsewhere on the PATH or in the working directory is
        // not picked up.
        var systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
        // Falls back to the Windows folder path when the environment variable is unset or empty.
        if (string.IsNullOrEmpty(systemRoot)) systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        // The fixed system location of Windows PowerShell under the Windows folder.
        var path = Path.Combine(systemRoot, "System32", "WindowsPowerShell", "v1.0", "powershell.exe");

        return File.Exists(path) ? path : "powershell.exe";
    }

    // A per-launch folder inside the app's own import folder, so that neither a stale JSON nor a file from
    // another run is ever taken as this run's hand-off. It doubles as the process working directory.
    // Never returns a path that already exists.
    private static string NewRunDirPath(string importDir)
    {
        // Second precision for readability only - uniqueness comes from the check below.
        var baseName = Path.Combine(importDir, $"run-{DateTime.Now:yyyyMMdd-HHmmss}");
        var candidate = baseName;
        // Example: if run-<time> is taken, run-<time>-2 is tried, then -3, and so on until one is
        // free.
        for (var n = 2; Directory.Exists(candidate) || File.Exists(candidate); n++)
            candidate = $"{baseName}-{n}";
        return candidate;
    }

    /// <summary>
    /// Whether <paramref name="path"/> is inside <paramref name="dir"/>, both taken through
    /// <c>Path.GetFullPath</c> first so a relative component cannot step outside.
    /// </summary>
    private static bool IsInside(string path, string dir)
    {
        // An empty or invalid path normalizes to the current directory on some paths and throws on
        // others - both must read as outside, so the hand-off is rejected either way.
        try
        {
            // The trailing separator keeps a sibling from matching: with dir C:\imp\run-1, the
            // root is C:\imp\run-1\, so C:\imp\run-10\a.json is not inside.
            var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The comparison ignores case, as Windows paths do.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Deletes the whole work folder - every file the run put there, not only the
    // ones named on the success line - retrying twice after a short pause.
    private static bool TryDeleteRunDir(string runDir)
    {
        // At most three attempts (0, 1 and 2), with a 200 ms pause on the calling thread between
        // them; a folder that is already gone counts as deleted.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (Directory.Exists(runDir)) Directory.Delete(runDir, recursive: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= 2)
                {
                    AppLog.Write($"royal one-step export: the run folder could not be deleted ({ex.GetType().Name})");
                    return false;
                }
                Thread.Sleep(200);
            }
        }
    }

    // Observes a pipe read left behind after a timeout; the import has already
    // failed for its own, already-reported reason.
    private static void Observe(Task task) => _ = task.ContinueWith(
        static t => _ = t.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

    /// <summary>
    /// Export is handled by ConnectionActions.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e) => Actions?.Export();

    private void Settings_Click(object sender, RoutedEventArgs e) => Actions?.Settings();

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _ = Directory.CreateDirectory(AppLog.Directory);
            // Quoted so a folder path with spaces stays one argument; the Process returned is
            // disposed at once.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppLog.Directory + "\"") { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Write($"opening the log folder failed: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Public so that code outside the menu can create a connection in a given folder; focus moves
    /// to the selection afterwards.
    /// </summary>
    public void NewConnection(Folder parent)
    {
        Actions.NewConnection(parent);
        FocusSelectedLater();
    }

    /// <summary>
    /// Unlike NewConnection, no focus step follows.
    /// </summary>
    public void NewFolder(Folder parent) => Actions.NewFolder(parent);

    private void Edit(TreeNode node)
    {
        _contextTarget = null;
        // Focus moves to the selection only when Edit reports true.
        if (Actions.Edit(node)) FocusSelectedLater();
    }

    // Manual MVVM drag: the View detects the drag gesture, decides what the drop point
    // means, and asks the ViewModel to do the move.
    private void Tree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Cleared on every press, so a candidate from an earlier press never carries over.
        _dragCandidate = null;
        // Double clicks and presses on the expand arrow never start a drag.
        if (e.ClickCount != 1 || IsInside<ToggleButton>(e.OriginalSource)) return;

        // Not the focused item - the press may be inside any visible row, and that
        // is where the drag starts.
        if (ItemUnder(e.OriginalSource) is not FrameworkElement { DataContext: TreeNodeViewModel node }) return;

        // A managed connection's position belongs to the sync, so it cannot be the payload
        // of a drag at all.
        if (Vm?.IsManaged(node.Node) == true) return;

        _dragCandidate = node;
        // Recorded in tree coordinates, like the positions in the move test.
        _dragOrigin = e.GetPosition(Tree);
    }

    /// <summary>
    /// Releasing the button before the drag distance is reached cancels the candidate.
    /// </summary>
    private void Tree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) => _dragCandidate = null;

    private void Tree_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragCandidate is not { } node) return;
        // A button released where this control could not see it also drops the candidate.
        if (e.LeftButton != MouseButtonState.Pressed) { _dragCandidate = null; return; }

        var offset = e.GetPosition(Tree) - _dragOrigin;
        // Example: with both minimums at 4, a move of (3, 5) starts a drag because Y reaches 4,
        // while (3, 3) does not.
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        // Cleared first, so moves inside the modal drag loop cannot start a second drag.
        _dragCandidate = null;
        IsDragging = true;
        // Resets the counters and timestamps; a PosAt of zero means no drag-over position has been
        // recorded yet.
        _scroll = default;

        // Auto-scroll while the drag hovers a tree scroll zone. Both ticks are registered and
        // cancelled in the same synchronous scope as DoDragDrop: the drag is a modal message
        // loop that pumps posted messages, so the timer keeps firing for its whole duration.
        var autoScroll = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
        {
            Interval = ScrollTick,
        };
        // The timer passes its own counter by ref into the struct field.
        autoScroll.Tick += (_, _) => AutoScrollTick(ref _scroll.Timer);

        // After each drag over-event, from inside the OLE message loop: the one place that
        // keeps ticking while the pointer holds still.
        QueryContinueDragEventHandler onContinue = (_, _) => AutoScrollTick(ref _scroll.Query);
        Tree.QueryContinueDrag += onContinue;

        autoScroll.Start();
        try
        {
            // The id rides as text. A TreeNodeViewModel payload is a reference to a
            // live VM both ways of reading it - GetData and GetDataPresent across a
            // process boundary - and the drop handler already needs only the id.
            _ = DragDrop.DoDragDrop(Tree, new DataObject(DragFormat, node.Id.ToString("D")), DragDropEffects.Move);
        }
        finally
        {
            // Unconditional, so an exception out of the drop handlers cannot strand
            // the flag on.
            autoScroll.Stop();
            // Removed here, so a later drag does not run a second handler.
            Tree.QueryContinueDrag -= onContinue;
            IsDragging = false;
            HideAdorner();
            // One summary line per drag, for reading auto-scroll behaviour from the log.
            var scroller = TreeScroller;
            AppLog.Write(
                $"tree drag: auto-scroll calls timer {_scroll.Timer}, drag-over {_scroll.Over}, query {_scroll.Query}; " +
                $"position from drag-over {_scroll.FromDragOver}, from cursor {_scroll.FromCursor}, last ({_scroll.X:F0},{_scroll.Y:F0}) " +
                $"in tree {Tree.ActualWidth:F0}x{Tree.ActualHeight:F0}; scroller " +
                (scroller is null ? "missing" : $"offset {scroller.VerticalOffset:F0} of {scroller.ScrollableHeight:F0}, viewport {scroller.ViewportHeight:F0}") +
                $"; in a scroll zone {_scroll.InZone}, scrolled {_scroll.Lines} line(s)");
        }
    }

    // Records every drag position over this control for the auto-scroll, and refuses the
    // drop once the pointer is outside the tree itself.
    private void OnSidebarPreviewDragOver(object sender, DragEventArgs e)
    {
        // IsDragging is static, so it is true during a drag started from any instance.
        if (!IsDragging) return;
        var p = e.GetPosition(Tree);
        _scroll.X = p.X;
        _scroll.Y = p.Y;
        // The timestamp lets AutoScrollTick judge whether this position is still fresh.
        _scroll.PosAt = System.Diagnostics.Stopwatch.GetTimestamp();
        // Inside the tree nothing is handled here, so the tree's own DragOver decides whether a
        // drop is allowed.
        if (p.Y < 0 || p.Y > Tree.ActualHeight || p.X < 0 || p.X > Tree.ActualWidth)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            HideAdorner();
            AutoScrollTick(ref _scroll.Over);
        }
    }

    /// <summary>
    /// Whether a drag started from the tree is in progress.
    /// </summary>
    internal static bool IsDragging { get; private set; }

    /// <summary>
    /// Dragged is the node to move, Parent and Index the position passed to MoveNode, and RowBounds
    /// (in tree coordinates) and Zone where the drop line is drawn.
    /// </summary>
    private sealed record DropTarget(TreeNode Dragged, Rect RowBounds, DropZone Zone, Folder Parent, int Index);

    /// <summary>
    /// Maps a drag event to a move, or null when nothing may be dropped there. DragOver and Drop
    /// both call it, so a drop does what the line showed.
    /// </summary>
    private DropTarget? Resolve(DragEventArgs e)
    {
        if (Vm is not { } vm) return null;
        // Data from another source, an id that does not parse, a node no longer in the index, or
        // the root itself is rejected.
        if (!e.Data.GetDataPresent(DragFormat) || e.Data.GetData(DragFormat) is not string s ||
            !Guid.TryParse(s, out var id) || vm.Index.Find(id) is not { } node ||
            node.Id == vm.Document.Root.Id) return null;

        // The row under the pointer, found from the element the event came from.
        var item = ItemUnder(e.OriginalSource);
        if (item?.DataContext is not TreeNodeViewModel target) return null;

        // The position is measured against the row part of the item's template, not the
        // whole item, which also spans its children.
        if (item.Template?.FindName("Row", item) is not FrameworkElement row || row.ActualHeight <= 0) return null;
        // Measured against the row, so the children below a folder do not stretch its zones.
        var p = e.GetPosition(row);
        var height = row.ActualHeight;
        // A point beyond the row, over the item's children area, is no target.
        if (p.Y < 0 || p.Y > height) return null;

        var over = target.Node;
        // A node dropped onto its own row does nothing.
        if (over.Id == node.Id) return null;

        Folder parent;
        int index;
        DropZone zone;

        // Example with a row 24 high: a folder takes Into for Y from 8 to 16; Y 20 on an expanded
        // folder with children means index 0 inside it; Y 5 means Before it in its own parent.
        if (over is Folder folder && p.Y >= height / 3 && p.Y <= height * 2 / 3)
        {
            parent = folder;
            // Into appends as the folder's last child.
            index = folder.Children.Count;
            zone = DropZone.Into;
        }
        else if (over is Folder f && p.Y > height / 2 && target.IsExpanded && f.Children.Count > 0)
        {
            // The lower part of an expanded folder with children means its first
            // position, which is where the line below the row visually points.
            parent = f;
            index = 0;
            zone = DropZone.After;
        }
        else
        {
            // A folder's top and bottom thirds, or a connection's halves, mean before
            // or after it in its own parent.
            zone = over switch
            {
                Folder => p.Y < height / 3 ? DropZone.Before : p.Y > height * 2 / 3 ? DropZone.After : DropZone.Into,
                _ => p.Y < height / 2 ? DropZone.Before : DropZone.After,
            };

            // A node with no parent in the index is taken as a child of the root.
            parent = vm.Index.ParentOf(over.Id) ?? vm.Document.Root;
            // Example: over a node at index 3, After gives index 4 and Before gives 3.
            index = parent.Children.IndexOf(over) + (zone == DropZone.After ? 1 : 0);
        }

        // A managed node, or a parent that refuses children, rejects the drop.
        if (vm.IsManaged(node) || !vm.AcceptsChildren(parent)) return null;

        // A folder cannot move into itself or a descendant of itself, and there is nothing
        // to do when the target position is where the node already is.
        if (node is Folder) for (Folder? walk = parent; walk is not null; walk = vm.Index.ParentOf(walk.Id))
        {
            if (walk.Id == node.Id) return null;
        }
        if (vm.Index.ParentOf(node.Id) == parent)
        {
            var from = parent.Children.IndexOf(node);
            // Example: a node at index 2 in that same parent gets null for index 2 or 3, because
            // both leave it where it is; the index is counted before the node is removed.
            if (index == from || index == from + 1) return null;
        }

        // The row's bounds in the tree's own coordinates, where the drop line is drawn.
        var rowBounds = row.TransformToAncestor(Tree).TransformBounds(new Rect(0, 0, row.ActualWidth, height));

        // RowBounds is taken from the row, so the line can be drawn without looking the container
        // up again.
        return new DropTarget(node, rowBounds, zone, parent, index);
    }

    private void Tree_DragOver(object sender, DragEventArgs e)
    {
        var target = Resolve(e);
        // Handled, so no other drop handling overrides the effect set here.
        e.Effects = target is not null ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;

        // Drag-over events drive the auto-scroll too.
        AutoScrollTick(ref _scroll.Over);

        if (target is null)
        {
            HideAdorner();
            return;
        }

        // Created the moment the pointer first enters a droppable row, so a drop
        // without any further movement - a dead-stopped pointer - still has a line
        // to finish on.
        if (_adorner is null)
        {
            // With no adorner layer nothing is drawn, and the drop itself still works.
            if (AdornerLayer.GetAdornerLayer(Tree) is { } layer)
            {
                _adorner = new DropAdorner(Tree);
                layer.Add(_adorner);
            }
        }
        // Set moves the line to the current row and zone on each drag-over.
        _adorner?.Set(target.RowBounds, target.Zone);
    }

    private void Tree_DragLeave(object sender, DragEventArgs e)
    {
        // Also fires when the pointer crosses from a folder onto its own expanded children.
        var p = e.GetPosition(Tree);
        // Hidden only when the pointer has really left the tree's bounds.
        if (p.X < 0 || p.Y < 0 || p.X > Tree.ActualWidth || p.Y > Tree.ActualHeight) HideAdorner();
    }

    private void Tree_Drop(object sender, DragEventArgs e)
    {
        // Resolved again from the drop event's own position, not reused from the last drag-over.
        var target = Resolve(e);
        HideAdorner();
        e.Handled = true;
        // The index is counted against the parent as it stands, including the dragged node itself
        // when the move stays in the same parent.
        if (target is not null && Vm is { } vm) vm.MoveNode(target.Dragged, target.Parent, target.Index);
    }

    private void HideAdorner()
    {
        if (_adorner is null) return;
        // Removed from the layer before the field is cleared, so the next drag-over creates a
        // fresh adorner.
        AdornerLayer.GetAdornerLayer(Tree)?.Remove(_adorner);
        _adorner = null;
    }

    /// <summary>
    /// Scrolls the tree one step when the drag position sits in a scroll zone. Called from
    /// the <see cref="DispatcherTimer"/> above, from the drag-over handlers and from each
    /// query-continue step of the drag, and rate-limited to one step per tick.
    /// </summary>
    private void AutoScrollTick(ref int calls)
    {
        // Counted per call source, so a large not-in-zone count can be read against
        // its source rather than against the total.
        calls++;
        // Calls made after the drag has ended are counted but do nothing.
        if (!IsDragging) return;
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        // The 5 ms of slack lets an early timer tick still step: a call 46 ms after the last step
        // passes the 45 ms limit, one at 40 ms does not.
        if (System.Diagnostics.Stopwatch.GetElapsedTime(_scroll.LastStep, now) < ScrollTick - TimeSpan.FromMilliseconds(5)) return;

        try
        {
            var scroller = TreeScroller;
            // No scroller or a hidden tree means there is nothing to scroll.
            if (scroller is null || !Tree.IsVisible) return;

            // The position a drag-over event reported is preferred while it is fresh;
            // otherwise the cursor is read.
            Point pos;
            if (_scroll.PosAt != 0 && System.Diagnostics.Stopwatch.GetElapsedTime(_scroll.PosAt, now) < DragPosFresh)
            {
                pos = new Point(_scroll.X, _scroll.Y);
                _scroll.FromDragOver++;
            }
            else if (GetCursorPos(out var cursor))
            {
                // The cursor is in screen pixels; it is converted to tree coordinates and stored
                // as the last position for the log.
                pos = Tree.PointFromScreen(new Point(cursor.X, cursor.Y));
                (_scroll.X, _scroll.Y) = (pos.X, pos.Y);
                _scroll.FromCursor++;
            }
            else
            {
                return;
            }

            // A pointer beside the tree does not scroll it.
            if (pos.X < 0 || pos.X > Tree.ActualWidth) return;

            // Step returns a signed count: negative scrolls up, positive scrolls down, its size is
            // the number of lines, and zero means outside the zones.
            int dir = EdgeScroll.Step(pos.Y, Tree.ActualHeight, 24, 16, 10);
            if (dir == 0) return;

            // The rate limit starts again only when a step is actually taken.
            _scroll.LastStep = now;
            _scroll.InZone++;

            var before = scroller.VerticalOffset;
            // One LineUp or LineDown for each unit of the step.
            for (var k = 0; k < Math.Abs(dir); k++) { if (dir < 0) scroller.LineUp(); else scroller.LineDown(); }

            // Counted only when the tree was not already at that end; the drop line is
            // hidden because its row has moved.
            if (dir < 0 ? before > 0 : before < scroller.ScrollableHeight)
            {
                _scroll.Lines += Math.Abs(dir);
                HideAdorner();
            }
        }
        catch (Exception ex)
        {
            // In the hot path: every move arrives here, so this must not be able to
            // throw back into a drop handler and wedge the drag.
            AppLog.Write($"tree drag auto-scroll failed: {ex.GetType().Name}");
        }
    }

    private void Delete(TreeNodeViewModel node)
    {
        _contextTarget = null;
        // Focus moves to the selection only when Delete reports true.
        if (Actions.Delete(new Batch<TreeNode>(node.Node))) FocusSelectedLater();
    }
}
