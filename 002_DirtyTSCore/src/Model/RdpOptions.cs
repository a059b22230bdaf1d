/*
 * Remote desktop settings; clipboard redirection starts on and drive redirection off.
 */
namespace DirtyTS.Core.Model;

public sealed class RdpOptions
{
    public bool RedirectClipboard { get; set; } = true; // default on
    public bool RedirectDrives { get; set; }
    public string? Domain { get; set; }
}
