/*
 * Each modifier has its own bit, so held keys combine, e.g. Ctrl | Shift is 5.
 */
using System;

namespace DirtyTS.Core.Input
{
    /// <summary>
    /// The Ctrl/Alt/Shift/Win keys held.
    /// </summary>
    [Flags]
    public enum Mods
    {
        None = 0,
        Ctrl = 1,
        Alt = 2,
        Shift = 4,
        Win = 8
    }
}
