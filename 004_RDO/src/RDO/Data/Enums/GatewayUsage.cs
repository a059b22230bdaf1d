/*
 * Enumerates gateway use with Description labels; only 0 and 8 are defined values.
 */
using System.ComponentModel;

namespace RDO.Data.Enums
{
    public enum GatewayUsage
    {
        [Description("Do not use an RD Gateway server")]
        Never = 0,
        [Description("Specify RD Gateway server settings")]
        Custom = 8,
    }
}
