/*
 * This machine's settings, kept in settings.json in the default folder: which data folder to use,
 * the automatic backup's pause and chain state, the tree's expanded folders, terminal and Windows
 * Terminal sync choices. Loaded and saved through AtomicJsonFile. When the file is damaged,
 * TryRecoverDataFolder still pulls the data folder out of its text, since without it every other
 * file would be looked for in the wrong place.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using DirtyTS.Core.Backup;

namespace DirtyTS.Core.Storage;

/// <summary>The settings in settings.json. Every member has a default, so a new file is a valid one.</summary>
public sealed partial class AppSettings
{
    /// <summary>The data folder; null means the default one (<see cref="AppDataPaths.DefaultRoot"/>).</summary>
    public string? DataFolder { get; set; }

    /// <summary>True while the automatic backup is paused until the user resumes it.</summary>
    public bool BackupResumeNeeded { get; set; }

    /// <summary>Why the automatic backup is paused, while <see cref="BackupResumeNeeded"/> is set.</summary>
    public BackupPauseReason? BackupPauseReason { get; set; }

    /// <summary>The fingerprint of the last backup this machine wrote, which the next one continues from.</summary>
    public string? LastBackupSha256 { get; set; }

    /// <summary>The ids of the folders expanded in the tree.</summary>
    public List<Guid> ExpandedFolders { get; set; } = [];

    /// <summary>Whether Windows Terminal profiles are synced into the tree.</summary>
    public bool SyncWindowsTerminal { get; set; }

    /// <summary>The terminal font family; null keeps the terminal's own default.</summary>
    public string? TerminalFontFamily { get; set; }

    /// <summary>The terminal font size in points; null keeps the terminal's own default.</summary>
    public double? TerminalFontSize { get; set; }

    /// <summary>The version whose "updated" note was last shown.</summary>
    public string? LastSeenVersion { get; set; }

    /// <summary>Set once the user asked not to see the import hint again.</summary>
    public bool SkipImportHint { get; set; }

    /// <summary>Minutes a hidden RDP tab stays connected before it is disconnected to rest; 0 never.</summary>
    public int RdpIdleDisconnectMinutes { get; set; }

    /// <summary>
    /// The data folder named in the text of a settings file that no longer parses, or null when
    /// the text is null or holds no readable, non-blank data folder value.
    /// </summary>
    public static string? TryRecoverDataFolder(string? rawJson)
    {
        if (rawJson is null) return null;
        // The first "DataFolder": "..." pair, whatever its casing; the damage may lie anywhere
        // else in the file.
        var match = DataFolderPattern().Match(rawJson);
        if (!match.Success) return null;
        try
        {
            // The value is decoded as the JSON string it was written as, escapes included.
            var value = JsonSerializer.Deserialize<string>("\"" + match.Groups[1].Value + "\"");
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the settings to <paramref name="path"/> through a side file, creating its folder.
    /// Throws <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/> when it can't.
    /// </summary>
    public static void Save(string path, AppSettings settings)
    {
        // The settings folder is the default one, which may not exist yet when the data lives
        // elsewhere.
        if (Path.GetDirectoryName(path) is { Length: > 0 } folder) Directory.CreateDirectory(folder);
        AtomicJsonFile.Save(path, settings);
    }

    [GeneratedRegex("\"DataFolder\"\\s*:\\s*\"((?:[^\"\\\\\\r\\n]|\\\\.)*)\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DataFolderPattern();
}
