/*
 * Enumerates where keyboard input takes effect, with a Description label for each option.
 */
using System.ComponentModel;

namespace RDO.Data.Enums
{
    public enum KeyboardRedirection
    {
        [Description("On this computer")]
        OnLocal = 0,
        [Description("On the remote computer")]
        OnRemote = 1,
    }
}
