/*
 * Key file paths as connections store them: a key inside the data folder is stored relative to
 * it, so the tree still finds its keys when the data folder moves or is reached under another
 * drive letter on another machine; a key elsewhere is stored as its full path.
 */
using System.Diagnostics.CodeAnalysis;

namespace DirtyTS.Core.Storage;

/// <summary>Turns stored key paths into paths on disk and back.</summary>
public static class KeyPaths
{
    /// <summary>
    /// The path on disk for a stored key path: a relative one is taken from
    /// <paramref name="dataRoot"/>, a rooted one is kept, and null or blank (no key) comes back as
    /// it is.
    /// </summary>
    [return: NotNullIfNotNull(nameof(keyPath))]
    public static string? Resolve(string? keyPath, string dataRoot)
    {
        if (string.IsNullOrWhiteSpace(keyPath) || Path.IsPathRooted(keyPath)) return keyPath;
        return Path.Combine(dataRoot, keyPath);
    }

    /// <summary>
    /// The form to store for the key file at <paramref name="path"/>: relative to
    /// <paramref name="dataRoot"/> when the file lies inside it, else the path unchanged.
    /// </summary>
    public static string ToStored(string path, string dataRoot)
    {
        if (string.IsNullOrWhiteSpace(dataRoot) || !Path.IsPathRooted(path)) return path;
        var relative = Path.GetRelativePath(dataRoot, path);
        // GetRelativePath gives the path back whole when it is on another drive, "." for the
        // folder itself, and a ".." step when the file lies outside the folder.
        var outside = relative == "." || Path.IsPathRooted(relative) || relative == ".."
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
        return outside ? path : relative;
    }
}
