/*
 * Keeps a WPF-bound tree of row view models in step with a connection document. A full Rebuild
 * recreates every row from the model. Most edits instead change the model, rebuild only the
 * affected subtree through Place or detach rows through Remove, and finish in CommitPlaced or
 * Commit, which filter, move the selection and save the document through the store. Secrets go to
 * the vault before the model is touched, so a refused vault write leaves the tree unchanged, and
 * callers that pass rollsBackOnFailure undo a failed save themselves. Expansion lives in a shared
 * ExpansionState, with _syncingExpansion separating the class's own flag writes from user clicks,
 * and a background dispatcher timer debounces filtering.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Import;
using DirtyTS.Core.Ssh;
using DirtyTS.Core.Storage;
using DirtyTS.Core.Tree;
using DirtyTS.Core.Util;
using DirtyTS.Diagnostics;

namespace DirtyTS.ViewModels;

/// <summary>Tree area: flattening, expanding, selecting and filtering with incremental ObservableCollections.</summary>
public sealed partial class ConnectionTreeViewModel : ObservableObject
{
    /// <summary>
    /// Every diagnostic line in this class goes through here, and callers pass only fixed text or
    /// exception type names, never an exception message.
    /// </summary>
    private static void Log(string line) => AppLog.Write(line);

    /// <summary>
    /// Writes the whole document in Commit and RetryUnsavedSave; both skip it when CanSave is
    /// false.
    /// </summary>
    private readonly ConnectionStore _store;
    /// <summary>
    /// Holds passwords and key passphrases under the keys VaultKeys builds from node and credential
    /// ids; IsVaultFailure decides which of its exceptions turn into a popup instead of
    /// propagating.
    /// </summary>
    private readonly ICredentialVault _vault;
    /// <summary>
    /// Debounce timer for the filter box: OnFilterChanged restarts it on each change, and only
    /// after 150 ms without one does its Tick stop it and run ApplyFilter once.
    /// </summary>
    private readonly DispatcherTimer _filterTimer;
    /// <summary>
    /// Ids of connections with an open tab; the set outlives rebuilds so Build can restore each new
    /// row's IsOpen flag.
    /// </summary>
    private readonly HashSet<Guid> _open = [];
    /// <summary>
    /// Shared expansion record, seeded from the caller's folder ids; user and filter expansion are
    /// stored here and copied onto rows by SyncExpansion.
    /// </summary>
    private readonly ExpansionState _expansion;
    /// <summary>
    /// Row lookup by node id covering every row, hidden or collapsed; Build adds entries, Forget
    /// removes a whole subtree's entries, and Rebuild clears it.
    /// </summary>
    private readonly Dictionary<Guid, TreeNodeViewModel> _vms = [];
    /// <summary>
    /// Id the next Rebuild should select and reveal; Rebuild reads it and resets it to null at
    /// once, so it applies to one rebuild only.
    /// </summary>
    private Guid? _selectAfterRebuild;
    /// <summary>
    /// True while the class itself writes IsExpanded, so OnExpandedChanged does not record those
    /// writes as user choices.
    /// </summary>
    private bool _syncingExpansion;

    /// <summary>
    /// Generated Filter property; its change hook restarts the debounce timer rather than filtering
    /// at once.
    /// </summary>
    [ObservableProperty]
    private string _filter = "";

    /// <summary>
    /// The index, stores and timer must all exist before the Rebuild at the end, which creates the
    /// first rows and applies the current filter; a null expandedFolders is replaced with an empty
    /// list.
    /// </summary>
    public ConnectionTreeViewModel(ConnectionDocument document, ConnectionStore store, ICredentialVault vault, bool canSave, string dataRoot, KnownHostsStore? knownHosts = null, IEnumerable<Guid>? expandedFolders = null)
    {
        _expansion = new ExpansionState(expandedFolders ?? Array.Empty<Guid>());
        this.Document = document;
        this.DataRoot = dataRoot;
        this.KnownHosts = knownHosts;
        this.Index = new TreeIndex(document.Root);
        _store = store;
        _vault = vault;
        this.CanSave = canSave;
        this.DataFolder = new DataFolderMissingState(dataRoot);
        // Background priority lets pending input and rendering run before the filter pass.
        _filterTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(150) };
        _filterTimer.Tick += (_, _) =>
        {
            _filterTimer.Stop();
            this.ApplyFilter();
        };
        this.Rebuild();
    }

    /// <summary>Set while a commit that rolls back on failure is saving the document.</summary>
    public bool IsSettling { get; private set; }

    /// <summary>
    /// Top-level rows, one per child of the document root; the view binds to it, so edits use
    /// single Insert and Remove calls instead of replacing the collection.
    /// </summary>
    public ObservableCollection<TreeNodeViewModel> Roots { get; } = [];

    /// <summary>Shows a brief error popup. The window may replace it; the default keeps the class usable on its own.</summary>
    public Action<string> ShowError { get; set; } = msg => System.Windows.MessageBox.Show(
        msg, "DirtyTS", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

    public ConnectionDocument Document { get; }
    public TreeIndex Index { get; }

    /// <summary>The live collaborators the dialogs built from this tree share with it.</summary>
    public ICredentialVault Vault => _vault;
    public string DataRoot { get; }
    public KnownHostsStore? KnownHosts { get; }

    public bool CanSave { get; }

    /// <summary>The data folder's availability for the session.</summary>
    public DataFolderMissingState DataFolder { get; }

    /// <summary>
    /// Written directly by this class during edits; Place and Remove set it to null before
    /// detaching the selected row, and their callers then pick the new row.
    /// </summary>
    public TreeNodeViewModel? Selected { get; set; }

    public ExpansionState Expansion => _expansion;

    /// <summary>
    /// Rebuilding fires before rows are cleared; Rebuilt carries the row to select and a flag that
    /// is true only when a Rebuild found its requested row or an edit asked for the row to be
    /// shown.
    /// </summary>
    public event Action? Rebuilding;
    public event Action<TreeNodeViewModel?, bool>? Rebuilt;

    /// <summary>The folders above this node, outermost first. Empty for a top-level node: it has no folder above it.</summary>
    public List<TreeNodeViewModel> AncestorsOf(TreeNodeViewModel vm)
    {
        // Walks up through the index until the document root, which has no row; a folder without a
        // row is skipped. Example: for a connection inside A/B the walk collects B then A, and
        // Reverse returns [A, B].
        var folders = new List<TreeNodeViewModel>();
        for (var f = this.Index.ParentOf(vm.Id); f is not null && f != this.Document.Root; f = this.Index.ParentOf(f.Id))
        {
            if (_vms.TryGetValue(f.Id, out var fvm)) { folders.Add(fvm); }
        }
        folders.Reverse();
        return folders;
    }

    public event Action<Connection>? OpenRequested;
    public event Action<Folder>? OpenFolderRequested;

    /// <summary>A saved change persists; the window marks this tab unsaved.</summary>
    public event Action? Changed;

    /// <summary>Asks the window to refresh its backups after saves and vault changes.</summary>
    public event Action? BackupRequested;

    /// <summary>
    /// Used after a rollback has restored the model, because Commit withholds its own notifications
    /// when the caller rolls back.
    /// </summary>
    private void NotifyChanged()
    {
        this.Changed?.Invoke();
        this.BackupRequested?.Invoke();
    }

    /// <summary>
    /// A vault failure leaves the document untouched, so Changed is not raised; only a backup
    /// refresh is requested before the popup.
    /// </summary>
    private void ReportVaultFailure(Exception ex)
    {
        this.BackupRequested?.Invoke();
        this.ShowError(VaultMessage(ex));
    }

    /// <summary>
    /// The open state is recorded even when the connection has no row, so a later Build still shows
    /// it; an existing row is updated at once.
    /// </summary>
    public void SetOpen(Guid connectionId, bool isOpen)
    {
        if (isOpen) { _open.Add(connectionId); } else { _open.Remove(connectionId); }
        if (_vms.TryGetValue(connectionId, out var vm)) { vm.IsOpen = isOpen; }
    }

    /// <summary>Double clicking a connection requests an open tab.</summary>
    public void RequestOpen(TreeNodeViewModel vm)
    {
        // Rows that are not connections are ignored.
        if (vm.AsConnection is { } c) { this.OpenRequested?.Invoke(c); }
    }

    /// <summary>Double clicking a folder asks the window for the "open all" decision.</summary>
    public void RequestOpenFolder(Folder folder) => this.OpenFolderRequested?.Invoke(folder);

    /// <summary>Whether the user has the sync with Windows Terminal turned on. Turned off, nothing is managed.</summary>
    public bool WtSyncOn { get; set; }

    /// <summary>Whether this node lies inside the synced Windows Terminal branch. Off with the sync, so nothing counts as managed.</summary>
    public bool IsManaged(TreeNode node) => Managed.IsManaged(node, this.Index, this.WtSyncOn);

    /// <summary>True when any of the nodes lies inside that branch.</summary>
    public bool AnyManaged(IEnumerable<TreeNode> nodes) => Managed.AnyManaged(nodes, this.Index, this.WtSyncOn);

    /// <summary>True when any of the nodes is, or lies inside, the branch.</summary>
    public bool AnyManagedWithin(IEnumerable<TreeNode> nodes) => Managed.AnyManagedWithin(nodes, this.Index, this.WtSyncOn);

    /// <summary>True when something may be placed into the folder: not the managed branch.</summary>
    public bool AcceptsChildren(Folder folder) => Managed.AcceptsChildren(folder, this.Index, this.WtSyncOn);

    /// <summary>The Windows Terminal folder under the root, if this document has one.</summary>
    public Folder? WtFolder => Managed.WtFolder(this.Document.Root);

    /// <summary>Finds the Windows Terminal folder at the root, or creates it there and saves quietly.</summary>
    public Folder? EnsureWtFolder()
    {
        // An existing folder is returned untouched, so repeated calls create it only once.
        var existing = this.WtFolder;
        if (existing is not null) { return existing; }
        // Appended as the root's last child; Place then builds its row at that position.
        var folder = new Folder { Name = "Windows Terminal", ManagedBy = "wt" };
        this.Document.Root.Children.Add(folder);
        var placed = this.Place(folder);
        // Quiet: a failed save shows no popup and the folder stays in memory, and it is still
        // returned; when its row cannot be placed, Commit rebuilds the whole tree instead.
        this.CommitPlaced(placed is not null, null, show: false, quiet: true);
        return folder;
    }

    /// <summary>Applies a Windows Terminal sync plan to the managed folder and saves quietly.</summary>
    /// <returns>False when there was no change, the folder is gone, or the save failed.</returns>
    public bool ApplyWtSync(Folder managed, Core.Wt.WtSyncPlan plan)
    {
        // The folder must still be the instance the index holds under its id; an empty plan or a
        // stale folder returns false before anything changes.
        if (plan.IsEmpty || this.Index.Find(managed.Id) != managed) { return false; }

        // Before the plan alters the branch, records whether the selection lies anywhere below the
        // managed folder by walking its ancestors until the folder or the root.
        var selectedId = this.Selected?.Id;
        var selectionInside = false;
        if (selectedId is { } id)
        {
            for (Folder? f = this.Index.ParentOf(id); f is not null && !selectionInside; f = this.Index.ParentOf(f.Id))
            {
                selectionInside = f == managed;
            }
        }

        // Changes the folder's children in the model only; the rows stay the old ones until Place
        // rebuilds the folder's subtree.
        Core.Wt.WtSync.Apply(managed, plan);
        var placed = this.Place(managed);
        // When the folder's row cannot be placed, a quiet full rebuild follows, and Rebuild keeps
        // the selection or its nearest surviving ancestor.
        if (placed is null) { return this.Commit(rebuild: true, quiet: true); }
        TreeNodeViewModel? select = null;
        if (selectionInside)
        {
            // The selected row inside the branch was rebuilt; select its new row, or the folder when it is gone.
            select = (selectedId is not null ? this._vms.GetValueOrDefault(selectedId.Value) : null) ?? placed;
            // Place already detached the old rows, so the old selection must not stay pointed at a
            // row outside the tree.
            this.Selected = null;
        }
        else if (selectedId == managed.Id)
        {
            select = placed; // the folder's row was rebuilt, the selection must follow
        }
        // placed is not null here, so every row was placed; select stays null when the selection
        // lay elsewhere, and then the selection is left alone.
        return this.CommitPlaced(placedAll: true, select: select, show: false, quiet: true);
    }

    /// <summary>
    /// Before anything is cleared, collects the selected node and its ancestors, innermost first,
    /// so the selection can fall back to the nearest node that still has a row. Example: with B
    /// selected inside folder A, deep is [B, A]; if B is gone, A is selected.
    /// </summary>
    public void Rebuild()
    {
        var deep = new List<Guid>();
        // The index supplies the node currently stored under the selected id; the row's own node
        // is used only when the index has none.
        for (var node = this.Selected is { } sel ? this.Index.Find(sel.Id) ?? sel.Node : null;
             node is not null && node != this.Document.Root;
             node = this.Index.ParentOf(node.Id)) { deep.Add(node.Id); }
        var wanted = _selectAfterRebuild;
        _selectAfterRebuild = null;

        // Subscribers hear of the rebuild before any row is cleared.
        this.Rebuilding?.Invoke();
        // The index is refreshed first because Build asks it for each node's effective colour.
        this.Index.Rebuild();
        _vms.Clear();
        this.Roots.Clear();
        // Build sets IsExpanded on each new row, and the flag keeps those writes out of the user's
        // record.
        _syncingExpansion = true;
        try
        {
            foreach (var node in this.Document.Root.Children) { this.Roots.Add(Build(node, 0)); }
        }
        finally { _syncingExpansion = false; }

        // Filtering walks _vms, so it runs only once every row exists.
        this.ApplyFilter();
        TreeNodeViewModel? fvm = null;
        // A requested row gets all its ancestors expanded as user choices, so it stays visible in
        // later rebuilds, and Rebuilt reports found as true so the view can bring it into view.
        var found = wanted is { } w && _vms.TryGetValue(w, out fvm);
        if (found)
        {
            _expansion.SetManyByUser(this.AncestorsOf(fvm!).Select(a => a.Id), expanded: true);
            this.SyncExpansion();
        }
        else
        {
            fvm = null;
            // Otherwise the first id in deep that still has a row wins: the old selection, else
            // its closest surviving ancestor; with no match the selection becomes null.
            foreach (var id in deep) { if (_vms.TryGetValue(id, out fvm)) { break; } }
        }
        this.Selected = fvm;
        this.Rebuilt?.Invoke(fvm, found);
    }

    /// <summary>
    /// Recursively creates a row and all its descendant rows at increasing depths, registering each
    /// in _vms and restoring open and expansion state; only folders can start expanded, and each
    /// row reports expander clicks to OnExpandedChanged.
    /// </summary>
    private TreeNodeViewModel Build(TreeNode node, int depth)
    {
        var vm = new TreeNodeViewModel(node, depth, this.Index.EffectiveColor(node.Id), OnExpandedChanged)
        {
            IsOpen = _open.Contains(node.Id),
            IsExpanded = node is Folder && _expansion.IsExpanded(node.Id),
        };
        _vms[node.Id] = vm;
        if (node is Folder folder)
        {
            foreach (var child in folder.Children) { vm.Children.Add(this.Build(child, depth + 1)); }
        }
        return vm;
    }

    // Incremental updates: build the new subtree once with the right expansion flags,
    // detach the old VM from its holder (one Remove), then Insert the new one.

    /// <summary>Rebuilds the given node's subtree from the model and places it at the position that matches the model child list. Returns null if the model no longer contains the node or its parent has no row; the caller then rebuilds the whole tree.</summary>
    private TreeNodeViewModel? Place(TreeNode node)
    {
        // The caller may have changed the model without rebuilding the index, so rebuild it before ParentOf.
        this.Index.Rebuild();
        // The root comes back as a parent but has no row, so its children go into Roots; a null
        // parent ends the placement.
        var parentModel = this.Index.ParentOf(node.Id);
        if (parentModel is null) { return null; }       // no longer in the model
        TreeNodeViewModel? parentVm = null;
        if (parentModel != this.Document.Root && !_vms.TryGetValue(parentModel.Id, out parentVm))
        {
            return null;                                // the parent has no row
        }

        // The old row is removed with its whole subtree from _vms, because Build registers fresh
        // rows for every descendant.
        if (_vms.TryGetValue(node.Id, out var oldVm))   // the item already has a row: replace it
        {
            if (this.Selected == oldVm) { this.Selected = null; }
            HolderOf(oldVm)?.Remove(oldVm);
            Forget(oldVm);
        }

        var holder = parentVm?.Children ?? this.Roots;
        _syncingExpansion = true;                        // keep the folder's expansion while it's built and re-inserted
        TreeNodeViewModel fresh;
        try { fresh = Build(node, parentVm is null ? 0 : parentVm.Depth + 1); }
        finally { _syncingExpansion = false; }
        // The position mirrors the model index, clamped to the holder's current size. Example: a
        // node at model index 3 whose holder has 2 rows goes in at 2, and a node missing from its
        // parent's list (IndexOf -1) goes in at 0.
        holder.Insert(Math.Clamp(parentModel.Children.IndexOf(node), 0, holder.Count), fresh);
        return fresh;
    }

    /// <summary>
    /// Drops the row and every descendant row from the lookup; the collections that hold them are
    /// not touched.
    /// </summary>
    private void Forget(TreeNodeViewModel item)
    {
        _vms.Remove(item.Id);
        foreach (var child in item.Children) { Forget(child); }
    }

    /// <summary>Detaches the rows of the given model nodes from the current tree. When the selected item lies in a detached subtree, <paramref name="reselect"/> gets the next visible sibling, else the parent row, else any remaining sibling. Returns false when a node or its parent has no row.</summary>
    private bool Remove(IReadOnlyList<TreeNode> nodes, out bool selectionGone, out TreeNodeViewModel? reselect)
    {
        // Every row and its holder are collected first, and a missing one returns false before any
        // edit, so a failed call leaves rows and selection as they were.
        reselect = null;
        selectionGone = false;
        // A set, so each level of the selection's ancestor walk costs one lookup.
        var removed = nodes.Select(n => n.Id).ToHashSet();

        var pairs = new List<(TreeNodeViewModel VM, ObservableCollection<TreeNodeViewModel> Holder)>();
        foreach (var node in nodes)
        {
            var parentModel = this.Index.ParentOf(node.Id);
            if (parentModel is null || !_vms.TryGetValue(node.Id, out var vm)) { return false; }
            TreeNodeViewModel? parentVm = null;
            if (parentModel != this.Document.Root && !_vms.TryGetValue(parentModel.Id, out parentVm)) { return false; }
            pairs.Add((vm, parentVm?.Children ?? this.Roots));
        }

        // If the selected item (or one of its ancestors) will be removed, search the siblings after it first, then those before it, then fall back to the parent row.
        if (this.Selected is { } sel)
        {
            TreeNode? doomed = null;
            // Walks up from the selected node and stops at the first removed node met, the one
            // whose loss takes the selection with it.
            for (var m = this.Index.Find(sel.Id); m is not null && m != this.Document.Root; m = this.Index.ParentOf(m.Id))
            {
                if (removed.Contains(m.Id)) { doomed = m; break; }
            }
            if (doomed is not null)
            {
                selectionGone = true;
                var par = this.Index.ParentOf(doomed.Id)!;                 // the holder the doomed node lived in
                var sibs = par.Children;
                var pos = sibs.IndexOf(doomed);
                // Example: siblings [a, b, doomed, d, e] give the search order d, e, b, a; removed
                // siblings and siblings without a row are dropped.
                var sequential = sibs.Skip(pos + 1).Concat(sibs.Take(pos).Reverse())
                    .Where(c => !removed.Contains(c.Id)).Select(c => _vms.GetValueOrDefault(c.Id)).OfType<TreeNodeViewModel>().ToList();
                reselect = sequential.FirstOrDefault(c => c.IsVisible)
                    ?? (par != this.Document.Root ? _vms.GetValueOrDefault(par.Id) : null)
                    ?? sequential.FirstOrDefault();                       // root, or a filtered-out parent
                this.Selected = null;                        // the caller selects reselect once the rows are gone
            }
        }

        foreach (var (vm, holder) in pairs)
        {
            holder.Remove(vm);                               // ONE edit, no Clear
            Forget(vm);
        }
        return true;
    }

    /// <summary>
    /// Linear search: Roots first, then every row's children; null when the row is in no
    /// collection.
    /// </summary>
    private ObservableCollection<TreeNodeViewModel>? HolderOf(TreeNodeViewModel item)
    {
        if (this.Roots.Contains(item)) { return this.Roots; }
        return _vms.Values.FirstOrDefault(p => p.Children.Contains(item))?.Children;
    }

    /// <summary>The shared tail of every rebuild-free edit: filter, optional select, commit. When not every node could be placed, the commit rebuilds the whole tree and a requested shown selection is deferred to that rebuild.</summary>
    private bool CommitPlaced(bool placedAll, TreeNodeViewModel? select, bool show, bool quiet = false)
    {
        if (!placedAll)
        {
            if (select is not null && show) { _selectAfterRebuild = select.Id; }  // the full Rebuild honours the deferred selection
            return this.Commit(rebuild: true, quiet: quiet);
        }
        // The filter runs before selecting, so a newly placed row has its visibility and any
        // forced expansion before the view is told about it.
        this.ApplyFilter();
        if (select is not null)
        {
            this.Selected = select;
            // Reuses Rebuilt to move the view's selection even though no full rebuild happened.
            this.Rebuilt?.Invoke(select, show);
        }
        return this.Commit(rebuild: false, quiet: quiet);
    }

    /// <summary>Records an expand/collapse made by the USER, so the next Rebuild keeps it. Ignored while the view model itself writes the flags.</summary>
    private void OnExpandedChanged(TreeNodeViewModel vm)
    {
        // Connection rows carry no expansion, so only folder rows are recorded.
        if (_syncingExpansion || !vm.IsFolder) { return; }
        _expansion.SetByUser(vm.Id, vm.IsExpanded);
    }

    /// <summary>
    /// TreeFilter.Visible returns null when no filter is active; then EndFilter runs and every row
    /// shows. Otherwise each folder in the visible set is expanded through SetByFilter instead of
    /// SetByUser, and every row's IsVisible follows the set.
    /// </summary>
    public void ApplyFilter()
    {
        var visible = TreeFilter.Visible(this.Index, this.Filter);
        if (visible is not null)
        {
            _expansion.BeginFilter();
            foreach (var vm in _vms.Values)
            {
                // A folder that will show something must be expanded, or its matches stay hidden.
                if (vm.IsFolder && visible.Contains(vm.Id)) { _expansion.SetByFilter(vm.Id, expanded: true); }
            }
        }
        else
        {
            _expansion.EndFilter();
        }

        foreach (var vm in _vms.Values) { vm.IsVisible = visible is null || visible.Contains(vm.Id); }
        this.SyncExpansion();
    }

    /// <summary>
    /// Copies the expansion record onto every folder row, hidden ones included, so each row shows
    /// what ExpansionState reports for its id.
    /// </summary>
    private void SyncExpansion()
    {
        _syncingExpansion = true;   // suppress OnExpandedChanged so these writes are not recorded as the user's
        try
        {
            foreach (var vm in _vms.Values)
            {
                if (vm.IsFolder) { vm.IsExpanded = _expansion.IsExpanded(vm.Id); }
            }
        }
        finally { _syncingExpansion = false; }
    }

    /// <summary>Expands or collapses the folder and every folder below it, and records every one as something the user has decided. The root itself is not recorded: it has no expander.</summary>
    public void SetExpandedAll(Folder? folder, bool expanded)
    {
        // With no folder the whole document is affected and Skip(1) drops the root, which
        // AllFolders yields first; with a folder, NodesIn includes that folder as well as every
        // folder below it.
        var ids = (folder is null
            ? this.AllFolders().Skip(1).Select(f => f.Id)
            : NodesIn(folder).OfType<Folder>().Select(f => f.Id)).ToList();
        _expansion.SetManyByUser(ids, expanded);
        this.SyncExpansion();
    }

    /// <summary>Opens a folder because the user put something in it.</summary>
    private void ExpandByApp(Guid folderId)
    {
        // The root has no row, so it is never recorded; the choice is stored as the user's so
        // later rebuilds keep the folder open.
        if (folderId != this.Document.Root.Id) { _expansion.SetByUser(folderId, expanded: true); }
    }

    /// <summary>Every folder in the model (pre-order, root first) for the folder picker.</summary>
    public IEnumerable<Folder> AllFolders()
    {
        yield return this.Document.Root;
        // Pre-order: every folder, then everything below it, then its sibling folders.
        foreach (var folder in FoldersBelow(this.Document.Root)) { yield return folder; }
    }

    /// <summary>
    /// Depth-first, each folder before its own subfolders, skipping connections. Example: a parent
    /// holding folders A (containing A1) and B yields A, A1, B.
    /// </summary>
    internal static IEnumerable<Folder> FoldersBelow(Folder p)
    {
        foreach (var c in p.Children.OfType<Folder>())
        {
            yield return c;
            foreach (var d in FoldersBelow(c)) { yield return d; }
        }
    }

    public bool AddFolder(Folder parent, Folder draft, string? ownPassword)
    {
        // Refused only logs and returns false, so the user sees no popup here.
        if (!this.AcceptsChildren(parent)) { return Refused("add a folder into"); }
        try
        {
            // Through SyncSecret, a null ownPassword leaves the vault as it is and an empty one
            // removes the stored password.
            if (draft.OwnCredential is { } c) { SyncSecret(VaultKeys.Password(c.Id), ownPassword); }
        }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            // Nothing was attached yet, so a refused write changes nothing.
            this.ReportVaultFailure(ex);
            return false;
        }
        // The draft instance itself becomes the new folder.
        parent.Children.Add(draft);
        this.ExpandByApp(parent.Id);                      // the new folder stays visible when the parent was closed
        _selectAfterRebuild = draft.Id;
        return this.Commit(rebuild: true);                // a new folder must be shown and selected
    }

    public bool EditFolder(Folder folder, Folder draft, string? ownPassword)
    {
        // The vault first: nothing has been applied yet, so a refused write leaves the folder and its credential exactly as they were.
        try
        {
            if (draft.OwnCredential is { } c) { SyncSecret(VaultKeys.Password(c.Id), ownPassword); }
            // When the draft drops the own credential or swaps it for one with a different id, the
            // old credential's password goes; a kept credential id keeps its password.
            if (folder.OwnCredential is { } old && draft.OwnCredential?.Id != old.Id)
            {
                _vault.Remove(VaultKeys.Password(old.Id));  // the old password must not linger in the vault
            }
        }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            this.ReportVaultFailure(ex);
            return false;
        }

        // Copies field by field into the existing instance, so the folder keeps its id, its
        // children and its place in the tree.
        folder.Name = draft.Name;
        folder.Color = draft.Color;
        folder.Description = draft.Description;
        folder.Font = draft.Font;
        folder.SavedCredentialId = draft.SavedCredentialId;
        folder.OwnCredential = draft.OwnCredential;
        folder.InheritCredential = draft.InheritCredential;
        return this.Commit();
    }

    /// <summary>Writes the password only when one was given. Null means "unchanged"; an empty value removes the stored password; any other value is stored when it differs.</summary>
    private void SyncSecret(string key, string? value)
    {
        if (value is null) { return; }           // the dialog kept its own value: nothing to write
        // Reads first so an unchanged value costs no vault write: a stored value equal to the new
        // one returns without calling Set.
        var existing = _vault.Get(key);
        if (value.Length == 0) { if (existing is not null) { _vault.Remove(key); } }
        else if (!string.Equals(value, existing, StringComparison.Ordinal)) { _vault.Set(key, value); }
    }

    /// <summary>Stores a new or edited connection under <paramref name="parent"/>, writing its password and key passphrase to the vault first, and commits.</summary>
    public bool SaveConnection(Connection updated, Folder parent, string? ownPassword, string? keyPassphrase, TreeNode? insertAfter = null)
    {
        // The connection currently stored under the same id; null means a new connection.
        var existing = this.Index.Find(updated.Id) as Connection;
        // Only an edit of a connection that stays under the same folder skips the check.
        if (existing is null || this.Index.ParentOf(existing.Id) != parent)
        {
            if (!this.AcceptsChildren(parent)) { return Refused("save into"); }
        }
        try
        {
            if (updated.OwnCredential is { } c) { SyncSecret(VaultKeys.Password(c.Id), ownPassword); }
            if (existing?.OwnCredential is { } old && updated.OwnCredential?.Id != old.Id)
            {
                _vault.Remove(VaultKeys.Password(old.Id));  // the old password must not linger in the vault
            }
            // A key passphrase is kept only for an SSH connection with a key path; in every other
            // case the entry under this connection's id is removed.
            if (updated.Type == ConnectionType.Ssh && !string.IsNullOrEmpty(updated.Ssh.PrivateKeyPath))
            {
                // A null keyPassphrase leaves a stored passphrase in place.
                this.SyncSecret(VaultKeys.KeyPassphrase(updated.Id), keyPassphrase);
            }
            else
            {
                _vault.Remove(VaultKeys.KeyPassphrase(updated.Id));     // left over from an earlier key
            }
        }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            // Nothing has been swapped into the tree yet, so a refused write changes nothing and the dialog keeps the user's input.
            this.ReportVaultFailure(ex);
            return false;
        }

        var movedFolder = false;
        if (existing is not null)
        {
            var oldParent = this.Index.ParentOf(existing.Id)!;
            // The updated object replaces the old instance in the model rather than being copied
            // into it.
            var oldIndex = oldParent.Children.IndexOf(existing);
            oldParent.Children.Remove(existing);
            movedFolder = oldParent != parent;
            // A different folder appends the connection at its end; the same folder puts it in the
            // old slot, with the index capped at the list's length.
            if (movedFolder) { parent.Children.Add(updated); }
            else { parent.Children.Insert(Math.Min(oldIndex, parent.Children.Count), updated); }
        }
        else
        {
            // A new connection goes right after insertAfter only when that node sits in the same
            // folder; otherwise it is appended. Example: [x, y, z] with insertAfter y becomes [x,
            // y, new, z].
            var idx = insertAfter is not null && this.Index.ParentOf(insertAfter.Id) == parent
                ? parent.Children.IndexOf(insertAfter)
                : -1;
            if (idx >= 0) { parent.Children.Insert(idx + 1, updated); }
            else { parent.Children.Add(updated); }
            movedFolder = true;                                              // a new item must be shown
        }

        this.ExpandByApp(parent.Id);                      // a moved or new item must be visible even when the folder was closed

        // No full Rebuild unless the row cannot be placed.
        var placed = this.Place(updated);
        // The placed row becomes the selection, and the view is asked to show it only for a new or
        // moved connection; a failed placement falls back to a full rebuild.
        return this.CommitPlaced(placed is not null, placed, movedFolder);
    }

    public bool MoveNode(TreeNode node, Folder newParent, int index)
    {
        // A node inside the managed branch may not leave it, and nothing may be dropped into it.
        if (this.IsManaged(node) || !this.AcceptsChildren(newParent)) { return Refused("move"); }
        // MoveTo throws InvalidOperationException for a cycle, such as a folder dropped into its
        // own descendant.
        try { this.Index.MoveTo(node.Id, newParent.Id, index); }
        catch (InvalidOperationException) { return false; }     // cycle: no change, no dirty flag
        this.ExpandByApp(newParent.Id);                   // the dragged item stays visible

        // The moved row is selected without asking the view to scroll to it.
        var placed = this.Place(node);
        return this.CommitPlaced(placed is not null, placed, show: false);
    }

    /// <summary>Moves a set of nodes into a folder in one step and one Commit.</summary>
    public bool MoveNodes(IReadOnlyCollection<Guid> ids, Folder target)
    {
        // Ids that no longer resolve are dropped before the managed check.
        if (!this.AcceptsChildren(target) || this.AnyManaged(ids.Select(this.Index.Find).OfType<TreeNode>())) { return Refused("move"); }
        IReadOnlyList<TreeNode> moved;
        // MoveAll returns the nodes it actually moved; an empty result ends here with no save.
        try { moved = TreeMoves.MoveAll(this.Index, ids, target); }
        catch (InvalidOperationException) { return false; }   // cycle: no change, no dirty flag
        if (moved.Count == 0) { return false; }
        this.ExpandByApp(target.Id);
        var allPlaced = true;
        TreeNodeViewModel? select = null;
        foreach (var node in moved)
        {
            var vm = this.Place(node);
            allPlaced &= vm is not null;
            // The first row placed becomes the selection and is shown.
            select ??= vm;
        }
        return this.CommitPlaced(allPlaced, select, show: true);
    }

    public TreeNode? Duplicate(TreeNode original)
    {
        // The copy goes right after the position ParentForCopy names; Place then builds its row there.
        var copy = this.PrepareDuplicate(original);
        if (copy is null) { return null; }
        // If pos is not in the folder's list, IndexOf gives -1 and the copy goes in first.
        var (copyParent, pos) = Managed.ParentForCopy(original, this.Index, this.WtSyncOn);
        copyParent.Children.Insert(copyParent.Children.IndexOf(pos) + 1, copy);
        var placed = this.Place(copy);
        // The commit result is ignored: the copy stays in the tree in memory even when the save
        // failed.
        this.CommitPlaced(placed is not null, placed, show: true);
        return copy;
    }

    /// <summary>Everything a duplicate needs except the insertion: the copy, whose own passwords and key passphrases were copied in the vault under its fresh ids. Null when the original is not in the tree or the vault refuses the copies.</summary>
    public TreeNode? PrepareDuplicate(TreeNode original)
    {
        // A node the index gives no parent for is not duplicated.
        if (this.Index.ParentOf(original.Id) is null) { return null; }
        // remap pairs each original id with the copy's new id; the vault copies below follow those
        // pairs.
        var (copy, remap) = TreeCopy.Duplicate(original);
        var copiedSecrets = new List<string>();       // keys written so far, for the rollback below
        try
        {
            // The copy must be able to connect the same way the original does: one vault copy per (old -> new) pair.
            foreach (var (oldId, newId) in remap)
            {
                foreach (var (oldKey, newKey) in new[]
                {
                    (VaultKeys.Password(oldId), VaultKeys.Password(newId)),
                    (VaultKeys.KeyPassphrase(oldId), VaultKeys.KeyPassphrase(newId)),
                })
                {
                    var secret = this._vault.Get(oldKey);
                    // Ids without a stored secret are skipped, so only secrets actually written
                    // are listed for the rollback.
                    if (secret is null) { continue; }
                    this._vault.Set(newKey, secret);
                    copiedSecrets.Add(newKey);
                }
            }
        }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            // Remove the copies already written; a second vault failure is swallowed.
            try { foreach (var key in copiedSecrets) { this._vault.Remove(key); } } catch (Exception cleanup) when (IsVaultFailure(cleanup)) { }
            this.ReportVaultFailure(ex);
            return null;
        }
        // The copy is not inserted here; Duplicate or another caller inserts it and commits.
        return copy;
    }

    public bool DeleteNode(TreeNode node) => this.DeleteNodes([node]);

    /// <summary>Deletes a set of nodes in one save. The set is collapsed to its topmost nodes; passwords and key passphrases below them are purged in one vault batch first.</summary>
    public bool DeleteNodes(IReadOnlyList<TreeNode> nodes)
    {
        // Collapses the set to its topmost nodes, so a folder and a connection inside it are
        // removed once. Example: selecting folder A and its child x leaves just A.
        var top = TreeSelection.TopLevel(this.Index, nodes.Select(n => n.Id));
        if (top.Count == 0) { return false; }
        if (this.AnyManagedWithin(top)) { return Refused("delete"); }
        // Secrets of every node below the set, in ONE batch: a failure leaves vault and file untouched.
        var secretKeys = top.SelectMany(VaultKeys.Below).Distinct()
            .Where(key => this._vault.Get(key) is not null)
            .ToList();
        try
        {
            if (secretKeys.Count > 0) { this._vault.ApplyBatch([], secretKeys); }
        }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            // The file was never changed, so the tree still matches disk.
            this.ReportVaultFailure(ex);
            return false;
        }

        // Rows are detached while the model and index still hold the nodes, since Remove asks the
        // index for each parent and searches the old siblings for a new selection.
        var removed = this.Remove([.. top], out var selectionGone, out var reselect);
        // The index is not yet rebuilt, so ParentOf still finds each node's parent before the node
        // is taken out of the model.
        foreach (var node in top) { this.Index.ParentOf(node.Id)!.Children.Remove(node); }
        if (!removed) { return this.Commit(rebuild: true); }  // some rows were missing: rebuild to show the model
        this.Index.Rebuild();
        this.ApplyFilter();
        // The replacement row chosen by Remove becomes the selection without scrolling; a null
        // reselect clears the selection.
        if (selectionGone)
        {
            this.Selected = reselect;
            this.Rebuilt?.Invoke(reselect, false);
        }
        return this.Commit(rebuild: false);
    }

    /// <summary>The node's subtree, the node first and then every folder's subtree in child order.</summary>
    private static IEnumerable<TreeNode> NodesIn(TreeNode node)
    {
        yield return node;
        if (node is Folder folder)
        {
            foreach (var child in folder.Children)
            {
                foreach (var n in NodesIn(child)) { yield return n; }
            }
        }
    }

    /// <summary>How many nodes use the credential (delete prompt); the walk lives in TreeCounts.</summary>
    public CredentialUsage CountUsing(Credential credential) => TreeCounts.Usage(this.Index, credential.Id);

    /// <summary>Stores a new credential (existing == null) or writes changes back to an existing one. Name and user are the model's; the password lives in the vault.</summary>
    public Credential? SaveCredential(Credential? existing, string name, string username, string password)
    {
        // A new credential reaches the document only after its vault write succeeded.
        var cred = existing ?? new Credential();
        // An empty box removes a stored password; the dialog never reads it back.
        try { SyncSecret(VaultKeys.Password(cred.Id), password); }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            this.ReportVaultFailure(ex);
            return null;
        }
        cred.Name = name;
        cred.Username = username;
        if (existing is null) { this.Document.Credentials.Add(cred); }
        // A failed save returns null, though the credential stays in the document in memory.
        return this.Commit() ? cred : null;
    }

    /// <summary>Saves the user/password entered at a connection's login prompt. Targets the credential CredentialSaveTarget picks, or gives the connection a new own credential. On a save failure everything is rolled back. Returns true on success.</summary>
    public bool SavePromptedCredential(Guid connectionId, string username, string password)
    {
        if (this.Index.Find(connectionId) is not Connection c) { return false; }
        var createdNew = false;
        // Pick chooses an existing credential to overwrite; null means none fits, so a new own
        // credential named after the connection is made.
        var cred = CredentialSaveTarget.Pick(c, this.Index, this.Document.Credentials, username);
        if (cred is null)
        {
            createdNew = true;
            cred = new Credential { Name = c.Name, Username = username };
        }
        var key = VaultKeys.Password(cred.Id);
        string? oldSecret;
        string oldUser;
        Credential? oldOwn;
        Guid? oldSavedId;
        bool oldInherit;
        // The old secret is read before the write so a failed save can put it back.
        try { oldSecret = this._vault.Get(key); this._vault.Set(key, password); }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            this.ReportVaultFailure(ex);
            return false;
        }
        // Snapshots are taken only after the vault write succeeded; until then the model has not
        // changed.
        oldUser = cred.Username; oldOwn = c.OwnCredential; oldSavedId = c.SavedCredentialId; oldInherit = c.InheritCredential;
        cred.Username = username;
        if (createdNew)
        {
            // The connection switches to the new own credential, dropping any saved or inherited
            // one.
            c.OwnCredential = cred; c.SavedCredentialId = null; c.InheritCredential = false;
        }
        // rollsBackOnFailure keeps Commit from raising Changed on failure, because the code below
        // undoes every step.
        if (this.Commit(rollsBackOnFailure: true, rebuild: true)) { return true; }
        // The credential is not saved this session, and the next connection prompts again.
        cred.Username = oldUser;
        c.OwnCredential = oldOwn; c.SavedCredentialId = oldSavedId; c.InheritCredential = oldInherit;
        try
        {
            // A secret that did not exist before is removed; otherwise the old value is written
            // back.
            if (oldSecret is null) { this._vault.Remove(key); }
            else { this._vault.Set(key, oldSecret); }
        }
        catch (Exception ex) when (IsVaultFailure(ex)) { /* rollback is best-effort */ }
        // The tree was rebuilt from the changed document; rebuild it from the restored one.
        this.Rebuild();
        this.NotifyChanged();
        return false;
    }

    /// <summary>Applies a multi-edit to copies of the selected connections and commits once. If the vault refuses the write, nothing is committed and the document stays untouched; a failed save rolls everything back.</summary>
    public bool ApplyMultiEdit(MultiEditChanges changes, IReadOnlyList<Connection> connections)
    {
        // Duplicate ids are dropped so each connection is edited once.
        var ids = connections.Select(c => c.Id).Distinct().ToList();
        // Re-resolve the ids: a connection can be deleted between the dialog and this point.
        var kept = ids.Select(id => this.Index.Find(id) as Connection).OfType<Connection>().ToList();
        var lost = ids.Count - kept.Count;
        if (lost > 0)
        {
            this.ShowError(kept.Count == 0
                ? "The selected connections no longer exist. Nothing was changed."
                : $"{lost} of the selected connections no longer exist{(lost == 1 ? "s" : "")}; the change applies to the others.");
        }
        if (changes.IsEmpty || kept.Count == 0) { return false; }
        // Checked before anything is copied, so a stale choice refuses cleanly.
        if (changes.Credential is CredentialChange.Saved { Id: { } keepId }
            && this.Document.Credentials.All(c => c.Id != keepId))
        {
            this.ShowError("The chosen saved credential no longer exists. Nothing was changed.");
            return false;
        }
        // Edits go to snapshots, not the live connections, so the document keeps its old nodes
        // until the swap below.
        var snapshot = kept.Select(TreeCopy.Snapshot).ToList();
        MultiEditUndo undo;
        // Apply returns the snapshots that actually changed, with an undo record able to restore
        // the vault.
        try { undo = MultiEdit.Apply(changes, snapshot, this._vault); }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            // The file was never changed, so nothing has to be undone and the document stays as it was.
            this.ReportVaultFailure(ex);
            return false;
        }
        if (undo.Changed.Count == 0) { return true; }                // nothing did change: no save
        var byId = kept.ToDictionary(c => c.Id);
        // Maps each changed snapshot back, by id, to the live connection it replaces.
        var oldNodes = undo.Changed.Select(c => byId[c.Id]).ToList();
        // The selection is restored only when it is one of the edited connections.
        var selectedId = this.Selected is { } sel && byId.ContainsKey(sel.Id) ? sel.Id : (Guid?)null;
        // Swaps from[i] for to[i] at the same position in its parent's list, then rebuilds those
        // rows; both lists must have the same length and matching order.
        Func<IReadOnlyList<Connection>, IReadOnlyList<Connection>, bool> replace = (from, to) =>
        {
            for (var i = 0; i < from.Count; i++)
            {
                var parent = this.Index.ParentOf(from[i].Id)!;
                parent.Children[parent.Children.IndexOf(from[i])] = to[i];
            }
            // Re-place every swapped node; the filter runs only when all rows were placed.
            var placedAll = true;
            foreach (var connection in to) { placedAll &= this.Place(connection) is not null; }
            if (placedAll) { this.ApplyFilter(); }
            if (selectedId is { } id && this._vms.TryGetValue(id, out var vm)) { this.Selected = vm; }
            return placedAll;
        };
        // Tells the view about the selection only when the edited connection is still selected.
        Action refocus = () =>
        {
            if (selectedId is { } focusId && this.Selected is { } current && current.Id == focusId)
            {
                this.Rebuilt?.Invoke(current, false);
            }
        };
        var placed = replace(oldNodes, undo.Changed);
        // A full rebuild happens only when a row could not be placed; on a failed save Changed is
        // withheld because the code below restores the model.
        var ok = this.Commit("The connections were not changed.", rollsBackOnFailure: true, rebuild: !placed);
        if (ok)
        {
            if (placed) { refocus(); }
        }
        else
        {
            // The vault is restored first, then the old instances are swapped back into their
            // slots.
            undo.Rollback(this._vault);
            if (replace(undo.Changed, oldNodes)) { refocus(); }
            else { this.Rebuild(); }  // the re-place failed: the tree matches the model instead
            this.NotifyChanged();
        }
        return ok;
    }

    /// <summary>Stores the key passphrase for an existing connection in the vault. Returns false when the connection is gone or the vault refused the write.</summary>
    public bool SaveKeyPassphrase(Guid connectionId, string passphrase)
    {
        // A connection that is no longer in the tree gets no passphrase.
        if (this.Index.Find(connectionId) is not Connection) { return false; }
        try
        {
            // No Commit: the passphrase lives only in the vault, so only a backup is requested.
            this._vault.Set(VaultKeys.KeyPassphrase(connectionId), passphrase);
            this.BackupRequested?.Invoke();
            return true;
        }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            this.ReportVaultFailure(ex);
            return false;
        }
    }

    /// <summary>Whether the host key of an SSH connection is pinned in the known_hosts cache. Always false without a cache, for non-SSH connections and for a blank host.</summary>
    public bool HasTrustedHostKey(Connection c)
    {
        if (this.KnownHosts is null || c.Type != ConnectionType.Ssh || string.IsNullOrWhiteSpace(c.Host)) { return false; }
        // IO or access errors while reading the cache count as no trusted key.
        try { return this.KnownHosts.Find(c.Host, c.EffectivePort) is not null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Removes the connection's pinned host-key entry. False when there is no cache; null, after an error message, when the cache could not be updated.</summary>
    public bool? ForgetHostKey(Connection c)
    {
        if (this.KnownHosts is null) { return false; }
        // Returns whatever Forget reports for this host and port.
        try { return this.KnownHosts.Forget(c.Host, c.EffectivePort); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            this.ShowError("Could not update known_hosts.json: " + ex.Message);
            return null;
        }
    }

    /// <summary>Removes a saved credential from the list and the vault and blanks every node that used it so it falls back to inherit/none. False when the vault write was refused, without touching anything.</summary>
    public bool DeleteCredential(Credential cred)
    {
        // Vault first: nothing in the model has been changed yet, so a refused
        // write leaves both the stored password and every node exactly as they were.
        try { _vault.Remove(VaultKeys.Password(cred.Id)); }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            this.ReportVaultFailure(ex);
            return false;
        }
        // Every node that referenced the credential, folders included, loses the reference; own
        // credentials are not touched.
        foreach (var node in this.Index.AllNodes().Where(c => c.SavedCredentialId == cred.Id))
        {
            node.SavedCredentialId = null;
        }
        this.Document.Credentials.Remove(cred);
        return this.Commit();
    }

    /// <summary>Applies an import and saves it. On any failure the tree is rebuilt from the document, the temporary expansion is undone and false is returned.</summary>
    /// <param name="fileKept">The caller keeps the export file, so the failure message says it can be retried.</param>
    public bool ApplyImport(ImportResult r, bool fileKept)
    {
        // The prior expansion is remembered so the temporary expansion can be undone on failure.
        var wasExpanded = _expansion.IsExpanded(r.Root.Id);
        this.ExpandByApp(r.Root.Id);
        _selectAfterRebuild = r.Root.Id;
        try
        {
            // ImportApplier.Apply gets a commit callback whose failure message mentions the kept
            // export file; a true result returns at once.
            if (ImportApplier.Apply(this.Document, r, _vault, () => this.Commit(
                    fileKept
                        ? "The import could not be saved. Nothing was changed, and your export file was kept so you can try again."
                        : "The import could not be saved. Nothing was changed.",
                    rollsBackOnFailure: true), false, null, null))
            {
                return true;
            }
        }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            // A vault failure is reported and falls through to the cleanup below, returning false.
            this.ReportVaultFailure(ex);
        }
        catch
        {
            // Do not leave a temporarily expanded folder behind.
            if (!wasExpanded) { _expansion.SetByUser(r.Root.Id, expanded: false); }
            // Any other exception gets the same cleanup and is then rethrown.
            this.Rebuild();
            this.NotifyChanged();
            throw;
        }
        if (!wasExpanded) { _expansion.SetByUser(r.Root.Id, expanded: false); }
        this.Rebuild();
        this.NotifyChanged();
        return false;
    }

    private static bool Refused(string what)
    {
        // Only a log line is written; the caller gets false.
        Log("refused to " + what + " the Windows Terminal folder (managed by the sync)");
        return false;
    }

    /// <summary>
    /// Recomputed from the data root on each access.
    /// </summary>
    public string KeysFolder => Path.Combine(this.DataRoot, "keys");

    /// <summary>Shown by ApplyDtsxImport on a failure.</summary>
    public const string DtsxImportFailedMessage = "The import failed. Nothing was changed.";

    /// <summary>Applies a .dtsx import and saves it, merging its host keys into the cache. Host keys the import newly added are removed again when the save fails.</summary>
    public bool ApplyDtsxImport(DtsxImportResult r)
    {
        IReadOnlyList<string> addedHosts = Array.Empty<string>();
        // Unless the import lands at the root, its folder is expanded and selected.
        var targetId = !r.LandAtRoot ? r.Root.Id : (Guid?)null;
        if (targetId is { } tid) { this.ExpandByApp(tid); _selectAfterRebuild = tid; }
        try
        {
            // Besides the commit, Apply gets two host-key callbacks: one merges the import's keys
            // into the cache, recording what it added and what conflicted, and one removes exactly
            // the added keys again.
            var done = ImportApplier.Apply(this.Document, r, _vault, () => this.Commit(DtsxImportFailedMessage, rollsBackOnFailure: true), () =>
            {
                if (this.KnownHosts is null || r.KnownHosts.Count == 0) { return; }
                var (added, conflicts) = this.KnownHosts.MergeMissing(r.KnownHosts);
                addedHosts = added;
                r.Report.KnownHostConflicts.AddRange(conflicts);
            }, () =>
            {
                // A removal error is only logged by type, so the import's own failure handling
                // continues.
                try { if (addedHosts.Count > 0) { this.KnownHosts?.Remove(addedHosts); } }
                catch (Exception ex) { Log("dtsx import: removing added host keys failed (" + ex.GetType().Name + ")"); }
            });
            if (done) { return true; }
        }
        catch (Exception ex)
        {
            // Log only the exception type; a vault exception can carry secrets in its message.
            Log("dtsx import failed: " + ex.GetType().Name);
            if (IsVaultFailure(ex)) { this.BackupRequested?.Invoke(); }
            this.ShowError(DtsxImportFailedMessage);
        }
        // Unlike ApplyImport, the target folder is collapsed whatever its state was before.
        if (targetId is { } t) { _expansion.SetByUser(t, expanded: false); }
        this.Rebuild();
        this.NotifyChanged();
        return false;
    }

    /// <summary>Optionally rebuilds the tree, then saves the document. Returns false when the save failed. Subscribers are told about the change unless a failed save is rolled back by the caller.</summary>
    private bool Commit(string? failureMessage = null, bool rollsBackOnFailure = false, bool rebuild = true, bool quiet = false)
    {
        // Times the rebuild and the save separately for the slow-commit log at the end.
        var watch = Stopwatch.StartNew();
        if (rebuild) { this.Rebuild(); }
        var rebuildMs = watch.ElapsedMilliseconds;
        bool ok;
        var saved = false;
        // True only during the save and only for commits whose caller undoes a failure.
        this.IsSettling = rollsBackOnFailure;
        try
        {
            // Without CanSave the change counts as done and stays in memory.
            if (!this.CanSave)
            {
                ok = true;
            }
            else
            {
                try
                {
                    _store.Save(this.Document);
                    ok = saved = true;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    ok = false;
                    var show = true;
                    if (DataFolderMissingState.IsFolderGone(ex, this.DataRoot))
                    {
                        Log("connections.json not saved: the data folder is missing (" + ex.GetType().Name + ")");
                        // A missing data folder shows a popup only when DataFolder asks for one or
                        // the caller supplied its own message.
                        show = this.DataFolder.ConnectionsSaveFailed() || failureMessage is not null;
                    }
                    if (quiet)
                    {
                        show = false;
                        Log("connections.json not saved after a background change (" + ex.GetType().Name + "); kept in memory");
                    }
                    if (show)
                    {
                        this.ShowError(failureMessage is null
                            ? "Could not save connections.json: " + ex.Message + "\nYour change is kept in memory only."
                            : failureMessage + "\n\nCould not save connections.json: " + ex.Message);
                    }
                }
            }
        }
        finally { this.IsSettling = false; }
        var saveMs = watch.ElapsedMilliseconds - rebuildMs;
        if (saved)
        {
            try { this.DataFolder.ConnectionsSaved(); }
            catch (Exception ex) { Log("clearing the data folder banner failed: " + ex.GetType().Name); }
        }
        // Notifications go out after success, and after a failure the caller does not undo; a
        // failed commit that the caller rolls back stays silent, since that caller restores the
        // model and notifies itself.
        if (ok || !rollsBackOnFailure)
        {
            EventInvoker.InvokeEach(this.Changed, ex => Log("a change subscriber failed after the commit: " + ex.GetType().Name));
            EventInvoker.InvokeEach(this.BackupRequested, ex => Log("a backup request failed after the commit: " + ex.GetType().Name));
        }
        // Only commits of 150 ms or more are logged. Example: rebuild 40 ms, save 100 ms, total
        // 160 ms logs after as 20 ms.
        if (watch.ElapsedMilliseconds >= 150)
        {
            Log($"commit took {watch.ElapsedMilliseconds} ms (rebuild {(rebuild ? rebuildMs.ToString() : "skipped")}, "
                + $"save {saveMs}, after {watch.ElapsedMilliseconds - rebuildMs - saveMs}; {_vms.Count} items)");
        }
        return ok;
    }

    /// <summary>Saves again after an earlier save failed because the data folder was missing. True when nothing is pending or the save worked.</summary>
    public bool RetryUnsavedSave()
    {
        // Nothing pending, or saving turned off, counts as success.
        if (!this.DataFolder.ConnectionsUnsaved || !this.CanSave) { return true; }
        try { _store.Save(this.Document); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log("connections.json still not saved (" + ex.GetType().Name + ")");
            return false;
        }
        Log("connections.json saved after the data folder came back");
        try { this.DataFolder.ConnectionsSaved(); }
        catch (Exception ex) { Log("clearing the data folder banner failed: " + ex.GetType().Name); }
        // Only a backup request follows; Changed is not raised.
        EventInvoker.InvokeEach(this.BackupRequested, ex => Log("a backup request failed after the save: " + ex.GetType().Name));
        return true;
    }

    /// <summary>
    /// Exceptions outside these three types are not treated as vault failures and propagate past
    /// the vault catches.
    /// </summary>
    private static bool IsVaultFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or CryptographicException;

    private static string VaultMessage(Exception ex)
    {
        // A refused write gets its own fixed message; every other failure shows the exception's
        // message.
        if (ex is not VaultWriteRefusedException)
        {
            return "The credentials file (vault.dat) could not be updated: " + ex.Message;
        }
        return "The credentials file (vault.dat) could not be read or backed up, so DirtyTS will not overwrite it. Passwords cannot be saved this session. It may have been copied from another Windows user; check the backup files next to it.";
    }

    partial void OnFilterChanged(string value)
    {
        // Stop then Start restarts the 150 ms wait, so typing three letters quickly filters once,
        // after the last one.
        _filterTimer.Stop();
        _filterTimer.Start();
    }
}
