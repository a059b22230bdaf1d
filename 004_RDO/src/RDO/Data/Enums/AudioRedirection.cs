/*
 * Enumerates where remote-session audio plays, with a Description label on each of the three
 * values.
 */
using System.ComponentModel;

namespace RDO.Data.Enums
{
    public enum AudioRedirection
    {
        [Description("Play on this computer")]
        PlayOnClient = 0,
        [Description("Play on remote computer")]
        PlayOnRemote = 1,
        [Description("Do not play")]
        PlayNoSound = 2,
    }
}
