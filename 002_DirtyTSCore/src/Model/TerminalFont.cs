/*
 * Being a record, two overrides with the same family and size compare equal.
 */
namespace DirtyTS.Core.Model;

/// <summary>
/// A node's font override. An absent field inherits independently of its sibling.
/// </summary>
public sealed record TerminalFont
{
    public string? Family { get; init; }
    public double? Size { get; init; }
}
