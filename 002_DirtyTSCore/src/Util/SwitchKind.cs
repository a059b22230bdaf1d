/*
 * Defines three switch kinds: Connected, Connecting and Revive.
 */
namespace DirtyTS.Core.Util
{
    public enum SwitchKind
    {
        Connected,
        Connecting,
        Revive
    }
}
