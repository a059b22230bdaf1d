/*
 * Hosts one top-level window: an optional connection tree, the shell's tab strip and session area,
 * and a banner above them. The constructor routes the shell's credential and error callbacks to
 * dialogs owned by this window. Banner state lives in paired text and dismissed-text fields, and
 * every change goes through UpdateBanner, which rebuilds the whole line. Snapshot and ApplyBounds
 * convert between WPF's device-independent units and the saved pixel rect, and _lastShownState
 * lets a window minimized from maximized be saved as maximized. Keyboard shortcuts come in through
 * ExecuteShortcut.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using DirtyTS.ViewModels;
using DirtyTS.Windows;
using DirtyTS.Core.Input;
using DirtyTS.Diagnostics;
using DirtyTS.Core.Tabs;
using DirtyTS.Core.Workspace;
using WindowState = System.Windows.WindowState;

namespace DirtyTS.Views;

/// <summary>The top window's view: startup banner, the tree and the tab strip.</summary>
public partial class MainWindow : Window
{
    private readonly string? _startupDetails;
    private string? _startupBanner;
    /// <summary>
    /// Each dismissed field holds the text that was showing when the user dismissed the banner.
    /// That same text stays hidden, and a different text shows again.
    /// </summary>
    private string? _backupBanner, _dismissedBackupBanner;
    private string? _dataFolderBanner, _dismissedDataFolderBanner;
    private string? _updatedToVersion;
    /// <summary>
    /// The last state other than Minimized; it starts as Normal. BringToFront and Snapshot use it
    /// to tell what a minimized window was before.
    /// </summary>
    private WindowState _lastShownState;

    /// <summary>
    /// Win32 SetFocus gives keyboard focus to a window handle directly, bypassing WPF's focus
    /// tracking.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetFocus")]
    private static extern nint SetFocus(nint hWnd);

    /// <summary>A window with the connection tree (when one is given) and the shell's tabs; asks for
    /// credentials and shows errors on the shell's behalf.</summary>
    public MainWindow(ConnectionTreeViewModel? tree, ShellViewModel shell, string? bannerText = null, string? startupDetails = null)
    {
        _startupDetails = startupDetails;
        InitializeComponent();
        // The version the app is actually running, shown in the title bar.
        Title = $"DirtyTS {AppVersion.Current}";

        Shell = shell;
        // The connection tree is optional; without one the tabs take the whole width.
        ShowTree = tree != null;
        if (tree != null)
            TreeView.DataContext = tree;
        else
            HideTree();

        TabStrip.DataContext = shell;
        // Sessions, the TabStrip binding and both callbacks all use the same shell instance that
        // Shell exposes.
        Sessions.Attach(shell);
        // The shell calls these delegates; they show the dialogs with this window as owner, so the
        // prompts stay in front of it.
        shell.PromptForCredentials = request => PasswordPromptDialog.Ask(this, request);
        shell.ShowError = message => MessageBox.Show(this, message, "DirtyTS", MessageBoxButton.OK, MessageBoxImage.Warning);
        _startupBanner = bannerText;
        // Runs once here so that a banner passed in at construction is visible before the window
        // first shows.
        UpdateBanner();
    }

    // Dismissible banner texts; a text other than the dismissed one shows again.
    public void SetBackupBanner(string? text) { _backupBanner = text; if (text != _dismissedBackupBanner) _dismissedBackupBanner = null; UpdateBanner(); }
    public void SetDataFolderBanner(string? text) { _dataFolderBanner = text; if (text != _dismissedDataFolderBanner) _dismissedDataFolderBanner = null; UpdateBanner(); }
    /// <summary>
    /// The update note has no dismissed memory; each call shows it again, even after a dismiss.
    /// </summary>
    public void SetUpdateBanner(string version) { _updatedToVersion = version; UpdateBanner(); }

    /// <summary>Shows the update status line in the footer; a window that never gets one shows no footer.</summary>
    public void SetUpdateStatus(string text) { UpdateFooter.Text = text; UpdateFooter.Visibility = Visibility.Visible; }

    /// <summary>Joins the startup, data-folder and backup messages that aren't dismissed into one line,
    /// followed by the "app was updated" note with a clickable "What's new" link. The banner shows only
    /// when there is something to show.</summary>
    private void UpdateBanner()
    {
        // Example: startup "A", data folder "C", backup "B" where "B" was dismissed, gives the
        // line "A C".
        var visibleBackup = _backupBanner != null && _backupBanner != _dismissedBackupBanner ? _backupBanner : null;
        var visibleDataFolder = _dataFolderBanner != null && _dataFolderBanner != _dismissedDataFolderBanner ? _dataFolderBanner : null;
        var parts = new[] { _startupBanner, visibleDataFolder, visibleBackup }.Where(p => p != null).ToList();
        BannerText.Inlines.Clear();
        if (parts.Count > 0)
            BannerText.Inlines.Add(new Run(string.Join(" ", parts)));
        if (_updatedToVersion is { } updatedTo)
        {
            // The "What's new" part at the end of the text becomes a link to the release notes.
            var text = DirtyTS.Core.Updates.UpdateBanner.Text(updatedTo);
            const string linkLabel = "What's new";
            // When the text ends with the label, the label is cut off and the Hyperlink re-adds
            // it. Otherwise the whole text is kept plus a space, and the link follows it. For
            // example, "Updated. What's new" becomes the plain part "Updated. " followed by the
            // link.
            var plainPart = text.EndsWith(linkLabel, StringComparison.Ordinal) ? text[..^linkLabel.Length] : text + " ";
            // The leading space separates the update note from the joined messages, and is added
            // only when there are some.
            BannerText.Inlines.Add(new Run((parts.Count > 0 ? " " : "") + plainPart));
            var url = DirtyTS.Core.Updates.UpdateBanner.NotesUrl;
            var link = new Hyperlink(new Run(linkLabel))
            {
                Foreground = BannerText.Foreground,
                ToolTip = url,
            };
            link.Click += (_, _) => OpenInBrowser(url);
            BannerText.Inlines.Add(link);
        }

        // The banner stays collapsed only when there are no visible messages and no update note.
        Banner.Visibility = parts.Count > 0 || _updatedToVersion != null ? Visibility.Visible : Visibility.Collapsed;
        // "details" only makes sense for the startup message, the one that may carry more to show.
        BannerDetails.Visibility = _startupBanner != null && _startupDetails != null ? Visibility.Visible : Visibility.Collapsed;
        // "Save" goes with the data-folder message while connections wait for the folder.
        BannerSave.Visibility = visibleDataFolder != null && TreeView.DataContext is ConnectionTreeViewModel { DataFolder.ConnectionsUnsaved: true }
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The shell whose tabs this window renders.</summary>
    public ShellViewModel Shell { get; }

    /// <summary>Whether this window has the connection tree on its left.</summary>
    public bool ShowTree { get; }

    /// <summary>Hides the tree and its splitter and zeroes their columns, so the sessions span the whole
    /// width.</summary>
    private void HideTree()
    {
        TreeView.Visibility = Visibility.Collapsed;
        TreeSplitter.Visibility = Visibility.Collapsed;
        // MinWidth must be cleared first; otherwise the column keeps its minimum width of 160 and
        // Width 0 would have no effect.
        TreeColumn.MinWidth = 0;
        TreeColumn.Width = new GridLength(0);
        SplitterColumn.Width = new GridLength(0);
    }

    /// <summary>The tab strip.</summary>
    internal System.Windows.Controls.ItemsControl Strip => TabStrip;

    /// <summary>This window's session area.</summary>
    internal SessionArea SessionArea => Sessions;

    /// <summary>Raised as the window closes, before its shell shuts down.</summary>
    public event Action<MainWindow>? ClosingSessions;

    /// <summary>Shows the startup message's details. Does nothing until the window is loaded, since a
    /// message box needs a visible owner.</summary>
    public void ShowStartupDetails()
    {
        // Returns quietly when there are no details, which happens when the constructor got none.
        if (_startupDetails == null || !IsLoaded)
            return;

        // Activate brings the window forward first, so the message box doesn't open behind other
        // windows.
        Activate();
        MessageBox.Show(this, _startupDetails, "DirtyTS", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Focuses the shell's active folder tab now if this window is active, otherwise the next
    /// time it is activated.</summary>
    public void FocusRestoredFolderTabWhenActive()
    {
        if (IsActive)
        {
            Shell.FocusActiveFolderTab();
            return;
        }

        // The handler is declared null first so the lambda can refer to itself. It unsubscribes on
        // first run, so focus is moved only on the next activation, not on every one.
        EventHandler? onActivated = null;
        onActivated = (_, _) =>
        {
            Activated -= onActivated!;
            Shell.FocusActiveFolderTab();
        };
        Activated += onActivated;
    }

    /// <summary>Restores the window from minimized to the state it was last shown in, not always Normal,
    /// then brings it forward.</summary>
    public void BringToFront()
    {
        // Returning to _lastShownState brings a window minimized from maximized back maximized.
        if (WindowState == WindowState.Minimized)
            WindowState = _lastShownState;
        Activate();
    }

    /// <summary>This window's bounds and state, in the shared coordinate frame, for the session to save.
    /// The bounds are always the normal (unmaximized) ones, read from the OS's placement record; when
    /// that is unavailable, WPF's restore bounds or current bounds are scaled by the window's DPI.</summary>
    public WindowSnapshot Snapshot(bool isMain)
    {
        ScreenRect bounds;
        var hwnd = new WindowInteropHelper(this).Handle;
        // A zero-sized or missing rect is treated as unavailable, and the WPF fallback is used
        // instead.
        if (NativeScreens.GetNormalRect(hwnd) is { } n && n.Width > 0 && n.Height > 0)
        {
            bounds = ScreenMath.ToRect(n);   // the OS's own record of the size/position used when restored
        }
        else
        {
            // While maximized or minimized, Left, Top and Width describe the current state, not
            // the normal one, so RestoreBounds is used. Before layout ActualWidth is 0, so the
            // fallback is Width.
            var placement = WindowState != WindowState.Normal && !RestoreBounds.IsEmpty
                ? RestoreBounds
                : new Rect(Left, Top,
                    ActualWidth > 0 ? ActualWidth : Width,
                    ActualHeight > 0 ? ActualHeight : Height);
            // DIPs become pixels by multiplying with the X scale, which is used for both axes. At
            // 150%, Left 100 and Width 800 become 150 and 1200.
            var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
            bounds = new ScreenRect(placement.Left * scale, placement.Top * scale, placement.Width * scale, placement.Height * scale);
        }
        // A window minimized from maximized is saved as maximized, so that it comes back
        // maximized.
        var maximized = WindowState == WindowState.Maximized ||
                        (WindowState == WindowState.Minimized && _lastShownState == WindowState.Maximized);
        // Saves the tab node ids in strip order, plus the active tab's id, or null when no tab is
        // active.
        return new WindowSnapshot(isMain, bounds, maximized,
            Shell.Tabs.Select(t => t.NodeId).ToList(), Shell.Active?.NodeId);
    }

    /// <summary>Applies a window's saved bounds and whether it is maximized, and applies them once more
    /// after the window has loaded.</summary>
    public void ApplyBounds(ScreenRect bounds, bool maximized)
    {
        // This reverses Snapshot: pixels are divided by the current DPI scale, so a width of 1200
        // px at 1.5 becomes 800 DIPs. The result is then clamped up to MinWidth and MinHeight.
        var px = ScreenMath.ToPixels(bounds);
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = px.Left / scale;
        Top = px.Top / scale;
        Width = Math.Max(MinWidth, px.Width / scale);
        Height = Math.Max(MinHeight, px.Height / scale);

        // EnsureHandle creates the native window before it is shown, so the native calls below
        // have a handle to work on.
        var hwnd = new WindowInteropHelper(this).EnsureHandle();
        // Set the OS's own normal (restored) rect up front, so the size the window is later restored to
        // is already the saved one.
        NativeScreens.SetRect(hwnd, px);
        if (maximized)
            WindowState = WindowState.Maximized;

        // ContextIdle after Loaded runs once layout and any DPI change on showing have settled,
        // which may have moved or resized the window.
        Loaded += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
        {
            if (maximized)
            {
                // If the window is still maximized, the saved rect is set again together with the
                // maximized flag, so that un-maximizing restores it.
                if (WindowState == WindowState.Maximized)
                    NativeScreens.SetPlacement(hwnd, px, true);
                return;
            }

            // Re-apply the bounds only for a normal window whose restored rect drifted from the saved one.
            if (WindowState != WindowState.Normal)
                return;
            // A null result also counts as drift, and the saved rect is applied again.
            var current = NativeScreens.GetNormalRect(hwnd);
            if (current is null || current.Value != px)
                NativeScreens.SetRect(hwnd, px);
        });
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Minimized is never recorded, which keeps _lastShownState on the state to return to.
        if (WindowState != WindowState.Minimized)
            _lastShownState = WindowState;
        // The shell is told whether the window is shown after every change, including restores
        // from minimized.
        Shell.SetWindowShown(WindowState != WindowState.Minimized);
    }

    internal void ExecuteShortcut(AppCommand command)
    {
        // Commands other than these four are ignored.
        switch (command)
        {
            case AppCommand.NextTab:
                SwitchTab(1);
                return;
            case AppCommand.PreviousTab:
                SwitchTab(-1);
                return;
            case AppCommand.CloseTab:
                // With no active tab, CloseTab does nothing.
                if (Shell.Active is { } active)
                    Shell.Close(active);
                return;
            case AppCommand.FocusFilter:
                FocusFilter();
                return;
        }
    }

    private void SwitchTab(int direction)
    {
        var tabs = Shell.Tabs;
        var active = Shell.Active;
        // TabCycle.Step gets the current index (-1 when there is no active tab), the tab count and
        // the direction. A negative result means there is no tab to move to.
        var index = TabCycle.Step(active != null ? tabs.IndexOf(active) : -1, tabs.Count, direction);
        if (index < 0)
            return;

        var tab = tabs[index];
        Shell.ActivateByUser(tab);
        // Input priority lets the activation settle first. The guard drops the focus move if
        // another tab became active or the window lost activation in the meantime.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            if (Shell.Active != tab || !IsActive)
                return;
            if (tab.View.IsVisible)
            {
                tab.FocusContent();
                return;
            }
            // A tab whose view isn't visible can't take focus, so the window itself takes keyboard
            // focus and keys stay in this window.
            FocusThisWindow();
        });
    }

    /// <summary>Brings the window forward and puts keyboard focus in the tree's filter, retrying once
    /// input has been processed if the filter can't take focus yet.</summary>
    public void FocusFilter()
    {
        // A window without a tree has no filter, so it isn't brought forward either.
        if (!ShowTree)
            return;

        BringToFront();
        FocusThisWindow();
        if (TreeView.FocusFilter())
            return;
        // A single retry at Input priority; its result is ignored.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => TreeView.FocusFilter());
    }

    private void FocusThisWindow()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // The handle is zero until the native window exists, and then there is nothing to focus.
        if (hwnd != IntPtr.Zero)
            SetFocus(hwnd);
    }

    private static void OpenInBrowser(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with the default handler. The returned
            // process object is disposed at once because it isn't needed.
            var info = new ProcessStartInfo(url) { UseShellExecute = true };
            Process.Start(info)?.Dispose();
        }
        catch (Exception ex)
        {
            // A failure is only logged; the user sees nothing.
            AppLog.Write("opening the release notes failed: " + AppLog.Describe(ex));
        }
    }

    private void BannerDetails_Click(object sender, RoutedEventArgs e) => ShowStartupDetails();

    /// <summary>Writes the connections the data folder didn't take; says so when it still can't.</summary>
    private void BannerSave_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current is App app && !app.SaveUnsavedConnections())
            MessageBox.Show(this, "The data folder still can't take connections.json. Your connections are kept in memory; try again once the folder is back.",
                "DirtyTS", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void BannerDismiss_Click(object sender, RoutedEventArgs e)
    {
        // The startup and update notes are gone for good in this window. Backup and data-folder
        // texts are only marked dismissed, so a new text from their setters shows again.
        _startupBanner = null;
        _updatedToVersion = null;
        _dismissedBackupBanner = _backupBanner;
        _dismissedDataFolderBanner = _dataFolderBanner;
        UpdateBanner();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // base.OnClosing raises Closing first, so its handlers can veto the close before sessions
        // are touched.
        base.OnClosing(e);
        if (e.Cancel) return;   // the close was vetoed — nothing has changed yet
        // Listeners run before Shell.Shutdown, while the shell's tabs still exist.
        ClosingSessions?.Invoke(this);
        Shell.Shutdown();
    }
}
