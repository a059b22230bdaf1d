/*
 * Names what loading a stored file found: read, a new file, or a file that exists but couldn't be
 * read.
 */
namespace DirtyTS.Core.Storage
{
    /// <summary>What loading a stored file found.</summary>
    public enum LoadStatus
    {
        /// <summary>The file was read.</summary>
        Loaded,

        NewFile,

        /// <summary>The file exists but couldn't be read.</summary>
        Corrupt
    }
}
