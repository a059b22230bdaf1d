/*
 * Drives a folder tab's entry list, mapping keyboard shortcuts, double-clicks, breadcrumb clicks
 * and context-menu commands onto the tab's view model and a ConnectionActions helper built for
 * that view model. Commands act on tree nodes resolved fresh from the row ids, so rows whose node
 * no longer resolves drop out. Menu commands use the selection captured when the menu opened, and
 * keyboard commands use the live selection. Each editing command snapshots the selection before it
 * runs, then restores it after a dispatcher pass so the rebuilt rows exist. Focus follows the new
 * selection only while the view is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using DirtyTS.Core.Model;
using DirtyTS.ViewModels;
using DirtyTS.Windows;

namespace DirtyTS.Views;

/// <summary>
/// A folder's content view shown in a tab: the entries beneath one folder, as a detail list with
/// a breadcrumb above it. Double-click an entry to open it (a folder navigates in place; 
/// a connection opens). Enter opens the selection — several to open as a group, as from the tree.
/// </summary>
public partial class FolderView : UserControl
{
	/// <summary>
	/// The current data context, and the source of Navigated events; null whenever the DataContext
	/// is not a FolderTabViewModel, and every handler returns early then.
	/// </summary>
	private FolderTabViewModel? _vm;
	/// <summary>
	/// Rebuilt whenever the view model changes, so commands always work on the current tab's tree.
	/// </summary>
	private ConnectionActions? _actions;
	/// <summary>
	/// Nodes captured in Menu_Opened for the menu's commands; emptied again by TakeMenuNodes on
	/// every menu click.
	/// </summary>
	private IReadOnlyList<TreeNode> _menuNodes = [];

	/// <summary>
	/// Win32 SetFocus gives the hosting window keyboard focus before WPF focuses a row inside it.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "SetFocus")]
	private static extern nint SetFocus(nint hWnd);

	public FolderView()
	{
		InitializeComponent();
		// Unsubscribing from the old view model first means a replaced tab's navigations no longer
		// reach this view. The window is looked up lazily by the lambda, because the view may not
		// be in a window yet when the context is set.
		DataContextChanged += (_, _) =>
		{
			if (_vm is not null)
				_vm.Navigated -= OnNavigated;
			_vm = DataContext as FolderTabViewModel;
			if (_vm is not null)
				_vm.Navigated += OnNavigated;
			_actions = _vm is null ? null : new ConnectionActions(
				_vm.Tree,
				() => Window.GetWindow(this));
		};
	}

	/// <summary>
	/// Focuses the view's content — the window is switching to this tab and needs where the
	/// keyboard lands. Gives the hosting window Win32 focus first, then focuses the selected row,
	/// else the first visible row. Falls back to the list itself.
	/// </summary>
	public void FocusContent()
	{
		if (!IsVisible)
			return;
		// Only calls SetFocus when the view has a live HwndSource with a non-zero handle;
		// otherwise WPF focus alone is attempted.
		if (PresentationSource.FromVisual(this) is HwndSource source
			&& source.Handle is var hwnd && hwnd != nint.Zero)
			SetFocus(hwnd);
		// focus a visible row, so the keyboard drives on from the current scroll position —
		// scrolling a fresh tab's list back to its top would be wrong, losing what the user
		// had scrolled to
		if (List.SelectedItem is FolderRowViewModel row)
		{
			FocusRow(row);
			return;
		}
		// Picks the first realized container whose top edge is not above the list's top. Rows that
		// are virtualized away have no container and are skipped.
		for (var i = 0; i < List.Items.Count; i++)
			if (List.ItemContainerGenerator.ContainerFromIndex(i) is ListViewItem item
				&& item.IsVisible
				&& item.TranslatePoint(new Point(0, 0), List).Y >= 0)
			{
				item.Focus();
				return;
			}
		List.Focus();
	}

	/// <summary>
	/// Scrolls a row into view and focuses it, waiting one layout pass where the row has no
	/// visual yet (BringIntoView and Focus need the container to exist).
	/// </summary>
	private void FocusRow(FolderRowViewModel? row)
	{
		// A null row, as from an empty folder, still leaves focus inside the list.
		if (row is null)
		{
			List.Focus();
			return;
		}
		List.ScrollIntoView(row);
		// ScrollIntoView only queues the scroll, so the container can still be missing. One forced
		// layout pass generates it; if it is still absent, the list itself takes focus.
		if (List.ItemContainerGenerator.ContainerFromItem(row) is not ListViewItem item)
		{
			List.UpdateLayout();
			item = List.ItemContainerGenerator.ContainerFromItem(row) as ListViewItem;
		}
		if (item is not null)
			item.Focus();
		else
			List.Focus();
	}

	/// <summary>
	/// Backspace or Alt+Up goes up one folder.
	/// </summary>
	private void View_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		// Alt+Up arrives as Key.System with the arrow in SystemKey. Backspace counts only without
		// modifiers, so shortcuts built on Backspace pass through. Being a preview handler on the
		// whole view, it runs before the list's own key handling.
		if (!(e.Key == Key.Back && Keyboard.Modifiers == ModifierKeys.None
			|| e.Key == Key.System && e.SystemKey == Key.Up && Keyboard.Modifiers == ModifierKeys.Alt) || _vm is null)
			return;
		e.Handled = true;
		_vm.GoUp();
	}

	/// <summary>After the tab (re)displays a folder, selects the entry the navigation asked
	/// for (else the first row) and focuses it while the view is visible.</summary>
	private void OnNavigated(Guid? select)
	{
		// Deferred to Loaded priority so the rebuilt Rows and their containers exist before
		// selecting. With select set to an id that is no longer present, the first row is chosen
		// instead, and an empty folder clears the selection.
		Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
		{
			if (_vm is null)
				return;
			var row = (select is { } id ? _vm.Rows.FirstOrDefault(r => r.Id == id) : null)
				?? _vm.Rows.FirstOrDefault();
			List.SelectedItems.Clear();
			if (row is not null)
				List.SelectedItem = row;
			if (IsVisible)
				FocusRow(row);
		});
	}

	private void Row_MouseDoubleClick(object sender, MouseButtonEventArgs e)
	{
		// Only a left double-click on a row activates it; other buttons keep their default
		// handling.
		if (e.ChangedButton == MouseButton.Left && sender is ListViewItem { DataContext: FolderRowViewModel row })
		{
			e.Handled = true;   // a double-click navigates/opens
			_vm?.Activate(row);
		}
	}

	// Enter opens the selection; F2/Delete edit/delete it; Ctrl+A selects every entry (Explorer).
	private void List_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (_vm is null)
			return;
		// Each helper returns whether it acted, and that value becomes e.Handled. An Enter on a
		// mixed or empty selection therefore still reaches the ListView.
		var mods = Keyboard.Modifiers;
		if (e.Key == Key.Enter && mods == ModifierKeys.None)
			e.Handled = Open(SelectedNodes());
		else if (e.Key == Key.F2 && mods == ModifierKeys.None)
			e.Handled = Edit(SelectedNodes());
		else if (e.Key == Key.Delete && mods == ModifierKeys.None)
			e.Handled = Delete(SelectedNodes());
		else if (e.Key == Key.A && mods == ModifierKeys.Control)
		{
			List.SelectAll();
			e.Handled = true;
		}
	}

	/// <summary>The selected entries in the tree's own addressing — fresh from the folder, so a
	/// node removed out from under an open folder view is simply absent — in display order, which
	/// is what the command helpers want for the status message and for opening a group.</summary>
	private List<TreeNode> SelectedNodes()
	{
		if (_vm is null)
			return [];
		// The set serves only as a membership test. Iterating _vm.Rows keeps display order rather
		// than the order in which rows were clicked.
		var selected = new HashSet<FolderRowViewModel>(List.SelectedItems.OfType<FolderRowViewModel>());
		// OfType drops any lookup result that is not a TreeNode, null included, so stale rows
		// vanish from the list.
		return _vm.Rows.Where(selected.Contains)
			.Select(r => _vm.Tree.Index.Find(r.Id))
			.OfType<TreeNode>().ToList();
	}

	// Windows selects the item under a right-click before the menu opens; ListView only selects
	// on left-click, so select here first — commands then act on that item, not a stale selection.
	private void List_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
	{
		// Right-clicks on the scrollbar or a column header leave the selection alone.
		if (IsInside<System.Windows.Controls.Primitives.ScrollBar>(e.OriginalSource)
			|| IsInside<GridViewColumnHeader>(e.OriginalSource))
			return;
		if (Find<ListViewItem>(e.OriginalSource) is { } item)
		{
			// Right-clicking an already selected row keeps a multi-selection, so the menu acts on
			// the whole group. An unselected row replaces the selection.
			if (!item.IsSelected)
			{
				List.SelectedItems.Clear();
				item.IsSelected = true;
			}
			item.Focus();   // keyboard commands follow the right-clicked item (mirrors the tree)
		}
		else
		{
			// A right-click on empty space clears the selection, so the menu shows only
			// folder-level commands: Open and its separator collapse because n is 0.
			List.SelectedItems.Clear();
			List.Focus();
		}
	}

	// Right-clicking a column header opens the table's own header menu — suppress our empty-area menu.
	private void List_ContextMenuOpening(object sender, ContextMenuEventArgs e)
	{
		if (IsInside<GridViewColumnHeader>(e.OriginalSource))
			e.Handled = true;
	}

	/// <summary>
	/// Shows/enables the menu from the selection: 1 folder → "Open folder view"; 1 connection or a
	/// group of them → "Open". Move to/Delete need a selection and are checked against managed
	/// entries. New connection/folder target this folder itself, so they stay available even with
	/// a selection. Forget host key applies to a single selected SSH connection.
	/// </summary>
	private void Menu_Opened(object sender, RoutedEventArgs e)
	{
		var nodes = SelectedNodes();
		_menuNodes = nodes;
		var n = nodes.Count;
		// Example: two connections selected gives n = 2 and allConnections true, so Open and Edit
		// are enabled while Duplicate is not. A folder plus a connection disables Open and Edit.
		var allConnections = n > 0 && nodes.All(node => node is Connection);
		OpenItem.Header = n == 1 && nodes[0] is Folder ? "Open folder view" : "Open";
		OpenItem.Visibility = OpenSeparator.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
		OpenItem.IsEnabled = n == 1 || allConnections;
		EditItem.IsEnabled = n == 1 || allConnections;
		DuplicateItem.IsEnabled = n == 1;
		// Each SetAllowed call passes whether the command applies to the selection, then the
		// managed or not-accepting condition checked for it.
		var managed = _vm?.Tree.AnyManaged(nodes) ?? false;
		ConnectionTreeView.SetAllowed(MoveToItem, n > 0, managed);
		ConnectionTreeView.SetAllowed(DeleteItem, n > 0, _vm?.Tree.AnyManagedWithin(nodes) ?? false);
		// New connection/folder in the tab's own folder, checked against whether it takes children.
		var accepts = _vm is null || _vm.Tree.AcceptsChildren(_vm.Folder);
		ConnectionTreeView.SetAllowed(NewConnectionItem, true, !accepts);
		ConnectionTreeView.SetAllowed(NewFolderItem, true, !accepts);
		// Forget host key acts on a single selected SSH connection.
		var single = n == 1 ? nodes[0] as Connection : null;
		// Non-SSH connections hide Forget host key entirely. An SSH connection shows it, enabled
		// only when the tree reports a trusted host key for it.
		var ssh = single?.Type == ConnectionType.Ssh ? single : null;
		ForgetHostKeyItem.Visibility = ssh is null ? Visibility.Collapsed : Visibility.Visible;
		ForgetHostKeyItem.IsEnabled = ssh is not null && (_vm?.Tree.HasTrustedHostKey(ssh) ?? false);
	}

	/// <summary>Takes the snapshot the menu was opened with (set at Opened) and clears it, so a
	/// follow-up key/right-click sees the live selection. Empty if the menu close beat Opened.</summary>
	private IReadOnlyList<TreeNode> TakeMenuNodes()
	{
		var nodes = _menuNodes;
		_menuNodes = [];
		return nodes;
	}

	private void Open_Click(object sender, RoutedEventArgs e) => Open(TakeMenuNodes());
	private void Edit_Click(object sender, RoutedEventArgs e) => Edit(TakeMenuNodes());
	private void Delete_Click(object sender, RoutedEventArgs e) => Delete(TakeMenuNodes());
	private void NewConnection_Click(object sender, RoutedEventArgs e)
	{
		// Called even though the nodes are unused, so the snapshot never outlives this click.
		TakeMenuNodes();
		if (_vm is null || _actions is null)
			return;
		var before = Snapshot();
		// The new entry goes into the tab's folder whatever is selected; RestoreSelectionLater
		// then selects it as the row that did not exist before.
		_actions.NewConnection(_vm.Folder);
		RestoreSelectionLater(before);
	}

	private void NewFolder_Click(object sender, RoutedEventArgs e)
	{
		TakeMenuNodes();
		if (_vm is null || _actions is null)
			return;
		var before = Snapshot();
		_actions.NewFolder(_vm.Folder);
		RestoreSelectionLater(before);
	}

	private void Duplicate_Click(object sender, RoutedEventArgs e)
	{
		var nodes = TakeMenuNodes();
		// The nodes are re-checked here because the snapshot can be empty when the menu closed
		// before Opened ran.
		if (nodes is not { Count: 1 } || _actions is null)
			return;
		var before = Snapshot();
		_actions.Duplicate(nodes[0]);
		RestoreSelectionLater(before);
	}
	private void MoveTo_Click(object sender, RoutedEventArgs e)
	{
		var nodes = TakeMenuNodes();
		if (nodes.Count == 0 || _actions is null)
			return;
		var before = Snapshot();
		_actions.MoveTo(nodes);
		RestoreSelectionLater(before);
	}

	private void ForgetHostKey_Click(object sender, RoutedEventArgs e)
	{
		var nodes = TakeMenuNodes();
		// The list pattern accepts exactly one SSH connection, matching the condition under which
		// the menu showed the item.
		if (nodes is not [Connection { Type: ConnectionType.Ssh } single] || _actions is null)
			return;
		var before = Snapshot();
		_actions.ForgetHostKey(single);
		RestoreSelectionLater(before);
	}

	private void ManageCredentials_Click(object sender, RoutedEventArgs e) { TakeMenuNodes(); _actions?.ManageCredentials(); }
	private void ImportSaved_Click(object sender, RoutedEventArgs e)
	{
		TakeMenuNodes();
		// Import goes through the main window's tree view rather than _actions. It does nothing
		// when the application or its WindowManager is not available in that form.
		if (Application.Current is App { WindowManager: { } windows })
			windows.Main.TreeView.ImportSaved(() => Window.GetWindow(this));
	}

	private void Export_Click(object sender, RoutedEventArgs e) { TakeMenuNodes(); _actions?.Export(); }
	private void Settings_Click(object sender, RoutedEventArgs e) { TakeMenuNodes(); _actions?.Settings(); }

	private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
	{
		TakeMenuNodes();
		try
		{
			// The directory is created first so Explorer always has a folder to open. The path is
			// quoted so spaces survive as a single argument.
			System.IO.Directory.CreateDirectory(Diagnostics.AppLog.Directory);
			var startInfo = new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{Diagnostics.AppLog.Directory}\"")
			{
				UseShellExecute = true
			};
			// The started process is disposed at once; the view does not track Explorer.
			System.Diagnostics.Process.Start(startInfo)?.Dispose();
		}
		catch (Exception ex)
		{
			// Only the exception type name is logged, not its message.
			Diagnostics.AppLog.Write($"opening the log folder failed: {ex.GetType().Name}");
		}
	}

	/// <summary>Opens the given entries: a single folder into the tab (in place); otherwise, when
	/// all are connections, the connections together. Returns false only when nothing ran
	/// (caller falls through, e.g. Enter on an empty tab).</summary>
	private bool Open(IReadOnlyList<TreeNode> nodes)
	{
		if (_vm is null || nodes.Count == 0)
			return false;
		// A single folder navigates within this tab. A single connection falls through to
		// OpenConnections with a one-element list.
		if (nodes is [Folder folder])
		{
			_vm.NavigateTo(folder.Id);
			return true;
		}
		if (!nodes.All(node => node is Connection))
			return false;
		_vm.OpenConnections(nodes.Select(node => node.Id).ToList());
		return true;
	}

	/// <summary>Edits the given entries, restoring the selection afterwards. Returns false when
	/// the edit did not run, so the caller falls through.</summary>
	private bool Edit(IReadOnlyList<TreeNode> nodes)
	{
		if (_actions is null || nodes.Count == 0)
			return false;
		var before = Snapshot();
		if (!_actions.Edit(nodes))
			return false;
		RestoreSelectionLater(before);
		return true;
	}

	/// <summary>Deletes the given entries, then selects the row that now sits where the first
	/// deleted one was. Returns false when there is nothing to delete, so the caller falls
	/// through.</summary>
	private bool Delete(IReadOnlyList<TreeNode> nodes)
	{
		if (_actions is null || nodes.Count == 0)
			return false;
		var before = Snapshot();
		_actions.Delete(nodes);
		RestoreSelectionLater(before);
		return true;
	}

	/// <summary>Captures the (possibly multi-)selection before a context-menu action's modal
	/// dialog takes focus away: the selected ids, every row's id, and the index of the first
	/// selected row.</summary>
	private SelectionSnapshot Snapshot()
	{
		// Without a view model the rows are empty, so FirstIndex stays -1 and nothing can be
		// restored by position.
		var rows = _vm?.Rows ?? new System.Collections.ObjectModel.ObservableCollection<FolderRowViewModel>();
		var selected = new HashSet<Guid>(List.SelectedItems.OfType<FolderRowViewModel>().Select(r => r.Id));
		var firstIndex = -1;
		for (var i = 0; i < rows.Count; i++)
			if (selected.Contains(rows[i].Id))
			{
				firstIndex = i;
				break;
			}
		// Before holds every row id present now; RestoreSelectionLater compares against it to spot
		// rows an action created.
		return new SelectionSnapshot(selected, rows.Select(r => r.Id).ToHashSet(), firstIndex);
	}

	/// <summary>
	/// After a context-menu action, restores the selection by row identity: the rows that are new
	/// since the snapshot, else the captured rows still present, else the row that now sits where
	/// the first captured one was. Deferred so the rebuilt list exists first; focus moves with the
	/// selection only while the window is active.
	/// </summary>
	private void RestoreSelectionLater(SelectionSnapshot before)
	{
		Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
		{
			if (_vm is null)
				return;
			try
			{
				var rows = _vm.Rows;
				// Choices are made in order: rows new since the snapshot (a created or duplicated
				// entry), then surviving selected rows (an edit or move within the folder), then a
				// position fallback.
				var restored = rows.Where(r => !before.Before.Contains(r.Id)).ToList();
				if (restored.Count == 0)
					restored = rows.Where(r => before.Selected.Contains(r.Id)).ToList();
				if (restored.Count == 0 && before.FirstIndex >= 0 && rows.Count > 0)
					restored = [rows[Math.Min(before.FirstIndex, rows.Count - 1)]];
				List.SelectedItems.Clear();
				foreach (var row in restored)
					List.SelectedItems.Add(row);
				// Focus moves only in an active window, so an action finishing while the user is
				// elsewhere does not pull focus back.
				if (IsVisible && Window.GetWindow(this) is { IsActive: true })
				{
					if (restored.Count > 0)
						FocusRow(restored[0]);
					else
						FocusContent();
				}
			}
			catch (InvalidOperationException ex)
			{
				Diagnostics.AppLog.Write($"restoring the folder view selection failed: {ex.GetType().Name}");
			}
		});
	}

	/// <summary>Navigates to the clicked breadcrumb folder, selecting the folder it came from
	/// (the next segment) when there is one.</summary>
	private void Crumb_Click(object sender, RoutedEventArgs e)
	{
		if (_vm is null || sender is not FrameworkElement { DataContext: BreadcrumbSegment segment })
			return;
		var index = _vm.Breadcrumb.IndexOf(segment);
		// Example: for the breadcrumb Root > A > B, clicking A (index 1) selects B's folder in A's
		// listing. Clicking the last segment, or one no longer in the list, selects nothing
		// specific, so OnNavigated falls back to the first row.
		Guid? select = index < 0 || index + 1 >= _vm.Breadcrumb.Count
			? null
			: _vm.Breadcrumb[index + 1].FolderId;
		_vm.NavigateTo(segment.FolderId, select);
	}

	/// <summary>Whether the walk up from a preview event's source passes a T — the list-level
	/// sources the context menu keeps its own defaults for (scrollbar, column header).</summary>
	private static bool IsInside<T>(object source) where T : DependencyObject =>
		Find<T>(source) is not null;

	/// <summary>
	/// Selected holds the ids selected at capture, Before holds every row id at capture, and
	/// FirstIndex is the display index of the first selected row, or -1 when nothing was selected.
	/// </summary>
	private sealed record SelectionSnapshot(
		HashSet<Guid> Selected, HashSet<Guid> Before, int FirstIndex);
}
