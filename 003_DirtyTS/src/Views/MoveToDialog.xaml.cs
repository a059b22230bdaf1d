/*
 * Mirrors every folder under the document root as FolderItem rows. Each row is enabled only when
 * TreeMoves.CanMoveInto and the view model's AcceptsChildren both allow the chosen nodes there. If
 * all nodes share one parent, that folder is marked, its ancestors are expanded and it is
 * preselected. Selection changes, double-clicks and the Move button all pass through CanMoveTo. On
 * success it sets Target and closes with DialogResult true.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using DirtyTS.Core.Model;
using DirtyTS.Core.Tree;
using DirtyTS.ViewModels;

namespace DirtyTS.Views;

/// <summary>Picks a target folder for moving items.</summary>
public partial class MoveToDialog : Window
{
    /// <summary>One row of the folder tree — lit or greyed from the start, never re-evaluated after.</summary>
    /// <remarks>IsExpanded/IsSelected are observable and two-way bound so the "current folder"
    /// path opens highlighted.</remarks>
    public sealed partial class FolderItem(Folder folder, string name, bool isEnabled, bool isCurrent)
        : ObservableObject
    {
        public Folder Folder { get; } = folder;

        public string Name { get; } = name;

        public ObservableCollection<FolderItem> Children { get; } = [];

        public bool IsEnabled { get; } = isEnabled;

        public Visibility CurrentVisibility { get; } = isCurrent ? Visibility.Visible : Visibility.Hidden;

        [ObservableProperty] private bool _isExpanded;

        [ObservableProperty] private bool _isSelected;
    }

    private readonly TreeIndex _index;
    private readonly IReadOnlyCollection<Guid> _ids;

    public MoveToDialog(ConnectionTreeViewModel vm, IReadOnlyCollection<TreeNode> nodes)
    {
        InitializeComponent();
        _index = vm.Index;
        _ids = nodes.Select(n => n.Id).ToList();
        PromptText.Text = nodes.Count == 1 ? $"Move \"{nodes.First().Name}\" to:" : $"Move {nodes.Count} items to:";
        // Distinct parents: three nodes taken from two folders give two entries, so current stays
        // null and no row is marked or preselected.
        var parents = nodes.Select(n => _index.ParentOf(n.Id)).Distinct().ToList();
        Folder? current = parents.Count == 1 ? parents[0] : null;

        // Recurses depth-first over folder children only, skipping other entries.
        FolderItem Add(Folder f, string name)
        {
            var item = new FolderItem(f, name,
                TreeMoves.CanMoveInto(_index, _ids, f) && vm.AcceptsChildren(f), ReferenceEquals(f, current));
            foreach (var child in f.Children.OfType<Folder>())
                item.Children.Add(Add(child, child.Name));
            return item;
        }

        var root = Add(vm.Document.Root, "(root)");
        // Expanded even without a current folder so the top-level folders show on open.
        root.IsExpanded = true;
        Folders.ItemsSource = new[] { root };
        if (current is not null)
        {
            var itemOfCurrent = Find(root, current);
            if (itemOfCurrent is not null)
            {
                // Walks up from the current folder's parent to the root, expanding each ancestor
                // so the selected row is visible.
                for (Folder? f = _index.ParentOf(current.Id); f is not null; f = _index.ParentOf(f.Id))
                {
                    var ancestorItem = Find(root, f);
                    if (ancestorItem is not null) ancestorItem.IsExpanded = true;
                }
                // The two-way binding selects the row, which raises SelectedItemChanged and so
                // sets the Move button's initial state.
                itemOfCurrent.IsSelected = true;
            }
        }
    }

    private static FolderItem? Find(FolderItem item, Folder f)
    {
        if (ReferenceEquals(item.Folder, f)) return item;
        foreach (var child in item.Children)
        {
            var found = Find(child, f);
            if (found is not null) return found;
        }
        return null;
    }

    private FolderItem? Picked => Folders.SelectedItem as FolderItem;

    /// <summary>
    /// An enabled row can still fail here when HasWorkFor returns false, leaving Move disabled.
    /// </summary>
    private bool CanMoveTo(FolderItem? item) =>
        item is not null && item.IsEnabled && TreeMoves.HasWorkFor(_index, _ids, item.Folder);

    private void Folders_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) =>
        MoveButton.IsEnabled = CanMoveTo(Picked);

    private void Item_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // only the row under the cursor: the same event bubbles up to ancestor
        // TreeViewItems, which between them handled one double-click repeatedly
        if (sender is not TreeViewItem item || !item.IsSelected || e.Handled)
            return;
        // Marked handled first so the bubbled copies on ancestor rows return early.
        e.Handled = true;
        if (CanMoveTo(Picked))
            Move_Click(sender, e);
    }

    private void Move_Click(object sender, RoutedEventArgs e)
    {
        // Checked again because the double-click handler calls this directly.
        if (!CanMoveTo(Picked)) return;
        Target = Picked!.Folder;
        // Closing via Cancel never reaches here, so Target stays null.
        DialogResult = true;
    }

    public Folder? Target { get; private set; }
}
