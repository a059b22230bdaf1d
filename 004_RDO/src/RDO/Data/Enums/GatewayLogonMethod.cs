/*
 * Enumerates gateway logon methods, each with a Description label.
 */
using System.ComponentModel;

namespace RDO.Data.Enums
{
    public enum GatewayLogonMethod
    {
        [Description("Specify login settings")]
        Password = 0,
        [Description("Smard card")]
        SmartCard = 1,
        /// <summary>
        /// The values jump from 1 to 4, so valid integers are not a contiguous range.
        /// </summary>
        [Description("Allow me to select later")]
        Any = 4,
    }
}
