/*
 * Lists the selectable colour depths, each with a Description label.
 */
using System.ComponentModel;

namespace RDO.Data.Enums
{
    /// <summary>
    /// Each value equals its bits per pixel, so casting a member to int gives the depth directly.
    /// </summary>
    public enum ColorDepth
    {
        [Description("256 Colors")]
        Depth8Bit = 8,
        [Description("High Color (15 bit)")]
        Depth15Bit = 15,
        [Description("High Color (16 bit)")]
        Depth16Bit = 16,
        [Description("True Color (24 bit)")]
        Depth24Bit = 24,
        [Description("Highest Quality (32 bit)")]
        Depth32Bit = 32,
    }
}
