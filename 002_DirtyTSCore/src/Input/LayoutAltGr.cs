using System;

namespace DirtyTS.Core.Input
{
    /// <summary>
    /// Per-message AltGr state of the keyboard layout.
    /// </summary>
    [Flags]
    public enum LayoutAltGr
    {
        /// <summary>Everything off — no AltGr on this layout.</summary>
        None = 0,

        /// <summary>This message's Ctrl+AltGr key scans printable.</summary>
        HasAltGr = 1,

        /// <summary>The layout types 'f' bare.</summary>
        TypesF = 2,

        /// <summary>The layout types 'w' bare.</summary>
        TypesW = 4
    }
}
