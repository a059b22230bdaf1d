/*
 * Writes the key files a .dtsx import brings into the keys folder, and removes them again when the
 * import doesn't go through. Names are chosen by DtsxImporter so that none overwrites a file
 * already there; a file that appeared since makes the write fail rather than be replaced.
 */
namespace DirtyTS.Core.Import;

/// <summary>Writes and removes an import's key files.</summary>
public static class KeyFileWriter
{
    /// <summary>
    /// Writes each file into <paramref name="dir"/> (created when missing) and returns the paths
    /// written. When one write fails, the files already written are removed and the error is
    /// thrown, so nothing is left behind.
    /// </summary>
    public static IReadOnlyList<string> WriteAll(string dir, IReadOnlyList<(string Name, byte[] Bytes)> files)
    {
        var written = new List<string>();
        if (files.Count == 0) return written;
        try
        {
            Directory.CreateDirectory(dir);
            foreach (var (name, bytes) in files)
            {
                var path = Path.Combine(dir, name);
                using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    written.Add(path);
                    stream.Write(bytes);
                }
            }
        }
        catch
        {
            DeleteAll(written);
            throw;
        }
        return written;
    }

    /// <summary>Deletes each of <paramref name="paths"/>; returns how many could not be deleted.</summary>
    public static int DeleteAll(IReadOnlyList<string> paths)
    {
        int failed = 0;
        foreach (var path in paths)
        {
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failed++; }
        }
        return failed;
    }
}
