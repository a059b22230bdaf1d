/*
 * Tracks, for one session, what a vanished data folder has cost: connection changes that couldn't
 * be written to connections.json, and an automatic backup that failed because the folder is gone.
 * The tree reports each failed and each good save, the backup reports each result; the state
 * raises Changed whenever the banner text or the unsaved flag changes, asks for a popup only on
 * the first failed save of a run, and keeps the time of that first failure for the close warning.
 */
namespace DirtyTS.Core.Storage;

/// <summary>Whether the data folder has gone missing under the session, and what that left unsaved.</summary>
public sealed class DataFolderMissingState
{
    private readonly string _dataRoot;
    private readonly TimeProvider _time;
    private bool _backupFolderGone;

    /// <summary>Tracks the data folder <paramref name="dataRoot"/>; <paramref name="time"/> stamps the first failed save.</summary>
    public DataFolderMissingState(string dataRoot, TimeProvider? time = null)
    {
        _dataRoot = dataRoot;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Raised when <see cref="Banner"/> or <see cref="ConnectionsUnsaved"/> changes.</summary>
    public event Action? Changed;

    /// <summary>True while connection changes exist that the data folder didn't take.</summary>
    public bool ConnectionsUnsaved { get; private set; }

    /// <summary>Local time of the first failed save of the current unsaved run; null when nothing is unsaved.</summary>
    public DateTime? UnsavedSince { get; private set; }

    /// <summary>The line for the window's banner, or null when the data folder has cost nothing.</summary>
    public string? Banner
    {
        get
        {
            if (ConnectionsUnsaved)
            {
                return "Your data folder " + _dataRoot + " can't be reached. Connection changes since "
                    + UnsavedSince!.Value.ToString("t") + " are kept in memory only; they are saved with your next change,"
                    + " or when DirtyTS closes, once the folder is back."
                    + (_backupFolderGone ? " The automatic backup can't be written either." : "");
            }
            return _backupFolderGone
                ? "Your data folder " + _dataRoot + " can't be reached, so the automatic backup can't be written."
                : null;
        }
    }

    /// <summary>
    /// Records a save of connections.json that failed because the folder is gone. True when the
    /// user should be told with a popup: only for the first failure of a run, since the banner
    /// carries it after that.
    /// </summary>
    public bool ConnectionsSaveFailed()
    {
        if (ConnectionsUnsaved) return false;
        ConnectionsUnsaved = true;
        UnsavedSince = _time.GetLocalNow().DateTime;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Records a good save of connections.json: nothing is unsaved any more.</summary>
    public void ConnectionsSaved()
    {
        if (!ConnectionsUnsaved) return;
        ConnectionsUnsaved = false;
        UnsavedSince = null;
        Changed?.Invoke();
    }

    /// <summary>Records a backup result: <paramref name="failedFolderGone"/> when it failed because the folder is gone.</summary>
    public void BackupResult(bool failedFolderGone)
    {
        if (_backupFolderGone == failedFolderGone) return;
        _backupFolderGone = failedFolderGone;
        Changed?.Invoke();
    }

    /// <summary>
    /// True when <paramref name="ex"/> is a file error and <paramref name="dataRoot"/> itself
    /// can't be found now, as opposed to a failure inside a folder that is there.
    /// </summary>
    public static bool IsFolderGone(Exception ex, string dataRoot) =>
        ex is IOException or UnauthorizedAccessException && !AppDataPaths.DataFolderExists(dataRoot);

    /// <summary>The question asked before closing with connection changes the data folder never took.</summary>
    public static string CloseWarning(DateTime unsavedSince) =>
        "Your data folder can't be reached, so the connection changes made since " + unsavedSince.ToString("g")
        + " have not been saved. They will be lost if DirtyTS closes now.\n\nClose anyway?";
}
