/*
 * Says where every data file lives. settings.json always sits in the default folder on this
 * machine, because it is what names the data folder; every other data file follows the data
 * folder that settings.json chose (the default one when it names none). The machine's own
 * storage (logs, import work, damaged-file copies) stays in LocalPaths.Root whatever the data
 * folder is.
 */
using DirtyTS.Core.Backup;

namespace DirtyTS.Core.Storage;

/// <summary>
/// The paths of one session's data files, worked out once at startup from the settings.
/// </summary>
public sealed class AppDataPaths
{
    /// <summary>Builds the paths for the data folder <paramref name="dataRoot"/>.</summary>
    public AppDataPaths(string dataRoot)
    {
        DataRoot = dataRoot;
    }

    /// <summary>The default data folder: this machine's own folder under the local app data folder.</summary>
    public static string DefaultRoot => LocalPaths.Root;

    /// <summary>The paths when the default data folder is used.</summary>
    public static AppDataPaths Default => new(DefaultRoot);

    /// <summary>
    /// The paths for the data folder the settings name; a missing or blank setting means the
    /// default folder.
    /// </summary>
    public static AppDataPaths ForSettings(AppSettings settings) =>
        string.IsNullOrWhiteSpace(settings.DataFolder) ? Default : new AppDataPaths(settings.DataFolder);

    /// <summary>
    /// Whether <paramref name="folder"/> exists and can be seen now. Null, blank or a path that
    /// can't be checked count as missing; this never throws.
    /// </summary>
    public static bool DataFolderExists(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            return Directory.Exists(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>The folder holding connections, vault, workspace, known hosts and the backup.</summary>
    public string DataRoot { get; }

    /// <summary>
    /// True when <see cref="DataRoot"/> is the default folder, whether left unset or chosen by
    /// name. Compared as full paths without a trailing separator, ignoring case on Windows.
    /// </summary>
    public bool IsDefaultDataRoot => string.Equals(Normalize(DataRoot), Normalize(DefaultRoot),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>This machine's own storage (logs, import work), whatever the data folder.</summary>
    public string LocalRoot => LocalPaths.Root;

    /// <summary>settings.json, always in the default folder: it decides where the rest lives.</summary>
    public string Settings => Path.Combine(DefaultRoot, "settings.json");

    /// <summary>The connection tree and the shared credentials (no passwords).</summary>
    public string Connections => Path.Combine(DataRoot, "connections.json");

    /// <summary>The passwords, encrypted for the current Windows user.</summary>
    public string Vault => Path.Combine(DataRoot, "vault.dat");

    /// <summary>The saved window and tab layout.</summary>
    public string Workspace => Path.Combine(DataRoot, "workspace.json");

    /// <summary>The trusted SSH host keys.</summary>
    public string KnownHosts => Path.Combine(DataRoot, "known_hosts.json");

    /// <summary>The automatic backup file <paramref name="machine"/> writes into the data folder.</summary>
    public string BackupFile(string machine) => Path.Combine(DataRoot, BackupFileWriter.FileName(machine));

    private static string Normalize(string path)
    {
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path;
        }
    }
}
