/*
 * A tree node that holds other nodes, folders or connections, in list order.
 */
namespace DirtyTS.Core.Model;

public sealed class Folder : TreeNode
{
    /// <summary>What manages this folder's contents, or null for an ordinary folder.</summary>
    public string? ManagedBy { get; set; }
    public List<TreeNode> Children { get; set; } = [];
}
