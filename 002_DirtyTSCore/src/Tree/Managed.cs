/*
 * Finds the folder mirrored from Windows Terminal profiles and flags the nodes in it so edits can
 * be refused while sync is on; with sync off, nothing is managed. Only the first marked folder
 * that WtFolder finds counts.
 */
using DirtyTS.Core.Model;

namespace DirtyTS.Core.Tree;

public static class Managed
{
    public const string WindowsTerminal = "wt";
    public const string Reason = "Managed by Windows Terminal sync";
    public const string ElevatedTip = "Runs as administrator; DirtyTS can't host elevated shells";
    public const string FolderName = "Windows Terminal";

    /// <summary>
    /// Searches depth-first in child order and returns a marked folder before searching inside it;
    /// returns null if no folder is marked.
    /// </summary>
    public static Folder? WtFolder(Folder root)
    {
        foreach (TreeNode child in root.Children)
        {
            if (child is Folder f)
            {
                if (f.ManagedBy == WindowsTerminal) return f;
                if (WtFolder(f) is {} inner) return inner;
            }
        }
        return null;
    }

    /// <summary>
    /// A connection counts only if it has a profile GUID and its direct parent is the active marked
    /// folder.
    /// </summary>
    public static bool IsManaged(TreeNode node, TreeIndex index, bool syncOn) => syncOn && node switch {
        Folder f => f.ManagedBy == WindowsTerminal && WtFolder(index.Root) == f,
        Connection c when c.Local?.ProfileGuid is not null
            => index.ParentOf(c.Id) is var p && p?.ManagedBy == WindowsTerminal && WtFolder(index.Root) == p,
        _ => false,
    };

    public static bool AnyManaged(IEnumerable<TreeNode> nodes, TreeIndex index, bool syncOn)
        => syncOn && nodes.Any(n => IsManaged(n, index, syncOn));

    public static bool AnyManagedWithin(IEnumerable<TreeNode> nodes, TreeIndex index, bool syncOn)
    {
        if (!syncOn) return false;
        Folder? wt = WtFolder(index.Root);
        return nodes.Any(n => IsManaged(n, index, syncOn)
            || (wt is not null && n is Folder f && AffectsTree(f, wt, index)));
    }

    /// <summary>
    /// True when f is an ancestor of target, or when f is the root itself.
    /// </summary>
    private static bool AffectsTree(Folder f, Folder target, TreeIndex index)
    {
        Folder? cur = index.ParentOf(target.Id);
        while (cur is not null) { if (cur == f) return true; cur = index.ParentOf(cur.Id); }
        return f == index.Root;
    }

    public static bool AcceptsChildren(Folder target, TreeIndex index, bool syncOn)
        => !syncOn || target.ManagedBy != WindowsTerminal || WtFolder(index.Root) != target;

    /// <summary>
    /// If the parent refuses children, the copy goes one level up, beside that folder. For example,
    /// a connection in a marked folder under root yields (root, marked folder).
    /// </summary>
    public static (Folder Parent, TreeNode Original) ParentForCopy(TreeNode original, TreeIndex index, bool syncOn)
    {
        Folder proposed = index.ParentOf(original.Id) ?? index.Root;
        return AcceptsChildren(proposed, index, syncOn)
            ? (proposed, original)
            : ((index.ParentOf(proposed.Id) ?? index.Root), proposed);
    }
}
