/*
 * Supplies the installed WSL distribution names as one read-only list.
 */
using System.Collections.Generic;

namespace DirtyTS.Core.Wt
{
    /// <summary>The installed WSL distributions.</summary>
    public interface IWslDistros
    {
        IReadOnlyList<string> Names();
    }
}
