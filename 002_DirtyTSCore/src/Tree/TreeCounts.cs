/*
 * Counts which tree nodes name a saved credential and turns the counts into a short sentence. It
 * also counts every connection under a folder, recursing into subfolders. Usage scans every
 * indexed node except the root and sorts each match into folders or everything else.
 */
using DirtyTS.Core.Model;

namespace DirtyTS.Core.Tree;

/// <summary>Node usage by saved credential - how many folders name it, how many connections name it.</summary>
public sealed record CredentialUsage(int Folders, int Connections)
{
    public int Total => Folders + Connections;
}

public static class TreeCounts
{
    public static int NodesUsingCredential(TreeIndex index, Guid credentialId) => Usage(index, credentialId).Total;

    public static CredentialUsage Usage(TreeIndex index, Guid credentialId)
    {
        var folders = 0;
        var connections = 0;
        foreach (var n in index.AllNodes())
        {
            // Only a node whose own SavedCredentialId equals the id is counted; InheritCredential
            // is not consulted.
            if (n.SavedCredentialId != credentialId) continue;
            if (n is Folder) folders++;
            else connections++;
        }
        return new(folders, connections);
    }

    /// <summary>"Used by 2 folders and 3 connections", or "Not used".</summary>
    public static string DescribeUsage(CredentialUsage u)
    {
        // With no uses, no count is shown at all.
        if (u.Total == 0) return "Not used";
        var parts = new List<string>();
        // Example: (1, 3) gives "Used by 1 folder and 3 connections"; (0, 2) gives "Used by 2
        // connections".
        if (u.Folders > 0) parts.Add($"{u.Folders} folder{(u.Folders == 1 ? "" : "s")}");
        if (u.Connections > 0) parts.Add($"{u.Connections} connection{(u.Connections == 1 ? "" : "s")}");
        return "Used by " + string.Join(" and ", parts);
    }

    /// <summary>Connections below a folder, counted into subfolders.</summary>
    public static int ConnectionsIn(Folder folder) => folder.Children.Sum(c => c is Folder f ? ConnectionsIn(f) : 1);
}
