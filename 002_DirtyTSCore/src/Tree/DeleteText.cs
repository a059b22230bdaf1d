/*
 * Builds the confirmation question for deleting a selection of tree nodes. Counts are pluralized
 * by Count, and the contents of each folder are totalled through TreeCounts.ConnectionsIn.
 */
using DirtyTS.Core.Model;

namespace DirtyTS.Core.Tree;

public static class DeleteText
{
    public static string For(IReadOnlyList<TreeNode> nodes)
    {
        // An empty selection is treated as a caller error rather than producing an empty message.
        if (nodes.Count == 0) throw new ArgumentException("Nothing to delete.", nameof(nodes));

        if (nodes.Count == 1)
        {
            return nodes[0] switch
            {
                Folder f => $"Delete the folder \"{f.Name}\" and everything inside it?\n\nThis removes {Count(TreeCounts.ConnectionsIn(f), "connection")}.",
                _ => $"Delete the connection \"{nodes[0].Name}\"?"
            };
        }

        var folders = nodes.OfType<Folder>().ToList();
        // Every node that isn't a folder is counted as a connection.
        int connections = nodes.Count - folders.Count;

        var parts = new List<string>();
        if (connections > 0) parts.Add(Count(connections, "connection"));
        if (folders.Count > 0) parts.Add(Count(folders.Count, "folder"));
        string question = "Delete " + string.Join(" and ", parts) + "?";

        if (folders.Count > 0)
        {
            // E.g. two connections plus one folder holding five gives "Delete 2 connections and 1
            // folder?" followed by "This removes 7 connections in total."
            int total = connections + folders.Sum(TreeCounts.ConnectionsIn);
            question += $"\n\nThis removes {Count(total, "connection")} in total.";
        }

        return question;
    }

    private static string Count(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";
}
