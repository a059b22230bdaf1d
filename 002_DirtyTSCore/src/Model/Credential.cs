/*
 * A named username with a generated id, which nodes reference by that id.
 */
namespace DirtyTS.Core.Model;

public sealed class Credential
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Username { get; set; } = "";
    // passwords are never stored here
}
