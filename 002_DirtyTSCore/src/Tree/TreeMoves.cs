/*
 * Moves a multi-selection into one folder through TreeIndex.MoveTo. CanMoveInto guards against
 * cycles. Plan reduces the selection to its top-level nodes through TreeSelection.TopLevel and
 * drops those already directly in the target. MoveAll checks, plans, then sends each planned node
 * to the end of the target in tree order. HasWorkFor runs the same plan without moving anything,
 * so a caller can tell beforehand whether a drop changes the tree.
 */
using DirtyTS.Core.Model;

namespace DirtyTS.Core.Tree;

/// <summary>Moving a selection of nodes into a folder. Drops carry every selected row, and a
/// folder selected along with its contents is one node to move - its children travel with it
/// rather than being moved out of it one by one.
/// Pure over the index so it can be tested without WinForms; the UI only resolves the drop point.</summary>
public static class TreeMoves
{
    /// <summary>True when no id is the target folder or one of its ancestors - moving a folder
    /// into itself or its descendant is a cycle.</summary>
    public static bool CanMoveInto(TreeIndex index, IEnumerable<Guid> ids, Folder target)
    {
        var set = ids.ToHashSet();
        // Walks from the target up to Root. The root's id is skipped, so a selection that includes
        // the root never blocks the move.
        for (var f = (Folder?)target; f is not null; f = index.ParentOf(f.Id))
            if (f.Id != index.Root.Id && set.Contains(f.Id)) return false;
        return true;
    }

    /// <summary>False when <see cref="MoveAll"/> would do nothing - every selected node already
    /// sits in the target folder.</summary>
    public static bool HasWorkFor(TreeIndex index, IEnumerable<Guid> ids, Folder target) =>
        Plan(index, ids, target).Count > 0;

    /// <summary>Move every node into the target folder, in tree order, each to the end.</summary>
    public static IReadOnlyList<TreeNode> MoveAll(TreeIndex index, IEnumerable<Guid> ids, Folder target)
    {
        // The ids are materialised once because both CanMoveInto and Plan read them.
        var list = ids.ToList();
        if (!CanMoveInto(index, list, target))
            throw new InvalidOperationException("Cannot move a folder into itself or its descendant.");
        // Plan drops only direct children of the target; a node deeper inside it is still moved up
        // to the target's end. The plan is fixed before the first move.
        var movable = Plan(index, list, target);
        // Appending each in turn keeps the selection's tree order at the end of the target.
        foreach (var node in movable) index.MoveTo(node.Id, target.Id, int.MaxValue);
        return movable;
    }

    /// <summary>Which of the ids <see cref="MoveAll"/> would actually move: the selection's own
    /// roots, minus anything already inside the target folder.</summary>
    private static List<TreeNode> Plan(TreeIndex index, IEnumerable<Guid> ids, Folder target) =>
        TreeSelection.TopLevel(index, ids).Where(n => index.ParentOf(n.Id) != target).ToList();
}
