/*
 * Reduces a set of selected ids to its top-level nodes. It walks depth first from the root and
 * stops descending at each selected node.
 */
using DirtyTS.Core.Model;

namespace DirtyTS.Core.Tree;

public static class TreeSelection
{
    /// <summary>
    /// The selection's own roots: nodes whose parent isn't also selected, in tree order. A selected
    /// folder makes its whole subtree one node - acting on a subtree's members as well as the
    /// subtree itself is the same operation twice.
    /// </summary>
    public static IReadOnlyList<TreeNode> TopLevel(TreeIndex index, IEnumerable<Guid> ids)
    {
        // Root and ids the index doesn't know are dropped, and duplicates collapse in the set.
        var selected = ids.Where(id => id != index.Root.Id && index.Find(id) is not null).ToHashSet();
        var top = new List<TreeNode>();
        if (selected.Count == 0) return top;    // don't bother walking an empty selection
        void Walk(Folder f)
        {
            foreach (var child in f.Children)
            {
                // A selected node is taken and its subtree skipped, so selected descendants of a
                // selected folder never appear. Order follows the tree, not the input.
                if (selected.Contains(child.Id)) top.Add(child);
                else if (child is Folder sub) Walk(sub);
            }
        }
        Walk(index.Root);
        return top;
    }
}
