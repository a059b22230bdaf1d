/*
 * Keeps two dictionaries over a folder tree, built lazily: id to node, and id to containing
 * folder. Every read and move calls EnsureBuilt first, so the tables fill on first use. After that
 * only MoveTo keeps them current, so any other edit to child lists needs an explicit Rebuild or
 * lookups go stale. MoveTo rewrites the folders' child lists and the parent entry together.
 * AllConnections walks the live tree rather than the tables, so it follows Children order.
 */
using System.Diagnostics.CodeAnalysis;
using DirtyTS.Core.Model;

namespace DirtyTS.Core.Tree;

/// <summary>
/// Lookup and structure operations over an in-memory folder tree.
/// </summary>
public sealed class TreeIndex
{
    /// <summary>
    /// Every node reachable from Root, Root included, keyed by id.
    /// </summary>
    private readonly Dictionary<Guid, TreeNode> _nodes;
    /// <summary>
    /// The containing folder of each non-root node. Root has no entry, so ParentOf(Root.Id) is
    /// null, which is what ends every ancestor walk.
    /// </summary>
    private readonly Dictionary<Guid, Folder> _parents;
    /// <summary>
    /// Set by the first Rebuild and never cleared, so later edits made outside MoveTo aren't picked
    /// up automatically.
    /// </summary>
    private bool _built;

    public TreeIndex(Folder root)
    {
        _nodes = [];
        _parents = [];
        Root = root;
    }

    public Folder Root { get; }

    /// <summary>
    /// Initializes lookup tables the first time a read method is called.
    /// </summary>
    private void EnsureBuilt()
    {
        if (!_built) Rebuild();
    }

    /// <summary>
    /// Rebuilds cached parent-child lookup tables, walking each folder only once so shared folders
    /// can't cause a cycle.
    /// </summary>
    public void Rebuild()
    {
        // Both tables are cleared first, so nodes removed since the last build disappear from
        // them.
        _nodes.Clear();
        _parents.Clear();
        _nodes[Root.Id] = Root;
        // Folders are tracked by reference. A folder listed under two parents is walked once, but
        // its parent entry holds whichever container listed it last.
        var visited = new HashSet<Folder> { Root };

        // Walk the tree and record each node and its immediate container.
        void Walk(Folder f)
        {
            foreach (var c in f.Children)
            {
                _nodes[c.Id] = c;
                _parents[c.Id] = f;
                // Recurse into sub-folders, skipping any already visited.
                if (c is Folder sub && visited.Add(sub)) Walk(sub);
            }
        }
        Walk(Root);
        _built = true;
    }

    /// <summary>
    /// Finds the folder or connection with the requested stable id.
    /// </summary>
    public TreeNode? Find(Guid id) { EnsureBuilt(); return _nodes.GetValueOrDefault(id); }

    /// <summary>
    /// Finds the folder currently containing the requested node.
    /// </summary>
    public Folder? ParentOf(Guid id) { EnsureBuilt(); return _parents.GetValueOrDefault(id); }

    /// <summary>
    /// Returns the nearest non-null terminal color from the node through its ancestor folders.
    /// </summary>
    public string? EffectiveColor(Guid id)
    {
        EnsureBuilt();
        // The lookup starts at the node itself, so its own Color wins over any ancestor's.
        TreeNode? n = Find(id);
        while (n is not null)
        {
            if (n.Color is not null) return n.Color;
            // The walk ends at Root, whose Color is also checked; after Root the parent is null.
            n = _parents.GetValueOrDefault(n.Id);
        }
        return null;
    }

    /// <summary>
    /// Enumerates all folders and connections below the root, excluding the root itself.
    /// </summary>
    public IEnumerable<TreeNode> AllNodes() { EnsureBuilt(); return _nodes.Values.Where(n => n.Id != Root.Id); }

    /// <summary>
    /// Enumerates connections in the folder tree.
    /// </summary>
    public IEnumerable<Connection> AllConnections()
    {
        EnsureBuilt();
        // Yields lazily, depth first in Children order, from the live child lists rather than from
        // the tables.
        return Walk(Root);

        // Recursively yields connections from one folder subtree.
        static IEnumerable<Connection> Walk(Folder f)
        {
            foreach (var c in f.Children)
                if (c is Connection cc) yield return cc;
                else if (c is Folder sub) foreach (var inner in Walk(sub)) yield return inner;
        }
    }

    /// <summary>
    /// Moves a node to the end of a target folder. Same parent - a no-op.
    /// </summary>
    /// <param name="nodeId">Node to move.</param>
    /// <param name="newParentFolderId">Destination folder.</param>
    public void Move(Guid nodeId, Guid newParentFolderId)
    {
        EnsureBuilt();
        // The target is checked before anything else, so a bad target reports itself even when the
        // node id is also bad.
        if (_nodes.GetValueOrDefault(newParentFolderId) is Folder)
        {
            // MoveTo clamps int.MaxValue to the child count, which appends the node.
            MoveTo(nodeId, newParentFolderId, index: int.MaxValue, keepPositionInSameParent: true);
        }
        else
        {
            throw new InvalidOperationException("Target is not an existing folder.");
        }
    }

    /// <summary>
    /// Moves a node to a specific position. Same-parent moves use the insertion index in the list
    /// before the node is removed, so the result reads as "this position", not an off-by-one.
    /// </summary>
    public void MoveTo(Guid nodeId, Guid newParentFolderId, int index)
        => MoveTo(nodeId, newParentFolderId, index, keepPositionInSameParent: false);

    /// <summary>
    /// Core move logic. Validates ids, rejects moving a folder into its own subtree, and
    /// rewrites the folder's child list.
    /// </summary>
    /// <param name="nodeId">Node to move.</param>
    /// <param name="newParentFolderId">Destination folder.</param>
    /// <param name="index">Position in the destination folder's child list.</param>
    /// <param name="keepPositionInSameParent">
    /// When the destination is the node's current parent, leave it in place rather than moving it
    /// to the end. This is what <see cref="Move"/> does; <see cref="MoveTo"/> reorders within the
    /// same parent.
    /// </param>
    private void MoveTo(Guid nodeId, Guid newParentFolderId, int index, bool keepPositionInSameParent)
    {
        EnsureBuilt();
        if (nodeId == Root.Id) throw new InvalidOperationException("Cannot move the root folder.");

        // Resolve ids
        if (!_nodes.TryGetValue(nodeId, out TreeNode? node)) throw new InvalidOperationException("Unknown node.");
        if (_nodes.GetValueOrDefault(newParentFolderId) is not Folder newParent) throw new InvalidOperationException("Target is not an existing folder.");

        // The node can't move into its own descendant. Folders only, here - a connection is never
        // an ancestor of another node.
        if (node is Folder)
        {
            // Walks from the new parent up through _parents to Root. Meeting the node's own id
            // means the target is the folder itself or lies inside it.
            for (Folder? f = newParent; f is not null; f = _parents.GetValueOrDefault(f.Id))
                if (f.Id == nodeId) throw new InvalidOperationException("Cannot move a folder into itself or its descendant.");
        }

        // The indexer is safe here: every non-root node in _nodes has a parent entry, and Root was
        // rejected above.
        var oldParent = _parents[nodeId];
        // The same-parent case is compared by reference, as the folders are.
        if (keepPositionInSameParent && ReferenceEquals(oldParent, newParent)) return; // No-op.

        var oldParentIndex = oldParent.Children.IndexOf(node);

        // The index is clamped against the count before removal, so it is read as a position in
        // the list as it stands now.
        index = Math.Clamp(index, 0, newParent.Children.Count);
        // Example: with children [A, B, C], moving A to index 2 in the same folder decrements the
        // index to 1. Removal gives [B, C] and insertion gives [B, A, C], so A lands just before
        // C.
        if (ReferenceEquals(oldParent, newParent) && oldParentIndex < index) index--;
        oldParent.Children.RemoveAt(oldParentIndex);
        newParent.Children.Insert(index, node);
        // Only the moved node's entry changes; its descendants keep their containers, so their
        // entries stay right.
        _parents[nodeId] = newParent;
    }
}
