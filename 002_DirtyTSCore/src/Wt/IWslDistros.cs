/*
 * Supplies the installed WSL distribution names as one read-only list.
 */
using System.Collections.Generic;

namespace DirtyTS.Core.Wt
{
    /// <summary>The installed WSL distributions.</summary>
    public interface IWslDistros
    {
        /// <summary>The distribution names, or null when the list couldn't be read.</summary>
        IReadOnlyList<string>? Names();
    }
}
