/*
 * Keeps one folder's rows and breadcrumb in step with the connection tree and shows them in a view
 * bound to this tab. The constructor fills both, creates that view collapsed, and subscribes to
 * the tree's Changed event. Each change finds the folder again by id: the tab closes itself when
 * the folder is gone, and otherwise refreshes its title, breadcrumb and rows. NavigateTo swaps the
 * folder in place and raises Navigated with a node to select, unless the shell already has a tab
 * for that folder. Dispose unsubscribes, and OnTreeChanged does nothing once the tab is disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DirtyTS.Core.Model;
using DirtyTS.Core.Tree;
using DirtyTS.Core.Util;
using DirtyTS.Diagnostics;
using DirtyTS.Views;

namespace DirtyTS.ViewModels
{
    /// <summary>
    /// A folder contents view — every child of a folder, one per row — as a document tab.
    /// <see cref="GoUp"/> replaces this tab's folder: it navigates in place rather than opening
    /// one tab per level.
    /// </summary>
    public sealed class FolderTabViewModel : TabItem
    {
        private readonly ConnectionTreeViewModel _tree;
        private readonly FolderView _view;
        /// <summary>
        /// Set once by Dispose, so a tree change raised after closing does no work.
        /// </summary>
        private bool _disposed;

        // Rows sync in place (see SyncRows) instead of being rebuilt on every refresh.
        public ObservableCollection<FolderRowViewModel> Rows { get; } = [];
        public ObservableCollection<BreadcrumbSegment> Breadcrumb { get; } = [];

        public FolderTabViewModel(ShellViewModel shell, ConnectionTreeViewModel tree, Folder folder)
            : base(shell)
        {
            _tree = tree;
            Folder = folder;
            // Either resource stays null if it is missing or there is no current Application.
            Icon = Application.Current?.TryFindResource("FolderIcon") as Geometry;
            IconBrush = Application.Current?.TryFindResource("FolderBrush") as Brush;
            UpdateFromFolder();
            TrySyncRows();
            // The view starts collapsed, and SyncViewVisibility shows it only while the tab is
            // active and its window is shown.
            _view = new FolderView { DataContext = this, Visibility = Visibility.Collapsed };
            _tree.Changed += OnTreeChanged;
        }

        public ConnectionTreeViewModel Tree => _tree;
        public Folder Folder { get; private set; }
        public override Guid NodeId => Folder.Id;
        public override FrameworkElement View => _view;

        /// <summary>
        /// Compared by id, because Folder is replaced by a fresh lookup on each tree change.
        /// </summary>
        private bool IsRoot => Folder.Id == _tree.Document.Root.Id;

        public event Action<Guid?>? Navigated; // (id of a node to select, e.g. the folder we came up from)

        private void UpdateFromFolder()
        {
            Title = IsRoot ? "All connections"
                : string.IsNullOrWhiteSpace(Folder.Name) ? "(unnamed folder)" : Folder.Name;
            ToolTip = CredentialText.FolderPath(_tree, Folder);
            BandBrush = TreeNodeViewModel.BrushFromHex(_tree.Index.EffectiveColor(Folder.Id));

            // Breadcrumb from root down to this folder.
            var chain = new List<Folder>();
            // Walks up the parent links and inserts each folder at the front, so the chain runs
            // root-first: root > A > B gives [root, A, B].
            for (Folder? f = Folder; f is not null; f = _tree.Index.ParentOf(f.Id)) chain.Insert(0, f);
            var segments = chain.Select((f, i) => new BreadcrumbSegment(
                f.Id,
                f.Id == _tree.Document.Root.Id ? "(root)"
                    : string.IsNullOrWhiteSpace(f.Name) ? "(unnamed folder)" : f.Name,
                i == 0,
                i == chain.Count - 1)).ToList();
            // Replaces the segments only when they differ, so an edit elsewhere in the tree leaves
            // the bound collection untouched.
            if (!segments.SequenceEqual(Breadcrumb))
            {
                Breadcrumb.Clear();
                foreach (var s in segments) Breadcrumb.Add(s);
            }
        }

        private void SyncRows()
        {
            // Order follows Children.
            var children = Folder.Children;
            var byId = new Dictionary<Guid, TreeNode>();
            // TryAdd keeps the first node for a repeated id, so a duplicate child gives one row
            // instead of throwing.
            foreach (var c in children) byId.TryAdd(c.Id, c);
            var order = byId.Keys.ToList();

            var creds = _tree.Document.Credentials;
            // Rows are matched to the order by Id, new ids get rows from the factory, and
            // Rows.Move is passed as the move callback.
            ListSync.Apply(Rows, order, r => r.Id,
                id => new FolderRowViewModel(byId[id], FolderRow.From(byId[id], creds)),
                (from, to) => Rows.Move(from, to));

            // Every row is updated from its current node, because a row that was kept may still
            // show an old name or credential.
            foreach (var row in Rows)
            {
                var node = byId[row.Id];
                row.Update(node, FolderRow.From(node, creds));
            }
        }

        private void OnTreeChanged()
        {
            if (_disposed) return;
            try
            {
                // Finds the folder again by id; if it has been deleted, the tab closes itself.
                if (_tree.Index.Find(Folder.Id) is not Folder f)
                {
                    Shell.Close(this);
                    return;
                }
                Folder = f;
                UpdateFromFolder();
                SyncRows();
            }
            catch (Exception ex) { AppLog.Write($"folder tab refresh failed: {ex.GetType().Name}"); }
        }

        /// <summary>
        /// Used by the constructor, so a failed first sync is logged and the tab is still built.
        /// </summary>
        private void TrySyncRows()
        {
            try { SyncRows(); }
            catch (Exception ex) { AppLog.Write($"folder tab refresh failed: {ex.GetType().Name}"); }
        }

        // -------------------------------------------------------------- actions

        /// <summary>Activate a row: a connection opens a tab; a folder navigates into it.</summary>
        public void Activate(FolderRowViewModel row)
        {
            // Looks the node up again because the row may be older than the tree.
            var node = _tree.Index.Find(row.Id);
            if (node is null) return;
            if (node is Folder f) NavigateTo(f.Id);
            else if (node is Connection c) Shell.Open(c);
        }

        public void OpenConnections(IReadOnlyList<Guid> ids)
        {
            // Ids that are not found, or are not connections, drop out: three ids with one folder
            // open two connections.
            var connections = ids.Select(id => _tree.Index.Find(id)).OfType<Connection>().ToList();
            if (connections.Count == 0) return;
            try
            {
                Shell.OpenMany(connections);
            }
            catch (Exception ex) { AppLog.Write($"open from the folder view failed: {ex.GetType().Name}"); }
        }

        /// <summary>Go up one level, replacing this tab's folder. Selects the folder we came up
        /// from. No-op at the root.</summary>
        public void GoUp()
        {
            var parent = _tree.Index.ParentOf(Folder.Id);
            // Passing the current folder's id lets the Navigated listener select the folder just
            // left.
            if (parent is not null) NavigateTo(parent.Id, Folder.Id);
        }

        public void NavigateTo(Guid folderId, Guid? select = null)
        {
            if (folderId == Folder.Id) return;
            if (_tree.Index.Find(folderId) is not Folder f) return;
            // If another tab already shows that folder, the shell activates it and this tab keeps
            // its folder.
            if (Shell.ActivateExistingFolder(folderId, this)) return;
            Folder = f;
            // NodeId is derived from Folder, so its change must be raised by hand.
            OnPropertyChanged(nameof(NodeId));
            // Clearing first means rows of the old folder are never matched or moved; every row is
            // built anew.
            Rows.Clear();
            UpdateFromFolder();
            SyncRows();
            Navigated?.Invoke(select);
        }

        protected override void ActiveChanged() => SyncViewVisibility();

        internal override void SyncViewVisibility() =>
            _view.Visibility = IsActive && WindowShown ? Visibility.Visible : Visibility.Collapsed;

        internal override void FocusContent() => _view.FocusContent();

        public override void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Unsubscribing stops the tree from calling back into this closed tab.
            _tree.Changed -= OnTreeChanged;
        }
    }
}
