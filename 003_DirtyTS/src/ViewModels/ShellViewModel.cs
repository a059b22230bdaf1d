/*
 * Manages one window's tab strip. It turns connections and folders from the shared tree into tabs,
 * and resolves credentials (or asks for them) before a session host is built. Opening, restoring,
 * duplicating and attaching a tab all end in Activate, which hides the previous session and shows
 * the new one only while the window is shown; SetWindowShown re-applies that rule when the
 * window's visibility changes. Tree edits reach every session tab through OnTreeChanged and
 * Refresh, which re-read the connection, font and credential. Closing removes a tab at once but
 * finishes its session asynchronously, parking it in _closing so Shutdown can still dispose it;
 * the tree's open dot is cleared only when no window holds the connection.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using DirtyTS.Core.Input;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Sessions;
using DirtyTS.Core.Storage;
using DirtyTS.Core.Tabs;
using DirtyTS.Core.Terminal;
using DirtyTS.Core.Util;
using DirtyTS.Diagnostics;
using DirtyTS.Sessions;

namespace DirtyTS.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Shared by every sibling shell: its events drive opening and refreshing, and its Index,
    /// Document, Vault and DataRoot feed credential and font resolution.
    /// </summary>
    private readonly ConnectionTreeViewModel _tree;
    private readonly SessionHostFactory _factory;
    private readonly AppSettings _settings;
    private readonly TimeProvider _time;
    /// <summary>
    /// False for shells made by CreateSibling; it decides whether the constructor subscribes to the
    /// tree's open requests and whether Shutdown unsubscribes from them.
    /// </summary>
    private readonly bool _opensFromTree;

    /// <summary>
    /// Holds both session tabs (TabViewModel) and folder workspace tabs (FolderTabViewModel), which
    /// is why most lookups filter with OfType.
    /// </summary>
    public ObservableCollection<TabItem> Tabs { get; } = [];

    /// <summary>
    /// Only Activate assigns a new tab here, and Activate ignores items not in Tabs; Detach, Close
    /// and Shutdown set it to null.
    /// </summary>
    [ObservableProperty]
    private TabItem? _active;

    /// <summary>
    /// The default returns null, which every caller treats as a cancelled prompt, so any open that
    /// needs credentials opens nothing until the view supplies a real dialog.
    /// </summary>
    public Func<CredentialPromptRequest, CredentialPromptResult?> PromptForCredentials { get; set; } = _ => null;
    public Action<string> ShowError { get; set; } = _ => { };

    /// <summary>
    /// Session tabs already removed from Tabs whose CloseAsync has not finished yet; Shutdown
    /// disposes these as well as the live tabs.
    /// </summary>
    private readonly HashSet<TabViewModel> _closing = new HashSet<TabViewModel>();

    /// <summary>
    /// Tabs that already have a deferred connect queued by ActivateByUser; HashSet.Add returning
    /// false stops a second queued prompt for the same tab.
    /// </summary>
    private readonly HashSet<TabViewModel> _prompting = new HashSet<TabViewModel>();

    // Whether the window is on screen, mirrored onto each tab.
    private bool _windowShown = true;

    /// <summary>
    /// Every shell subscribes to tree Changed, but only a tree-opening shell subscribes to
    /// OpenRequested and OpenFolderRequested; Shutdown removes exactly the same handlers.
    /// </summary>
    public ShellViewModel(ConnectionTreeViewModel tree, SessionHostFactory factory, AppSettings settings,
        TimeProvider? time = null, bool opensFromTree = true)
    {
        _tree = tree;
        _factory = factory;
        _settings = settings;
        _time = time ?? TimeProvider.System;
        _opensFromTree = opensFromTree;
        if (opensFromTree)
        {
            // Only the shell that shares the tree subscribes; a twin's tabs are never pushed into.
            _tree.OpenRequested += Open;
            _tree.OpenFolderRequested += OpenFolder;
        }
        _tree.Changed += OnTreeChanged;
    }

    /// <summary>
    /// A second workspace for another window: its own tabs, sharing the tree and the connection factory.
    /// It never opens from a tree double-click.
    /// </summary>
    public ShellViewModel CreateSibling() => new(_tree, _factory, _settings, _time, opensFromTree: false);

    public event Action<ISessionHost>? HostAdded;
    public event Action<ISessionHost>? HostRemoved;

    /// <summary>A workspace tab that isn't a session has gained its view.</summary>
    public event Action<TabItem>? ViewAdded;

    /// <summary>A workspace tab that isn't a session has closed and disposed its view.</summary>
    public event Action<TabItem>? ViewRemoved;

    /// <summary>
    /// Focuses the window that already has <paramref name="connectionId"/> open; true when one did.
    /// </summary>
    public Func<Guid, bool>? ActivateElsewhere { get; set; }

    /// <summary>Whether any other window has the connection open (so its tree shows the open dot).</summary>
    public Func<Guid, bool>? IsOpenElsewhere { get; set; }

    /// <summary>The user dragged a tab out of the strip; hand it to the window's manager to hand off.</summary>
    public event Action<TabItem>? PullOutRequested;

    /// <summary>A keystroke crossed the edge of the tabs; the window's view routes it.</summary>
    public event Action<AppCommand>? CommandRequested;

    /// <summary>Every tab has closed; the host window should close.</summary>
    public event Action? Emptied;

    /// <summary>
    /// Checks run in order: a tab already open here is raised; otherwise another window is asked to
    /// raise its copy; only then are credentials resolved. A cancelled prompt or an unsupported
    /// type returns before the tree is touched.
    /// </summary>
    public void Open(Connection c)
    {
        var existing = Tabs.OfType<TabViewModel>().FirstOrDefault(t => t.Connection.Id == c.Id);
        if (existing is not null) { ActivateByUser(existing); return; }

        // A connection open in another window is raised there instead.
        if (ActivateElsewhere?.Invoke(c.Id) == true) return;

        var cred = ResolveCredential(c);
        PromptedCredential? prompted = null;
        if (NeedsPrompt(c, cred))
        {
            prompted = Prompt(c, cred.Username);
            if (prompted is null) return;
            // Resolved again after the prompt, because Prompt may just have saved the entered
            // credential into the tree; Choose then picks between that and what was typed.
            cred = CredentialPrecedence.Choose(ResolveCredential(c), prompted).Item1;
        }

        var tab = CreateTab(c, cred);
        if (tab is null) return;
        tab.Prompted = prompted;
        // The tab joins Tabs before Activate, which ignores items not in Tabs.
        Tabs.Add(tab);
        _tree.SetOpen(c.Id, true);
        Activate(tab);
    }

    /// <summary>
    /// Opens several connections at once — a multi-selection's right-click "Connect". One tab
    /// per connection; already-open ones are just raised when nothing new opened.
    /// The credential prompt, if any, applies to each connection that needs one.
    /// </summary>
    public void OpenMany(IReadOnlyList<Connection> connections)
    {
        // A single selection goes through Open, so it behaves like a double-click, including
        // ActivateElsewhere for a copy in another window.
        if (connections.Count == 1) { Open(connections[0]); return; }

        // Only the last opened, last already-open and last open-elsewhere connections are kept.
        // opensHere becomes true as soon as one connection was meant to open here, even if its
        // prompt was then cancelled. Example: A is already open here, and B is new but its prompt
        // is cancelled; opened stays null and opensHere is true, so nothing is raised.
        TabViewModel? opened = null, raised = null;
        Guid? elsewhere = null;         // openable, but another window has it — never two copies
        bool opensHere = false;
        foreach (var c in connections)
        {
            // A selection can outlive its nodes; deleted ones are skipped.
            if (_tree.Index.Find(c.Id) is not Connection live) continue;
            var existing = Tabs.OfType<TabViewModel>().FirstOrDefault(t => t.Connection.Id == live.Id);
            if (existing is not null) { raised = existing; continue; }
            // Unlike Open, this only asks whether another window has the connection; the fallback
            // at the end raises that window.
            if (IsOpenElsewhere?.Invoke(live.Id) == true)
            { elsewhere = live.Id; continue; }
            opensHere = true;
            var cred = ResolveCredential(live);
            PromptedCredential? prompted = null;
            if (NeedsPrompt(live, cred))
            {
                prompted = Prompt(live, cred.Username);
                if (prompted is null) continue;
                cred = CredentialPrecedence.Choose(ResolveCredential(live), prompted).Item1;
            }
            var tab = CreateTab(live, cred);
            if (tab is null) continue;
            tab.Prompted = prompted;
            Tabs.Add(tab);
            _tree.SetOpen(live.Id, true);
            opened = tab;
        }
        // A new tab wins. An existing tab here, or failing that one elsewhere, is raised only when
        // nothing in the selection was meant to open here.
        if (opened is not null) Activate(opened);
        else if (!opensHere && raised is not null) ActivateByUser(raised);
        else if (!opensHere && elsewhere is { } there) ActivateElsewhere?.Invoke(there);
    }

    /// <summary>
    /// Each folder has at most one workspace tab across all windows. ViewAdded is raised before the
    /// tab joins Tabs, and focus is given later, after the strip has updated.
    /// </summary>
    public void OpenFolder(Folder f)
    {
        if (ActivateExistingFolder(f.Id)) return;
        var tab = new FolderTabViewModel(this, _tree, f) { WindowShown = _windowShown };
        ViewAdded?.Invoke(tab);
        Tabs.Add(tab);
        Activate(tab);
        FocusFolderTabLater(tab);
    }

    /// <summary>
    /// Raises or focuses <paramref name="folderId"/> when its workspace already exists, in this
    /// window or another one.
    /// </summary>
    internal bool ActivateExistingFolder(Guid folderId, TabItem? except = null)
    {
        // except leaves one given tab out of the match.
        var existing = Tabs.OfType<FolderTabViewModel>()
            .FirstOrDefault(t => t.NodeId == folderId && t != except);
        if (existing is not null) { ActivateByUser(existing); return true; }
        return ActivateElsewhere?.Invoke(folderId) == true;
    }

    /// <summary>
    /// Queued at Background priority, so focus is attempted only after pending dispatcher work.
    /// Each check repeats because the state may have changed while the call was queued: the tab
    /// must still be active and in this shell, and its view and window must be visible and active.
    /// With no Application, nothing happens.
    /// </summary>
    private void FocusFolderTabLater(FolderTabViewModel tab) =>
        Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            () =>
            {
                if (!ReferenceEquals(Active, tab) || !Tabs.Contains(tab) || !tab.View.IsVisible) return;
                if (Window.GetWindow(tab.View)?.IsActive != true) return;
                tab.FocusContent();
            });

    internal void FocusActiveFolderTab()
    {
        if (Active is FolderTabViewModel folder) FocusFolderTabLater(folder);
    }

    /// <summary>
    /// Used after a removal, so a folder tab that becomes active also regains focus.
    /// </summary>
    private void ActivateNeighbour(TabItem next)
    {
        Activate(next);
        if (next is FolderTabViewModel folder) FocusFolderTabLater(folder);
    }

    /// <summary>
    /// Restores a session's remembered tabs at startup, in their remembered order, and activates the
    /// one the user had open. Nodes already open here or in another window are skipped.
    /// </summary>
    public void RestoreTabs(IEnumerable<TreeNode> nodes, Guid? activeId)
    {
        // Nodes are restored in the order given. Any node already open here or in another window
        // is skipped, so the same connection never opens twice.
        foreach (var node in nodes)
        {
            if (Tabs.Any(t => t.NodeId == node.Id)) continue;
            if (IsOpenElsewhere?.Invoke(node.Id) == true) continue;
            switch (node)
            {
                case Folder f:
                    var folderTab = new FolderTabViewModel(this, _tree, f) { WindowShown = _windowShown };
                    ViewAdded?.Invoke(folderTab);
                    Tabs.Add(folderTab);
                    break;

                case Connection c:
                    var cred = ResolveCredential(c);
                    // No prompt at startup: a tab that needs one waits for credentials.
                    var tab = CreateTab(c, cred, NeedsPrompt(c, cred));
                    if (tab is null) continue;
                    Tabs.Add(tab);
                    _tree.SetOpen(c.Id, true);
                    break;
            }
        }

        // A null or no-longer-present activeId falls back to the first tab; if no tab was
        // restored, nothing is activated.
        var first = Tabs.FirstOrDefault(t => t.NodeId == activeId) ?? Tabs.FirstOrDefault();
        if (first is null) return;
        Activate(first);
    }

    /// <summary>
    /// Fallback when resolution throws: there is no username or password, so NeedsPrompt is true
    /// for network types. The RDP domain and the SSH key path (resolved against DataRoot) are kept.
    /// </summary>
    private ResolvedCredential ResolveCredential(Connection c)
        => TryResolveCredential(c) ?? new ResolvedCredential(null, null,
            c.Type == ConnectionType.Rdp ? c.Rdp.Domain : null,
            c.Type == ConnectionType.Ssh ? KeyPaths.Resolve(c.Ssh.PrivateKeyPath, _tree.DataRoot) : null,
            null);

    /// <summary>
    /// The resolver touches the tree and a file on disk, so a corrupt document or unreadable
    /// secret must not escape an event handler (that would terminate the app).
    /// </summary>
    private ResolvedCredential? TryResolveCredential(Connection c)
    {
        // Failures are logged by exception type name only, so no credential detail reaches the
        // log.
        try { return CredentialResolver.Resolve(c, _tree.Document, _tree.Index, _tree.Vault, _tree.DataRoot); }
        catch (Exception ex) { AppLog.Write("credential lookup failed: " + ex.GetType().Name); return null; }
    }

    /// <summary>
    /// Re-reads a session tab after a tree edit. The connection instance is swapped, then the font
    /// is applied, then the credential is re-chosen, and the tab keeps its current state when any
    /// step cannot proceed.
    /// </summary>
    private void Refresh(TabViewModel t)
    {
        if (_tree.IsSettling) return;                        // the edit isn't committed yet
        var c = _tree.Index.Find(t.Connection.Id) as Connection;
        // A deleted connection, or one whose type changed, leaves the tab exactly as it was.
        if (c is null || c.Type != t.Connection.Type) return;
        if (!ReferenceEquals(c, t.Connection)) { t.Connection = c; t.Host.UpdateConnection(c); }

        // The font first: a credential hiccup must never decide whether the tab re-fonts.
        try { ApplyFont(t); }
        catch (Exception ex) { AppLog.Write("tab font refresh failed: " + ex.GetType().Name); }

        var resolved = TryResolveCredential(c);
        if (resolved is null) return;                        // keep what the tab has
        // Choose returns the credential to use and the prompted value worth keeping on the tab;
        // both are stored so later refreshes start from them.
        var (cred, prompted) = CredentialPrecedence.Choose(resolved, t.Prompted);
        t.Prompted = prompted;
        var needed = NeedsPrompt(c, cred);
        t.AwaitingCredentials = needed;
        // AwaitingCredentials is always updated, but a still-missing credential replaces the live
        // one only when the session can start a fresh connect. Example: the password is deleted
        // under a Connected tab, so the flag is set and the host keeps its current credential.
        if (needed && !ConnectsFresh(t)) return;
        t.Credential = cred;
        t.Host.UpdateCredential(cred);
    }

    /// <summary>May the rebind below arm a fresh connect with the resolved credential?</summary>
    private static bool ConnectsFresh(TabViewModel t) => t.Controller.State switch
    {
        SessionState.Resting or SessionState.NotConnected => true,
        SessionState.Failed => !t.Controller.LastFailureWasAuth,
        _ => false,
    };

    /// <summary>
    /// Non-terminal types have no font. The zoom delta is re-fitted to the new base size with zero
    /// steps, and the host is called only when the family or point size differs from AppliedFont.
    /// </summary>
    private void ApplyFont(TabViewModel t)
    {
        if (!ConnectionTypes.IsTerminal(t.Connection.Type)) return;
        var (family, pointSize, familySource, _) = EffectiveFont(t);
        t.ZoomDelta = TerminalFonts.ZoomDelta(pointSize, t.ZoomDelta, 0);
        // The family becomes null when EffectiveFont names that exact source text, so the host
        // keeps its own default instead of getting an explicit family.
        var resolved = (Family: familySource == TerminalFonts.BuiltInSource ? null : family,
            Points: TerminalFonts.ZoomedPoints(pointSize, t.ZoomDelta));
        if (t.AppliedFont is { } applied && applied.Family == resolved.Family && applied.Size == resolved.Points)
            return;
        t.Host.UpdateFont(resolved.Family, resolved.Points);
        t.AppliedFont = resolved;
    }

    /// <summary>The tab's winning font settings, resolved the way a connect would.</summary>
    private (string Family, double Points, string FamilySource, string PointSource) EffectiveFont(TabViewModel t) =>
        TerminalFonts.Effective(t.Connection, _tree.Index, _settings.TerminalFontFamily, _settings.TerminalFontSize);

    /// <summary>
    /// Driven by the host's ZoomRequested. Tabs no longer in this shell, and non-terminal tabs, are
    /// ignored.
    /// </summary>
    internal void Zoom(TabViewModel t, int steps)
    {
        if (!ConnectionTypes.IsTerminal(t.Connection.Type) || !Tabs.Contains(t)) return;
        var (_, pointSize, _, _) = EffectiveFont(t);
        t.ZoomDelta = TerminalFonts.ZoomDelta(pointSize, t.ZoomDelta, steps);
        ApplyFont(t);
    }

    /// <summary>
    /// The delta is zeroed even for a tab that has left this shell, but the host is re-fonted only
    /// while the tab is here.
    /// </summary>
    internal void ResetZoom(TabViewModel t)
    {
        t.ZoomDelta = 0;
        if (!Tabs.Contains(t)) return;
        try { ApplyFont(t); }
        catch (Exception ex) { AppLog.Write("tab zoom reset failed: " + ex.GetType().Name); }
    }

    /// <summary>Settings just changed: re-fonts every open terminal tab at once.</summary>
    public void RefreshFonts()
    {
        // Iterates over a snapshot and isolates each tab's failure, so one bad tab neither stops
        // the others nor escapes to the settings code.
        foreach (var t in Tabs.OfType<TabViewModel>().ToList())
            try { ApplyFont(t); }
            catch (Exception ex) { AppLog.Write("tab font refresh failed: " + AppLog.Describe(ex)); }
    }

    /// <summary>
    /// Runs for every tree change in every shell; each tab is refreshed separately and its failure
    /// only logged, so an exception never escapes the tree's event.
    /// </summary>
    private void OnTreeChanged()
    {
        foreach (var t in Tabs.OfType<TabViewModel>().ToList())
            try { Refresh(t); }
            catch (Exception ex) { AppLog.Write("tab refresh failed: " + AppLog.Describe(ex)); }
    }

    /// <summary>
    /// Only NotSupportedException is turned into an error message and a null result; any other
    /// failure from the factory reaches the caller.
    /// </summary>
    private TabViewModel? CreateTab(Connection c, ResolvedCredential cred, bool awaitingCredentials = false)
    {
        ISessionHost host;
        try
        {
            host = _factory.Create(c, cred);
        }
        catch (NotSupportedException ex)
        {
            // A connection type this host doesn't serve: say so, open nothing.
            ShowError(ex.Message);
            return null;
        }

        var controller = new SessionController(host, ReconnectPolicy.Default, IdleTimeoutFor(c), _time);
        var brush = TreeNodeViewModel.BrushFromHex(_tree.Index.EffectiveColor(c.Id));
        var tab = new TabViewModel(this, c, controller, host, cred, brush, _time)
        {
            WindowShown = _windowShown,
            AwaitingCredentials = awaitingCredentials,
        };
        // The handlers capture the tab and go through tab.Shell, which Attach reassigns, so a tab
        // moved to another window reports to its new shell.
        host.FocusReleased += direction =>
        {
            tab.Shell.OnFocusReleased(tab, direction);
        };
        host.ZoomRequested += steps =>
        {
            try { tab.Shell.Zoom(tab, steps); }
            catch (Exception ex) { AppLog.Write("tab zoom failed: " + ex.GetType().Name); }
        };
        // Only a local host can ask for a restart, which runs as a reconnect.
        if (host is LocalSessionHost local)
            local.RestartRequested += async () =>
            {
                try { await tab.Shell.ReconnectAsync(tab); }
                catch (Exception ex) { AppLog.Write("tab restart failed: " + ex.GetType().Name); }
            };
        try { ApplyFont(tab); }
        catch (Exception ex) { AppLog.Write("tab font failed: " + AppLog.Describe(ex)); }
        // Raised before the caller adds the tab to Tabs; callers that get null raise nothing.
        HostAdded?.Invoke(host);
        return tab;
    }

    /// <summary>
    /// Activates a tab from a user gesture. A folder tab takes focus; a stored or restored tab
    /// still waiting on credentials connects, prompting, once the window is shown.
    /// </summary>
    public void ActivateByUser(TabItem item)
    {
        // Beyond Activate, a folder tab gets focus. A stored or restored session tab that still
        // awaits credentials gets one deferred connect, which prompts.
        Activate(item);
        if (item is FolderTabViewModel folder) { FocusFolderTabLater(folder); return; }
        if (item is not TabViewModel tab) return;
        if (!tab.AwaitingCredentials || tab.Controller.State is not (SessionState.Resting or SessionState.NotConnected)) return;
        // No connect is queued while the window is hidden or the tab has left, and none when one
        // is already queued for this tab.
        if (!_windowShown || !Tabs.Contains(tab) || !_prompting.Add(tab)) return;
        Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, async () =>
        {
            // Re-checked when the queued call runs: the user may have switched tabs, closed it, or
            // the credentials may have arrived meanwhile.
            try { if (tab.AwaitingCredentials && ReferenceEquals(Active, tab) && Tabs.Contains(tab)) await ReconnectAsync(tab); }
            catch (Exception ex) { AppLog.Write("restored tab connect failed: " + ex.GetType().Name); }
            finally { _prompting.Remove(tab); }
        });
    }

    /// <summary>
    /// Bringing a tab into a visible window: a trusted one connects now; one still waiting on a
    /// credential prompt stays put — the prompt belongs to a deliberate click, and the window
    /// coming up is not one.
    /// </summary>
    private void AutoShow(TabViewModel t)
    {
        // A stored or restored tab is refreshed first, so a credential saved since restore can
        // clear AwaitingCredentials; if it still waits, nothing is shown.
        if (t.Controller.State is SessionState.Resting or SessionState.NotConnected)
        {
            Refresh(t);
            if (t.AwaitingCredentials) return;
        }
        _ = ShowAsync(t);
    }

    /// <summary>The idle deadline for an RDP session; null when it's off, or for any other type.</summary>
    public TimeSpan? IdleTimeoutFor(Connection c) =>
        c.Type == ConnectionType.Rdp && _settings.RdpIdleDisconnectMinutes > 0
            ? TimeSpan.FromMinutes(_settings.RdpIdleDisconnectMinutes) : null;

    /// <summary>
    /// The only way a tab becomes active. Items not in Tabs are ignored, the previous session tab
    /// is hidden, and a session tab is shown only while the window is on screen.
    /// </summary>
    public void Activate(TabItem item)
    {
        if (!Tabs.Contains(item)) return;
        var t0 = TabSwitchTimer.Start();
        var previous = Active;
        var tab = item as TabViewModel;
        // Re-selecting the active tab changes nothing except bringing up a stored or restored
        // session in a shown window.
        if (ReferenceEquals(Active, item))
        {
            // Picking the tab you're already on brings a stored or restored one up.
            if (tab is not null && _windowShown)
            {
                var s = tab.Controller.State;
                if (s is SessionState.Resting or SessionState.NotConnected)
                    AutoShow(tab);
            }
            return;
        }
        // Classified before the controller moves.
        var kind = tab is null
            ? SwitchKind.Connected
            : PerfStats.Classify(tab.Controller.State, tab.AwaitingCredentials);

        // The previous tab stops being active; a session tab hides its content.
        if (previous is not null)
        {
            // Hiding the previous session happens before Active changes, so two sessions are never
            // visible at once.
            previous.IsActive = false;
            if (previous is TabViewModel prev) prev.Controller.Hide();
        }
        Active = item;
        item.IsActive = true;
        // A folder tab needs no show or timing.
        if (tab is null) return;
        if (_windowShown) TabSwitchTimer.Begin(t0, tab.Connection.Type, kind);

        // In a shown window the new tab comes up; otherwise it stays hidden.
        if (_windowShown)
        {
            AutoShow(tab);
            return;
        }
        // In a hidden window, the new tab is hidden if it happens to be visible.
        if (tab.Controller.IsVisible)
            tab.Controller.Hide();
    }

    /// <summary>
    /// The window holding the tab strip came forward or went away; tabs stop being shown while the
    /// window they belong in isn't on screen.
    /// </summary>
    public void SetWindowShown(bool shown)
    {
        // Repeated calls with the same value do nothing. Every tab gets the flag; only the active
        // session tab is shown or hidden.
        if (_windowShown == shown) return;
        _windowShown = shown;
        foreach (var t in Tabs) t.WindowShown = shown;
        if (Active is not TabViewModel active) return;
        if (shown) AutoShow(active);
        else active.Controller.Hide();
    }

    /// <summary>
    /// Takes a tab out of this window without closing it, so its strip can be mounted by another
    /// window. Does not dispose the host and does not fire <see cref="HostRemoved"/>.
    /// </summary>
    public bool Detach(TabItem t)
    {
        // Active is cleared before the removal, so collection handlers never see an active tab
        // that is no longer in the strip. The neighbour then takes over, exactly as in Close.
        var index = Tabs.IndexOf(t);
        if (index < 0) return false;
        var wasActive = ReferenceEquals(Active, t);
        if (wasActive) Active = null;
        t.IsActive = false;
        Tabs.RemoveAt(index);
        if (wasActive)
        {
            var next = TabDropMath.NeighbourAfterRemoval(index, Tabs.Count);
            if (next >= 0) ActivateNeighbour(Tabs[next]);
        }
        return true;
    }

    /// <summary>
    /// Counterpart of Detach on the receiving shell. The tab is rebound to this shell before it is
    /// inserted, so its host events and commands reach the right window.
    /// </summary>
    public void Attach(TabItem t, int index)
    {
        t.Shell = this;
        // Takes on the receiving window's visibility.
        t.WindowShown = _windowShown;

        // Out-of-range indexes are clamped, so a drop past either end still inserts.
        var at = TabDropMath.ClampInsert(index, Tabs.Count);
        Tabs.Insert(at, t);
        Activate(t);
        if (t is FolderTabViewModel folder) FocusFolderTabLater(folder);
    }

    /// <summary>
    /// A keystroke ran off the edge of a tab's content; the window's view decides where focus
    /// goes next.
    /// </summary>
    private void OnFocusReleased(TabViewModel t, int direction)
    {
        // Zero means no direction; negative moves focus to the previous element, positive to the
        // next.
        if (direction == 0 || !Tabs.Contains(t)) return;
        CommandRequested?.Invoke(direction < 0 ? AppCommand.FocusPrevious : AppCommand.FocusNext);
    }

    /// <summary>Tab drag left the strip; the app decides what that means based on the drop point.</summary>
    internal void RequestPullOut(TabItem t)
    {
        if (Tabs.Contains(t)) PullOutRequested?.Invoke(t);
    }

    private static async Task ShowAsync(TabViewModel t)
    {
        // Show failures are only logged, since callers discard this task.
        try { await t.Controller.ShowAsync(); }
        catch (Exception ex) { AppLog.Write("show failed: " + AppLog.Describe(ex)); }
    }

    /// <summary>
    /// The tab hides and leaves the strip at once. The neighbour is activated, and only then is the
    /// session closed asynchronously; Emptied fires once the last tab is gone, even before that
    /// close finishes.
    /// </summary>
    public void Close(TabItem item)
    {
        var index = Tabs.IndexOf(item);
        if (index < 0) return;
        var wasActive = ReferenceEquals(Active, item);
        item.IsActive = false;

        // A closing session tab hides at once, whatever its state.
        var tab = item as TabViewModel;
        tab?.ForceHide();
        Tabs.RemoveAt(index);
        // Runs after RemoveAt, so this tab no longer counts as holding the connection.
        if (tab is not null) ClearOpenDotIfLast(tab.Connection.Id);
        if (wasActive)
        {
            Active = null;
            var next = TabDropMath.NeighbourAfterRemoval(index, Tabs.Count);
            if (next >= 0) ActivateNeighbour(Tabs[next]);
        }
        // Not awaited: the strip updates immediately, and the tab is tracked in _closing until its
        // close completes.
        if (tab is not null) _ = CloseAndDisposeAsync(tab);
        else CloseFolderTab(item);
        if (Tabs.Count == 0) Emptied?.Invoke();
    }

    /// <summary>A folder tab holds no session: it is disposed at once.</summary>
    private void CloseFolderTab(TabItem item)
    {
        try { item.Dispose(); }
        catch (Exception ex) { AppLog.Write("dispose failed: " + ex.GetType().Name); }
        ViewRemoved?.Invoke(item);
    }

    /// <summary>
    /// Disposal and HostRemoved run in finally, so a failed close still frees the tab and tells
    /// listeners.
    /// </summary>
    private async Task CloseAndDisposeAsync(TabViewModel t)
    {
        _closing.Add(t);
        try { await t.Controller.CloseAsync(); }
        catch (Exception ex) { AppLog.Write("close failed: " + ex.GetType().Name); }
        finally
        {
            _closing.Remove(t);
            try { t.Dispose(); } catch (Exception ex) { AppLog.Write("dispose failed: " + ex.GetType().Name); }
            HostRemoved?.Invoke(t.Host);
        }
    }

    /// <summary>
    /// What reconnect means depends on the session state. A live session is disconnected and
    /// retried, a disconnected or failed one is retried, and a not yet connected (restored) or
    /// resting one is shown, which also marks it visible and stops its idle deadline. A prompt
    /// comes first when the credential is missing or was rejected, and cancelling it leaves the
    /// session untouched.
    /// </summary>
    public async Task ReconnectAsync(TabViewModel t)
    {
        var c = t.Controller;
        switch (c.State)
        {
            case SessionState.Connecting:
            case SessionState.Connected:
            case SessionState.Reconnecting:
            {
                Refresh(t);
                // Prompting happens before disconnecting, so cancelling leaves the live session
                // running.
                if (t.AwaitingCredentials && !PromptInto(t)) return;
                await c.DisconnectAsync();
                // The tab may have been closed while the disconnect was awaited; then it is not
                // retried.
                if (!Tabs.Contains(t)) return;
                // Refreshed again because the tree may have changed during the disconnect.
                Refresh(t);
                await c.RetryAsync();
                break;
            }
            case SessionState.Disconnected:
            {
                Refresh(t);
                if (t.AwaitingCredentials || NeedsPrompt(t.Connection, t.Credential))
                    if (!PromptInto(t)) return;
                await c.RetryAsync();
                break;
            }
            case SessionState.Failed:
            {
                Refresh(t);
                // Only an authentication failure, or a missing credential, means "enter the
                // credential again"; a timeout or a refused connection is retried as-is.
                if ((c.LastFailureWasAuth || NeedsPrompt(t.Connection, t.Credential)) &&
                    !PromptInto(t, c.LastFailureWasAuth ? c.LastError : null)) return;
                await c.RetryAsync();
                break;
            }
            case SessionState.NotConnected:
            case SessionState.Resting:
            {
                Refresh(t);
                if (t.AwaitingCredentials)
                {
                    if (!PromptInto(t)) return;
                    // PromptInto already clears this; cleared again here explicitly before the
                    // show.
                    t.AwaitingCredentials = false;
                }
                await c.ShowAsync();
                break;
            }
        }
    }

    /// <summary>
    /// The remote's screen is asking for credentials again — type the saved password into it
    /// without going around the tab's own disconnect. Going through the tab (not the surface)
    /// keeps its AwaitingCredentials state.
    /// </summary>
    public async Task ReAuthAsync(TabViewModel t)
    {
        // Only an RDP host in the Connected state can have a password typed into its remote
        // screen.
        if (!Tabs.Contains(t) || t.Host is not RdpSessionHost rdp ||
            t.Controller.State != SessionState.Connected) return;
        Refresh(t);
        if (t.AwaitingCredentials || string.IsNullOrEmpty(t.Credential.Password))
            if (!PromptInto(t)) return;
        // Checked again after the prompt: the tab may have closed, or the credential may still
        // have no password.
        if (!Tabs.Contains(t) || t.Credential.Password is not { Length: > 0 } password) return;
        // Yields at Background priority, so pending dispatcher work (such as the closed prompt
        // window) is processed before keys are sent.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        RdpSessionHost.ReAuthResult result;
        try { result = await rdp.TypePasswordAsync(password); }
        catch (Exception ex)
        {
            AppLog.Write("Re-Auth failed: " + ex.GetType().Name);
            result = RdpSessionHost.ReAuthResult.Failed;
        }
        // Logged either way, so a failed Re-Auth never passes for a success.
        AppLog.Write($"Re-Auth {t.Connection.Id.ToString("N")[..8]}: {result}");
        // Only Untypeable and Failed are reported to the user; any other result is just logged.
        switch (result)
        {
            case RdpSessionHost.ReAuthResult.Untypeable:
                ShowError("Re-Auth sent nothing: the password has a character that can't be typed on this keyboard layout.");
                break;
            case RdpSessionHost.ReAuthResult.Failed:
                ShowError("Re-Auth could not send keys to the session. See the log for details.");
                break;
        }
    }

    /// <summary>
    /// A tab no longer in this shell is ignored; disconnect failures are logged, not thrown.
    /// </summary>
    public async Task DisconnectAsync(TabViewModel t)
    {
        if (!Tabs.Contains(t)) return;
        try { await t.Controller.DisconnectAsync(); }
        catch (Exception ex) { AppLog.Write("disconnect failed: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Opens a second tab against the same connection, to the right of the source.
    /// New every time: never the raise-if-open behaviour of <see cref="Open"/>.
    /// </summary>
    internal void Duplicate(TabViewModel source)
    {
        // A source no longer in this shell, or one that cannot be duplicated, yields nothing.
        var sourceIndex = Tabs.IndexOf(source);
        if (sourceIndex < 0 || !source.CanDuplicate) return;

        // The connection may have gone or changed type since the tab opened.
        if (_tree.Index.Find(source.Connection.Id) is not Connection c || c.Type != source.Connection.Type) return;

        // An authentication failure is a deliberate "try again", and reusing the rejected
        // password would defeat it.
        var prompt = source.Controller.State == SessionState.Failed && source.Controller.LastFailureWasAuth;
        // After an authentication failure, the source's prompted credential is left out of the
        // choice and a prompt is forced.
        var (cred, prompted) = CredentialPrecedence.Choose(ResolveCredential(c), prompt ? null : source.Prompted);
        if (prompt || NeedsPrompt(c, cred))
        {
            prompted = Prompt(c, cred.Username, prompt ? source.Controller.LastError : null);
            if (prompted is null) return;
            cred = CredentialPrecedence.Choose(ResolveCredential(c), prompted).Item1;
            // The source may have closed while the prompt was up; then the duplicate goes at the end.
            sourceIndex = Tabs.IndexOf(source);
            // When the source has gone, the index becomes Count - 1, so the insert at sourceIndex
            // + 1 lands at the end.
            if (sourceIndex < 0) sourceIndex = Tabs.Count - 1;
        }

        var dup = CreateTab(c, cred);
        if (dup is null) return;
        dup.Prompted = prompted;
        // The duplicate keeps the source's zoom.
        dup.ZoomDelta = source.ZoomDelta;
        try { ApplyFont(dup); }
        catch (Exception ex) { AppLog.Write("tab font failed: " + AppLog.Describe(ex)); }

        // The title carries a number — the tree and the other tabs aren't renamed.
        var taken = Tabs.OfType<TabViewModel>().Where(x => x.Connection.Id == c.Id).Select(x => x.Title).ToHashSet();
        int n = 2;
        while (taken.Contains($"{dup.Title} ({n})")) n++;
        dup.SetDuplicateNumber(n);

        // Placed directly right of the source.
        Tabs.Insert(sourceIndex + 1, dup);
        _tree.SetOpen(c.Id, true);
        Activate(dup);
    }

    /// <summary>
    /// Tears the workspace down at app exit: every tab, and every one still closing, is disposed
    /// at once.
    /// </summary>
    public void Shutdown()
    {
        // Mirrors the constructor's subscriptions, so this shell stops reacting to the tree.
        if (_opensFromTree)
        {
            _tree.OpenRequested -= Open;
            _tree.OpenFolderRequested -= OpenFolder;
        }
        _tree.Changed -= OnTreeChanged;
        // Connection ids are captured before the tabs are cleared, since the tabs are needed to
        // know which open dots to re-check.
        var ids = Tabs.OfType<TabViewModel>().Select(t => t.Connection.Id).Distinct().ToList();
        // Tabs and still-closing tabs are disposed synchronously without awaiting their close;
        // each failure is logged so the rest are still disposed.
        foreach (var item in Tabs.Concat<TabItem>(_closing).ToList())
            try { item.Dispose(); } catch (Exception ex) { AppLog.Write("dispose failed: " + ex.GetType().Name); }
        Tabs.Clear();
        _closing.Clear();
        Active = null;
        // Runs after Tabs is cleared, so a dot survives only when another window still has the
        // connection.
        foreach (var id in ids) ClearOpenDotIfLast(id);
    }

    /// <summary>Clears a tree node's open dot when its last open tab — in any window — has gone.</summary>
    private void ClearOpenDotIfLast(Guid connectionId)
    {
        // A dot stays while any tab here or in another window still holds the connection.
        if (Tabs.OfType<TabViewModel>().Any(x => x.Connection.Id == connectionId)) return;
        if (IsOpenElsewhere?.Invoke(connectionId) == true) return;
        _tree.SetOpen(connectionId, false);
    }

    /// <summary>
    /// Non-network types never prompt. Otherwise, a missing username always prompts. Example: SSH
    /// with a username and key path but no password needs no prompt, while RDP with a username and
    /// an empty password does.
    /// </summary>
    private static bool NeedsPrompt(Connection c, ResolvedCredential cred)
    {
        if (!ConnectionTypes.IsNetwork(c.Type)) return false;
        if (string.IsNullOrEmpty(cred.Username)) return true;
        // A private key is the credential: an empty password is normal.
        if (c.Type == ConnectionType.Ssh && !string.IsNullOrEmpty(cred.KeyPath)) return false;
        return string.IsNullOrEmpty(cred.Password);
    }

    /// <summary>
    /// Asks, and remembers what the user just typed when they chose to save it, so everything
    /// that asks goes through here, never the dialog's result directly.
    /// </summary>
    private PromptedCredential? Prompt(Connection c, string? username, string? message = null)
    {
        // A blank name falls back to the host for the dialog's title text.
        var display = string.IsNullOrWhiteSpace(c.Name) ? c.Host : c.Name;
        var result = PromptForCredentials(new CredentialPromptRequest(display, c.Host, username, message, true, null));
        if (result is null) return null;
        // Saved before the credential is resolved again, so the resolved value below already
        // reflects the save.
        if (result.Save) _tree.SavePromptedCredential(c.Id, result.Username, result.Password);
        // Carries the typed values together with the tree's credential as it stood right after the
        // save, for CredentialPrecedence.Choose to weigh.
        return new PromptedCredential(result.Username, result.Password, ResolveCredential(c));
    }

    /// <summary>Asks for a credential and applies it to the live tab. False means the user cancelled.</summary>
    private bool PromptInto(TabViewModel t, string? message = null)
    {
        // Seeds the dialog with the tab's current username. On acceptance it updates the tab and
        // its host together and clears AwaitingCredentials.
        var prompted = Prompt(t.Connection, t.Credential.Username, message);
        if (prompted is null) return false;
        var (cred, stored) = CredentialPrecedence.Choose(ResolveCredential(t.Connection), prompted);
        t.Prompted = stored;
        t.Credential = cred;
        t.Host.UpdateCredential(cred);
        t.AwaitingCredentials = false;
        return true;
    }

}
