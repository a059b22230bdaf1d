/*
 * How a local terminal is launched: its command, working directory, profile and elevation.
 */
namespace DirtyTS.Core.Model;

public sealed class LocalOptions
{
    public string CommandLine { get; set; } = "";
    public string StartingDirectory { get; set; } = "";
    public Guid? ProfileGuid { get; set; }
    public bool Elevated { get; set; }
}
