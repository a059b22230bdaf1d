/*
 * The file checks WtProfileReader needs, on the real file system: whether a path that may hold
 * %VARIABLES% exists, and whether a program is found on the PATH.
 */
namespace DirtyTS.Core.Wt;

/// <summary>Checks files on this PC.</summary>
public sealed class WtFileProbe : IWtFileProbe
{
    /// <summary>Whether the file <paramref name="rawPath"/> exists once its %VARIABLES% are expanded.</summary>
    public bool Exists(string rawPath) => File.Exists(Environment.ExpandEnvironmentVariables(rawPath));

    /// <summary>Whether <paramref name="exe"/> is in one of the PATH's folders.</summary>
    public bool OnPath(string exe)
    {
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (string raw in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // PATH entries may be quoted and may hold %VARIABLES%.
            string dir = Environment.ExpandEnvironmentVariables(raw.Trim('"'));
            if (dir.Length == 0) continue;
            try
            {
                if (File.Exists(Path.Combine(dir, exe))) return true;
            }
            catch (ArgumentException)
            {
                // An entry with characters no path may hold is skipped.
            }
        }
        return false;
    }
}
