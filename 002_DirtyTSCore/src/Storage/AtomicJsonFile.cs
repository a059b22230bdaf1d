/*
 * Loads and saves the program's JSON files so that a crash or a full disk never leaves half a
 * file. Save writes a side file beside the target, flushes it to disk and moves it over the
 * target in one step. Load tells a missing file (a fresh start) from one that can't be read; for
 * the latter it keeps a copy of the damaged file next to it before the caller's defaults take over,
 * so the next save cannot destroy what may be the only copy.
 */
using System.Text.Json;
using DirtyTS.Core.Backup;

namespace DirtyTS.Core.Storage;

/// <summary>Whole-file JSON load and save with the program's one set of serializer settings.</summary>
public static class AtomicJsonFile
{
    /// <summary>The settings every stored file is written and read with: indented, so the files
    /// stay readable by hand. Don't change it; copy it.</summary>
    public static JsonSerializerOptions Options { get; } = new() { WriteIndented = true };

    /// <summary>
    /// Reads <paramref name="path"/>. A missing file gives <paramref name="fresh"/>() with
    /// <see cref="LoadStatus.NewFile"/>. A file that can't be read or parsed gives
    /// <paramref name="fresh"/>() with <see cref="LoadStatus.Corrupt"/>, the error text, and the path
    /// of a copy of the damaged file (null when no copy could be made).
    /// </summary>
    public static LoadResult<T> Load<T>(string path, Func<T> fresh)
    {
        if (!File.Exists(path))
            return new LoadResult<T>(fresh(), LoadStatus.NewFile, null, null);
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A file holding just "null" parses but gives nothing to use, so it counts as damaged.
            T? value = JsonSerializer.Deserialize<T>(stream, Options);
            if (value is not null)
                return new LoadResult<T>(value, LoadStatus.Loaded, null, null);
            return Damaged(path, fresh, "The file holds no value.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException
                                       or ArgumentException or IOException or UnauthorizedAccessException)
        {
            return Damaged(path, fresh, ex.Message);
        }
    }

    /// <summary>
    /// Writes <paramref name="value"/> to a side file, then moves it over <paramref name="path"/>.
    /// A failed write (disk full, no access) throws and leaves any existing file as it was.
    /// </summary>
    public static void Save<T>(string path, T value) =>
        DtsxFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(value, Options));

    private static LoadResult<T> Damaged<T>(string path, Func<T> fresh, string error)
        => new(fresh(), LoadStatus.Corrupt, CopyAside(path), error);

    /// <summary>
    /// Copies the damaged file to "name.damaged-yyyyMMdd-HHmmss" (with "-2", "-3", ... when that is
    /// taken) in the same folder; null when the copy fails.
    /// </summary>
    private static string? CopyAside(string path)
    {
        string stem = $"{path}.damaged-{TimeProvider.System.GetLocalNow():yyyyMMdd-HHmmss}";
        try
        {
            for (int n = 1; ; n++)
            {
                string target = n == 1 ? stem : $"{stem}-{n}";
                if (File.Exists(target)) continue;
                File.Copy(path, target, overwrite: false);
                return target;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
