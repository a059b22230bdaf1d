/*
 * The shared base of folders and connections: identity, display fields, the credential choice and
 * the font override, serialized polymorphically.
 */
using System.Text.Json.Serialization;

namespace DirtyTS.Core.Model;

/// <summary>
/// JSON marks each node with a "kind" property of "folder" or "connection", so the tree round-trips
/// with its concrete types.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Folder), "folder")]
[JsonDerivedType(typeof(Connection), "connection")]
public abstract class TreeNode
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string? Color { get; set; }
    public string? Description { get; set; }
    // A saved credential is referenced by id; an embedded one (OwnCredential) belongs to one node.
    public Guid? SavedCredentialId { get; set; }
    public Credential? OwnCredential { get; set; }
    public bool InheritCredential { get; set; }
    /// <summary>Font override. Null inherits.</summary>
    public TerminalFont? Font { get; set; }
}
