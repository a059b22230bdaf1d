/*
 * Turns the startup load outcomes into one value that says what this session may write, back up or
 * prune. For returns the all-off ReadOnly gate when the data folder is unreachable. Otherwise
 * workspace and expansion saves are always on, and connection saves depend on whether a corrupt
 * file was copied aside. Backups depend on every load being clean and on no pause reason applying.
 * ExpectsSavedPasswords supplies the expectsSavedPasswords input from a loaded connection
 * document.
 */
using DirtyTS.Core.Backup;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;

namespace DirtyTS.Core.Storage;

/// <summary>
/// Which things this session is allowed to write, decided from the reachability of the data folder and how the
/// files I could fetch came out. A value rather than scattered conditionals, so the reasoning lives in one
/// place and is readable: given this listing and these parses, these are the things that may happen.
/// </summary>
public sealed record SessionSaveGate(bool CanSaveConnections, bool CanSaveWorkspace, bool CanSaveExpansion, bool CanBackup)
{
    /// <summary>Whether expansion storage may remove entries it does not know about.</summary>
    public bool CanPruneExpansion { get; init; } = true;

    /// <summary>Why backups are paused this session, or <c>null</c> when nothing pauses them.</summary>
    public BackupPauseReason? PauseBackup { get; init; }

    /// <summary>
    /// The data folder itself could not be reached — Google Drive for desktop not yet running or signed in, a
    /// share that has gone away. Nothing local can be trusted to be the whole picture, so everything is off.
    /// A missing <see cref="LoadStatus.NewFile"/> is deliberately not this: that is the state of a folder that
    /// really is empty.
    /// </summary>
    public static SessionSaveGate ReadOnly { get; } = new(false, false, false, false) { CanPruneExpansion = false };

    public static SessionSaveGate For(bool dataFolderReachable, LoadStatus connections, string? connectionsBackupPath,
        LoadStatus knownHosts, VaultStatus vault, bool backupResumeNeeded,
        bool expectsSavedPasswords = false, bool dataFolderUsedBefore = false)
    {
        if (!dataFolderReachable) return ReadOnly;
        // A Corrupt file I could not even copy aside holds something I must not overwrite — it may be the
        // one copy there is. So corruption disables writing to that file, not just the banner about it.
        bool savesConnections = connections != LoadStatus.Corrupt || connectionsBackupPath is not null;
        // NewFile for connections while this location was used before means the file has gone missing, not that
        // I am starting fresh.
        BackupPauseReason? pause =
            connections == LoadStatus.NewFile && dataFolderUsedBefore ? BackupPauseReason.ConnectionsMissing :
            connections == LoadStatus.Corrupt && connectionsBackupPath is not null || knownHosts == LoadStatus.Corrupt ? BackupPauseReason.DataDamaged :
            // Servers have saved passwords, but the vault came back empty: that is not a first run.
            vault == VaultStatus.NewFile && expectsSavedPasswords ? BackupPauseReason.PasswordsMissing :
            (BackupPauseReason?)null;
        // In the pause chain the first matching condition wins, and && binds tighter than ||, so
        // DataDamaged means either a corrupt connections file that was copied aside or a corrupt
        // known-hosts file. Backups need that chain to give null as well as clean loads.
        // Connections NewFile in a folder used before gives ConnectionsMissing and so no backup. A
        // corrupt connections file with no copy gives no pause, but it still fails the Corrupt
        // check here.
        bool canBackup = connections != LoadStatus.Corrupt && knownHosts != LoadStatus.Corrupt
                         && vault != VaultStatus.Unreadable && !backupResumeNeeded && pause is null;
        // The fourth argument is CanBackup. Example: connections Corrupt with no backup path gives
        // connection saves off, workspace and expansion saves on, backups off, pruning off and
        // PauseBackup null.
        return new(savesConnections, true, true, canBackup)
        {
            // The one action here that takes something away. If connections were not read there may be real
            // connections on disk this session does not know about, and expanding storage would delete them.
            CanPruneExpansion = connections == LoadStatus.Loaded,
            PauseBackup = pause
        };
    }

    /// <summary>True if at least one of these servers has a password saved to fetch back.</summary>
    public static bool ExpectsSavedPasswords(ConnectionDocument doc)
    {
        if ((doc.Credentials?.Count ?? 0) > 0) return true;
        // With a null Root and no credentials, no saved passwords are expected.
        return doc.Root is not null && DtsxPayloadBuilder.AllNodes(doc.Root).Any(n => n.OwnCredential is not null);
    }
}
