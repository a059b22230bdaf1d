/*
 * Gives the per-machine folder paths under the local application data folder, and moves log and
 * import files there from the older folder. MoveFromOldLocation goes through the two fixed
 * subfolder names, creates each destination and moves files one at a time. It counts moved,
 * skipped and failed items into a LocalPathsMoveResult, which keeps only the first exception's
 * type name. The overload that takes roots lets both folders be supplied directly.
 */
namespace DirtyTS.Core.Storage;

/// <summary>
/// Outcome of the one-time move out of the old folder. Three buckets rather
/// than a bool: "everything came over", "nothing needed to", and "this failed at <see cref="FirstErrorType"/>".
/// Only <see cref="FirstErrorType"/> is propagated — never the exception's Message, Data,
/// or StackTrace, which carry paths and usernames.
/// </summary>
public sealed record LocalPathsMoveResult(int Moved, int Skipped, int Failed, string? FirstErrorType);

/// <summary>
/// This machine's own storage, for things that belong to it alone: run logs and the import
/// working set. Lives under %LOCALAPPDATA%.
/// </summary>
public static class LocalPaths
{
    /// <summary>
    /// This is read on every access, so Root, Logs and Import are worked out again each time rather
    /// than cached.
    /// </summary>
    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>This machine's own data folder.</summary>
    public static string Root => Path.Combine(LocalAppData, "DirtyTS-data");
    public static string Logs => Path.Combine(Root, "logs");
    public static string Import => Path.Combine(Root, "import");

    /// <summary>Moves the logs and import files out of the old %LOCALAPPDATA%\DirtyTS folder.
    /// Files that already exist at the destination are skipped so a rerun is safe, and an item
    /// that fails is counted while the rest carry on.</summary>
    public static LocalPathsMoveResult MoveFromOldLocation() =>
        MoveFromOldLocation(oldRoot: Path.Combine(LocalAppData, "DirtyTS"), newRoot: Root);

    public static LocalPathsMoveResult MoveFromOldLocation(string oldRoot, string newRoot)
    {
        int moved = 0, skipped = 0, failed = 0;
        string? firstErrorType = null;
        foreach (var name in new[] { "logs", "import" })
        {
            try
            {
                var src = Path.Combine(oldRoot, name);
                // A missing old folder is not a failure; if neither folder exists, the result is
                // all zeros with no error type.
                if (!Directory.Exists(src)) continue;
                var dest = Path.Combine(newRoot, name);
                Directory.CreateDirectory(dest);
                // Only files directly inside the old folder are listed, so subfolders are not
                // moved, and the old folders stay in place. Example: old logs holds a.log and
                // b.log while the new logs already has b.log, which gives Moved 1, Skipped 1.
                foreach (var file in Directory.EnumerateFiles(src))
                {
                    try
                    {
                        var target = Path.Combine(dest, Path.GetFileName(file));
                        if (File.Exists(target)) { skipped++; continue; }
                        File.Move(file, target);
                        moved++;
                    }
                    catch (Exception ex) { failed++; firstErrorType ??= ex.GetType().Name; }
                }
            }
            catch (Exception ex) { failed++; firstErrorType ??= ex.GetType().Name; }
        }
        return new LocalPathsMoveResult(moved, skipped, failed, firstErrorType);
    }
}
