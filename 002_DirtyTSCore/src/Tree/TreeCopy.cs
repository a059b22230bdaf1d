/*
 * Copies tree nodes by building new instances field by field, so every copied node and own
 * credential gets a new id. Each old-to-new id pair is recorded in one list that the recursion
 * shares. Duplicate is CloneWithFreshIds plus a renamed top node. Snapshot does not copy by hand:
 * it round-trips a connection through serialization with the storage options and casts the result
 * back to Connection. Folders recurse through their children, so the map covers the whole subtree.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DirtyTS.Core.Model;
using DirtyTS.Core.Storage;

namespace DirtyTS.Core.Tree;

/// <summary>Copying tree nodes: duplicates and deep clones with fresh ids. A folder is copied with
/// its whole subtree. A node keeps its saved-credential reference; an own credential is copied by
/// name and user name only, under a new id.</summary>
public static class TreeCopy
{
    /// <summary>A new node with fresh ids, its name suffixed with "-copy", plus the map from each
    /// old id (node and own credential) to its new one. Duplicating a connection keeps its
    /// saved-credential reference (both point at the same credential); duplicating a folder keeps
    /// its whole subtree.</summary>
    public static (TreeNode Node, IReadOnlyList<(Guid OldId, Guid NewId)> Map) Duplicate(TreeNode source)
    {
        // The map comes from the clone unchanged; only the name differs from CloneWithFreshIds.
        var (node, map) = CloneWithFreshIds(source);
        // Only the top node is renamed; children of a duplicated folder keep their names.
        node.Name += "-copy";
        return (node, map);
    }

    /// <summary>A deep copy with fresh ids, and the map from each old id to its new one.</summary>
    public static (TreeNode Node, IReadOnlyList<(Guid OldId, Guid NewId)> Map) CloneWithFreshIds(TreeNode source)
    {
        // Clone fills the list as it recurses, so pairs arrive children first, then the node's own
        // credential, then the node itself.
        var map = new List<(Guid, Guid)>();
        return (Clone(source, map), map);
    }

    /// <summary>A copy of the connection made by a round trip through its stored JSON form.</summary>
    public static Connection Snapshot(Connection source) =>
        (Connection)JsonSerializer.Deserialize<TreeNode>(JsonSerializer.Serialize<TreeNode>(source, AtomicJsonFile.Options), AtomicJsonFile.Options)!;

    private static TreeNode Clone(TreeNode n, List<(Guid, Guid)> map)
    {
        // Connection settings go into new Rdp, Ssh, Serial and Local objects copied member by
        // member, so the clone shares none of them with the source. Any node type other than
        // Folder or Connection throws NotSupportedException.
        TreeNode clone = n switch
        {
            Folder f => Cloned(f, map),
            Connection c => new Connection
            {
                Type = c.Type, Host = c.Host, Port = c.Port,
                Rdp = new() { Domain = c.Rdp.Domain, RedirectClipboard = c.Rdp.RedirectClipboard, RedirectDrives = c.Rdp.RedirectDrives },
                Ssh = new() { PrivateKeyPath = c.Ssh.PrivateKeyPath },
                Serial = new() { PortName = c.Serial.PortName, BaudRate = c.Serial.BaudRate, DataBits = c.Serial.DataBits,
                    Parity = c.Serial.Parity, StopBits = c.Serial.StopBits, Handshake = c.Serial.Handshake },
                Local = new() { CommandLine = c.Local.CommandLine, StartingDirectory = c.Local.StartingDirectory, Elevated = c.Local.Elevated },
            },
            _ => throw new NotSupportedException(n.GetType().Name),
        };
        clone.Name = n.Name; clone.Color = n.Color; clone.Description = n.Description;
        // The saved-credential id is copied as is, so source and clone both point at the same
        // stored credential.
        clone.SavedCredentialId = n.SavedCredentialId; clone.InheritCredential = n.InheritCredential;
        clone.Font = n.Font;
        if (n.OwnCredential is { } oc)
        {
            // Only Name and Username are carried over. The map pairs the old credential's id with
            // whatever id the new Credential holds.
            clone.OwnCredential = new Credential { Name = oc.Name, Username = oc.Username };
            map.Add((oc.Id, clone.OwnCredential.Id));
        }
        // The node's own pair is added last, after those of its children and its credential.
        map.Add((n.Id, clone.Id));
        return clone;

        // A folder is cloned with all of its children.
        Folder Cloned(Folder f, List<(Guid, Guid)> map)
        {
            // Children are cloned in their original order into the new folder, all sharing the
            // same map.
            var folder = new Folder();
            foreach (var child in f.Children) folder.Children.Add(Clone(child, map));
            return folder;
        }
    }
}
