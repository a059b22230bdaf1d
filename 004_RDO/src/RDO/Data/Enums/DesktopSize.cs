/*
 * Enumerates preset desktop resolutions plus a custom choice, each with a Description label.
 */
using System.ComponentModel;

namespace RDO.Data.Enums
{
    public enum DesktopSize
    {
        [Description("640 x 480")]
        X640Y480     = 0,
        [Description("800 x 600")]
        X800Y600     = 1,
        [Description("1024 x 768")]
        X1024Y768    = 2,
        [Description("1280 x 1024")]
        X1280Y1024   = 3,
        /// <summary>
        /// This is the one member naming no fixed resolution; it carries no width or height itself.
        /// </summary>
        [Description("Custom Size")]
        CUSTOM       = 4,
    }
}
