using System.Collections.Generic;

namespace DirtyTS.Core.Wt
{
    /// <summary>
    /// Where the terminal's settings files may live, and how to read them.
    /// </summary>
    public interface IWtSettingsSource
    {
        /// <summary>The settings files to look at.</summary>
        IReadOnlyList<WtSettingsFile> Candidates();

        /// <summary>What one candidate holds. Takes the candidate back rather than a
        /// path, so an implementation can't be handed one the enumeration didn't
        /// produce.</summary>
        WtFileText ReadText(WtSettingsFile file);
    }
}
