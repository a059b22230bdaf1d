/*
 * Computes the set of node ids that quick search leaves visible, walking recursively from the
 * root. Matching is an ordinal, case-insensitive substring test against the trimmed query. Visit
 * reports whether anything in a folder matched, and that result marks the folder itself visible,
 * so the ancestors of every match are added on the way back up. The root's id is included whenever
 * anything matches.
 */
using DirtyTS.Core.Model;

namespace DirtyTS.Core.Tree;

/// <summary>Quick search's matching, in core where it can be tested without WinForms: a
/// case-insensitive substring of the name or the host. Local terminals have no host, so the command
/// line stands in for it - typing a tool's name finds its tab. A folder stays visible when any
/// descendant matches, with everything under a matching folder.</summary>
public static class TreeFilter
{
    /// <summary>The ids to keep visible, or null when there's nothing to filter by.</summary>
    public static IReadOnlySet<Guid>? Visible(TreeIndex index, string query)
    {
        // Null means show everything, which is distinct from an empty set meaning nothing matched.
        if (string.IsNullOrWhiteSpace(query)) return null;
        var q = query.Trim();
        var result = new HashSet<Guid>();
        // The root's own name is never tested; only its descendants are.
        Visit(index, index.Root, q, result);
        return result;
    }

    private static bool Visit(TreeIndex index, Folder folder, string q, HashSet<Guid> result)
    {
        var any = false;
        foreach (var child in folder.Children)
        {
            // Case order matters: a folder whose name matches takes the first case and is not
            // searched again, since AddSubtree already adds everything under it. Only a folder
            // whose name doesn't match is descended into.
            switch (child)
            {
                // A matching folder shows its whole subtree.
                case Folder f when Contains(f.Name, q):
                    AddSubtree(f, result);
                    any = true;
                    break;
                case Folder f when Visit(index, f, q, result):
                    any = true;
                    break;
                // A local terminal has no host; its command line stands in for it.
                case Connection c when Contains(c.Name, q) || Contains(c.Type == ConnectionType.Local ? c.Local.CommandLine : c.Host, q):
                    result.Add(c.Id);
                    any = true;
                    break;
            }
        }
        // This is how ancestors become visible: each level returns true up the recursion.
        if (any) result.Add(folder.Id);
        return any;
    }

    private static void AddSubtree(Folder f, HashSet<Guid> result)
    {
        result.Add(f.Id);
        foreach (var child in f.Children)
            if (child is Folder sub) AddSubtree(sub, result);
            else result.Add(child.Id);
    }

    /// <summary>
    /// A null name, host or command line never matches.
    /// </summary>
    private static bool Contains(string? s, string q) => s is not null && s.Contains(q, StringComparison.OrdinalIgnoreCase);
}
