/*
 * Starts and stops the DirtyTS process and owns its session-wide state. OnStartup runs once in a
 * fixed order: claim the single instance, load settings, settle the data folder and whether the
 * session may write, load connections, vault, workspace and known hosts, derive a SessionSaveGate
 * from their load results, then build the tree, main window, backup, window manager and restored
 * layout. The public members let the settings and shell views save settings, switch the data
 * folder, toggle Windows Terminal sync and drive the backup, all reading the flags OnStartup left
 * behind. OnExit tears down hooks, sync, backup and updater, then either applies an update or
 * relaunches for a pending folder switch.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DirtyTS.Core.Backup;
using DirtyTS.Core.Input;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Ssh;
using DirtyTS.Core.Storage;
using DirtyTS.Core.Tree;
using DirtyTS.Core.Workspace;
using DirtyTS.ViewModels;
using DirtyTS.Diagnostics;
using DirtyTS.Input;
using DirtyTS.Sessions;
using DirtyTS.Updates;
using DirtyTS.Wt;
using DirtyTS.Views;
using DirtyTS.Windows;

namespace DirtyTS;

/// <summary>
/// DirtyTS application entry point: wires up storage, secrets, and the shell.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Minimum gap between two unexpected-error dialogs after startup. With 10 seconds, an
    /// exception at 0 s shows a box, one at 4 s is only logged, and one at 12 s shows a box again.
    /// </summary>
    private static readonly TimeSpan ErrorBoxInterval = TimeSpan.FromSeconds(10);

    private WorkspaceSaver? _workspaceSaver;
    private GlobalShortcutHook? _shortcutHook;
    /// <summary>
    /// Set at startup when settings.json was damaged and no copy of it could be made; it then
    /// blocks SwitchDataFolderAndRestart for the whole session, even though that method forces
    /// CanSaveSettings on.
    /// </summary>
    private bool _settingsUnbackedUp;
    /// <summary>
    /// True when connections.json was damaged and no backup copy exists; it forces the backup pause
    /// with the DataDamaged reason in UpdateBackupGuards and rules out resuming.
    /// </summary>
    private bool _connectionsUnrecoverable;
    /// <summary>
    /// Names of the damaged data files joined with "and", or null when none; passed to the backup
    /// guards as the detail unless the pause reason is a missing data folder.
    /// </summary>
    private string? _damagedDataFiles;
    /// <summary>
    /// Set only after a data folder switch was saved; OnExit then relaunches and skips applying an
    /// update.
    /// </summary>
    private bool _restartRequested;
    /// <summary>
    /// This and the next field hold the values from before a switch, so RestartIfPending can put
    /// them back if the main window refuses to close.
    /// </summary>
    private string? _dataFolderBeforeSwitch;
    private bool _canSaveSettingsBeforeSwitch;
    /// <summary>
    /// Set by the main window's Closed handler; RestartIfPending reads it right after calling Close
    /// to learn whether the close went through.
    /// </summary>
    private bool _mainWindowClosed;
    private ConnectionTreeViewModel? _tree;
    private WtSyncController? _wtSync;
    /// <summary>
    /// Set when Windows is logging off or shutting down, so OnExit doesn't apply an update on that
    /// exit.
    /// </summary>
    private bool _windowsSessionEnding;
    /// <summary>
    /// False until OnStartup reaches its end; the UI exception handler treats anything before that
    /// as a failed start and shuts down.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Guards the startup-failure path against running twice when the shutdown itself throws.
    /// </summary>
    private bool _startupFailed;
    /// <summary>
    /// Keeps the unexpected-error dialog to one at a time, since MessageBox.Show runs a nested
    /// message loop in which more exceptions can arrive.
    /// </summary>
    private bool _showingUnexpectedError;
    private DateTime _lastErrorBoxUtc = DateTime.MinValue;

    public AppDataPaths? Paths { get; private set; }
    public ConnectionStore? ConnectionStore { get; private set; }
    public DpapiCredentialVault? Vault { get; private set; }
    public AppSettings Settings { get; private set; } = new();
    /// <summary>
    /// Starts read-only; OnStartup replaces it with the gate derived from the load results.
    /// </summary>
    public SessionSaveGate SaveGate { get; private set; } = SessionSaveGate.ReadOnly;
    /// <summary>
    /// False when the startup settings file is damaged: the data folder is a guess, so
    /// nothing is written until the file is repaired or the settings are changed.
    /// </summary>
    public bool CanSaveSettings { get; private set; }
    public WindowManager? WindowManager { get; private set; }
    public BackupController? Backup { get; private set; }
    internal UpdateController? Updates { get; private set; }
    /// <summary>
    /// False when the data folder wasn't reachable at startup and the app opened read-only.
    /// </summary>
    public bool IsSessionWritable { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Only one instance may use the data folder: the second one activates the first and exits.
        if (!SingleInstance.TryAcquire())
        {
            // When the running instance can't be brought forward, a message box at least tells the
            // user why nothing opened.
            if (!SingleInstance.ActivateExisting())
            {
                MessageBox.Show("DirtyTS is already running.", "DirtyTS", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Shutdown();
            return;
        }

        // The move result is held and logged only once the exception handlers are installed; a log
        // line appears only when at least one item was moved, skipped or failed.
        var moved = LocalPaths.MoveFromOldLocation();
        InstallExceptionHandlers();
        UseAppIconForAllWindows();
        if (moved.Moved + moved.Skipped + moved.Failed > 0)
        {
            AppLog.Write($"moved local logs/import to DirtyTS-data: moved {moved.Moved}, skipped {moved.Skipped}, failed {moved.Failed}" +
                (moved.FirstErrorType is null ? "" : $" ({moved.FirstErrorType})"));
        }

        // The --perf switch, matched without regard to case, turns on tab switch timing written to
        // perf.log under the default root, whatever data folder is configured.
        if (e.Args.Contains("--perf", StringComparer.OrdinalIgnoreCase))
        {
            TabSwitchTimer.Enable(Path.Combine(AppDataPaths.DefaultRoot, "perf.log"));
        }

        // Collected across every load below: dataWarnings become the detailed startup dialog,
        // unreadableFiles the short list in the session banner.
        var dataWarnings = new List<string>();
        var unreadableFiles = new List<string>();
        var settingsFile = AppDataPaths.Default.Settings;
        // Settings always come from the default location: they decide where every other data file
        // lives, so they are loaded before Paths exists.
        var settingsLoad = AtomicJsonFile.Load(settingsFile, () => new AppSettings());
        Settings = settingsLoad.Value;
        // Saving stays allowed unless the file is damaged and no copy was made. Loaded or fresh:
        // true. Damaged with a copy: true, since overwriting loses nothing. Damaged without a
        // copy: false, and _settingsUnbackedUp records that for the rest of the session.
        CanSaveSettings = settingsLoad.Status != LoadStatus.Corrupt || settingsLoad.BackupPath is not null;
        _settingsUnbackedUp = !CanSaveSettings;

        var settingsDamaged = false;
        if (settingsLoad.Status == LoadStatus.Corrupt)
        {
            unreadableFiles.Add("settings.json");
            dataWarnings.Add("settings.json could not be read; defaults are used." +
                (settingsLoad.BackupPath is { } brokenCopy ? $"\nA copy of the damaged file was saved for manual repair:\n{brokenCopy}" : ""));

            // The data folder is the one setting DirtyTS can't run without: the default is the
            // local app data folder, so pull the setting back out of the damaged file where it
            // still parses; otherwise ask before starting over.
            string? raw = null;
            // A read failure is swallowed and raw stays null; it is still handed to
            // TryRecoverDataFolder below.
            try
            {
                raw = File.ReadAllText(settingsFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            var recovered = AppSettings.TryRecoverDataFolder(raw);
            if (recovered is not null)
            {
                Settings.DataFolder = recovered;
                AppLog.Write("data folder recovered from the damaged settings.json");
            }
            else
            {
                // No window is up yet: shutting down on "No" must not leave a process with nothing on screen.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // A yes keeps the defaults with saving still governed by CanSaveSettings as
                // computed above; only a no forces read-only here.
                var proceed = SettingsDamagedDialog.AskUseDefault();
                if (!proceed)
                {
                    // The damaged file stays untouched for manual repair: no writes this session,
                    // or the next startup would use that same default without asking again.
                    settingsDamaged = true;
                    CanSaveSettings = false;
                    AppLog.Write("settings.json damaged; starting read-only");
                }
            }
        }

        // From here on every data path follows Settings.DataFolder, whether it was loaded,
        // recovered or left at its default.
        Paths = AppDataPaths.ForSettings(Settings);

        // If the configured data folder isn't reachable (network drive off, folder deleted),
        // give it a chance to come back; the user may exit instead.
        var sessionWritable = settingsDamaged || Paths.IsDefaultDataRoot || DataFolderOfflineDialog.FolderExistsWithin(Paths.DataRoot);
        if (!sessionWritable)
        {
            // ShutdownMode is what keeps the app alive between our owner-less windows in the meantime.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            AppLog.Write("data folder not reachable at startup");
            sessionWritable = DataFolderOfflineDialog.WaitForFolder(Paths.DataRoot);
            if (!sessionWritable)
            {
                // The dialog's Exit: leave DirtyTS.
                AppLog.Write("data folder not reachable; exiting");
                Shutdown();
                return;
            }
        }
        // writable is true only when the folder is reachable and settings weren't refused. It alone
        // decides whether connections and known hosts are read from disk and what the save gate
        // allows; IsSessionWritable exposes it.
        var writable = sessionWritable && !settingsDamaged;
        IsSessionWritable = writable;
        CreateRootsAtStartup(writable);

        ConnectionStore = new ConnectionStore(Paths.Connections);
        var connectionsSaveable = true;
        // In a read-only session the disk isn't touched: an empty document with NewFile status
        // stands in, so none of the damaged-file branches below fire.
        var connResult = writable ? ConnectionStore.Load() : new LoadResult<ConnectionDocument>(new ConnectionDocument(), LoadStatus.NewFile, null, null);
        var doc = connResult.Value;
        if (connResult.Status == LoadStatus.Corrupt)
        {
            // With a copy made, the damaged file may be overwritten, so saving stays on and the
            // user starts from an empty list.
            if (connResult.BackupPath is not null)
            {
                dataWarnings.Add("connections.json could not be read (" + connResult.Error + ").\n\n"
                    + "A copy of the damaged file was saved for manual repair (DirtyTS does not use it automatically):\n" + connResult.BackupPath + "\n\n"
                    + "Starting with an empty connection list.");
            }
            else
            {
                // Nothing on disk may be overwritten: saving now would leave two torn copies.
                connectionsSaveable = false;
                dataWarnings.Add("connections.json could not be read and no backup could be made (" + connResult.Error + ").\n\n"
                    + "DirtyTS will NOT save changes to it this session. Edits are kept in memory only and will be lost on exit.");
            }
        }

        if (connResult.Status == LoadStatus.Corrupt)
        {
            unreadableFiles.Add("connections.json");
        }
        // Runs on every document, fresh or loaded, before the tree view model reads it.
        Sanitize(doc);

        // A data folder that was used before but is now empty isn't a backup the user means
        // to overwrite with an empty tree.
        var dataFolderMissing = writable && connResult.Status == LoadStatus.NewFile
            && !Paths.IsDefaultDataRoot && DataFolderUsedBefore();

        // Its Status is read right after construction, with no separate load call.
        var vault = new DpapiCredentialVault(Paths.Vault);
        Vault = vault;
        if (vault.Status == VaultStatus.Unreadable)
        {
            unreadableFiles.Add("vault.dat");
            dataWarnings.Add("The saved credentials file (vault.dat) could not be decrypted, for example because the profile was copied to another Windows user. " +
                (vault.BackupPath is {} broken
                    ? $"A copy of the unreadable file was saved (DirtyTS does not use it automatically):\n{broken}\n\nSaved passwords are unavailable; you can enter them again."
                    : "No backup could be made, so DirtyTS will refuse to save new passwords this session."));
        }

        // The workspace is read even in a read-only session, since it only shapes the opening
        // windows; writing it is still subject to the save gate below.
        var wsStore = new WorkspaceStore(Paths.Workspace);
        var wsLoad = wsStore.Load();
        var workspaceSaveable = true;
        if (wsLoad.Status == LoadStatus.Corrupt)
        {
            unreadableFiles.Add("workspace.json");
            if (wsLoad.BackupPath is not null)
            {
                dataWarnings.Add($"workspace.json (the saved window and tab layout) could not be read ({wsLoad.Error}).\n\n"
                    + "A copy of the damaged file was saved for manual repair:\n" + wsLoad.BackupPath + "\n\n"
                    + "Starting with just the main window.");
            }
            else
            {
                workspaceSaveable = false;
                dataWarnings.Add("workspace.json (the saved window and tab layout) could not be read and no backup could be made (" + wsLoad.Error + ").\n\n"
                    + "Starting with just the main window. DirtyTS will NOT save the layout this session so the file is not overwritten.");
            }
        }

        // Opened read-only unless writable, and only then probed, so an unreachable folder yields
        // no known_hosts warning.
        var knownHosts = new KnownHostsStore(Paths.KnownHosts, readOnly: !writable);
        var knownHostsStatus = LoadStatus.Loaded;
        if (writable)
        {
            try
            {
                knownHosts.Probe();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A read error is reported through the load warning below.
            }
            if (knownHosts.TakeLoadWarning() is { } knownHostsWarning)
            {
                knownHostsStatus = LoadStatus.Corrupt;
                unreadableFiles.Add("known_hosts.json");
                dataWarnings.Add(knownHostsWarning);
            }
        }

        // One gate folds every load result into what may be written this session and whether the
        // automatic backup must pause, and why.
        SaveGate = SessionSaveGate.For(writable, connResult.Status, connResult.BackupPath,
            knownHostsStatus, vault.Status, Settings.BackupResumeNeeded,
            SessionSaveGate.ExpectsSavedPasswords(doc), dataFolderMissing);
        if (SaveGate.PauseBackup is { } pauseReason)
        {
            // The pause is written to settings only when it is new or its reason changed, so
            // repeated starts with the same problem don't rewrite settings.json. When
            // CanSaveSettings is false, SaveSettings returns false and the pause lives in memory
            // only.
            if (!Settings.BackupResumeNeeded
                || Settings.BackupPauseReason != pauseReason)
            {
                Settings.BackupResumeNeeded = true;
                Settings.BackupPauseReason = pauseReason;
                SaveSettings();
                AppLog.Write($"automatic backup paused: {pauseReason}");
            }
        }
        // Each file is saved only if both its own load result and the gate allow it.
        connectionsSaveable = connectionsSaveable && SaveGate.CanSaveConnections;
        workspaceSaveable = workspaceSaveable && SaveGate.CanSaveWorkspace;

        var tree = new ConnectionTreeViewModel(doc, ConnectionStore, vault, connectionsSaveable, Paths.DataRoot, knownHosts, Settings.ExpandedFolders);
        _tree = tree;
        // Drops remembered expansion entries for folder ids no longer in the tree; skipped when
        // the gate forbids it, which leaves the saved list intact.
        if (SaveGate.CanPruneExpansion)
        {
            tree.Expansion.Prune(tree.Index.AllNodes().OfType<Folder>().Select(f => f.Id));
        }
        _connectionsUnrecoverable = connResult.Status == LoadStatus.Corrupt && connResult.BackupPath is null;

        var damagedList = new List<string>();
        if (connResult.Status == LoadStatus.Corrupt) damagedList.Add("connections.json");
        if (knownHostsStatus == LoadStatus.Corrupt) damagedList.Add("known_hosts.json");
        // Example: both files damaged gives "connections.json and known_hosts.json"; none gives
        // null.
        _damagedDataFiles = damagedList.Count > 0 ? string.Join(" and ", damagedList) : null;

        var sessionWarnings = new List<string>();
        // Only the first matching read-only reason of these three is shown, in this order; the
        // list of unreadable files is appended in every case.
        if (settingsDamaged)
            sessionWarnings.Add("settings.json was damaged. DirtyTS is read-only until it's repaired or you choose a data folder in Settings.");
        else if (!sessionWritable)
            sessionWarnings.Add("Your data folder " + Paths.DataRoot + " can't be reached. DirtyTS is read-only until you restart with the folder available.");
        else if (!connectionsSaveable)
            sessionWarnings.Add("connections.json could not be read or backed up. Changes are kept in memory only and will NOT be saved this session.");
        if (unreadableFiles.Count > 0)
            sessionWarnings.Add("Could not be read at startup: " + string.Join(", ", unreadableFiles) + ".");
        var sessionBanner = sessionWarnings.Count > 0 ? string.Join(" ", sessionWarnings) : null;
        var dataWarningText = dataWarnings.Count > 0 ? string.Join("\n\n", dataWarnings) : null;

        var shell = new ShellViewModel(tree, new SessionHostFactory(knownHosts, tree.SaveKeyPassphrase), Settings, null, true);
        var window = new MainWindow(tree, shell, sessionBanner, dataWarningText);
        MainWindow = window;
        window.Closed += (_, _) => _mainWindowClosed = true;
        // Runs on every close attempt of the main window and may cancel it.
        window.Closing += ConfirmCloseWithUnsavedConnections;

        // The callback stores each backup's fingerprint in settings so it survives a restart; it
        // goes through SaveSettings, so it stays in memory when settings can't be written.
        Backup = new BackupController(window.Dispatcher, tree, vault, knownHosts, Paths.DataRoot, Settings.LastBackupSha256,
            fingerprint =>
            {
                Settings.LastBackupSha256 = fingerprint;
                SaveSettings();
            });
        // Each status change tells the data-folder state whether a failure came from a missing
        // folder, then refreshes the backup banner.
        Backup.StatusChanged += s =>
        {
            tree.DataFolder.BackupResult(s.State == BackupState.Failed && Backup.LastFailureFolderGone);
            window.SetBackupBanner(BackupStatusText.For(s));
        };
        tree.DataFolder.Changed += () => window.SetDataFolderBanner(tree.DataFolder.Banner);
        // Needs Backup assigned, since it passes the pause state to it.
        UpdateBackupGuards();
        // With no backup password and no backup file present, a backup is requested at once.
        if (Backup.Status.State == BackupState.Off_NoPassword && Backup.BackupFileMissing())
        {
            Backup.Request();
        }

        // The shutdown mode must settle before the first window shows: anything left on
        // explicit shutdown would keep the process running with no window after exit.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var windowManager = new WindowManager(window);
        WindowManager = windowManager;
        // Built before the restore but enabled only after it; saving is off when workspace.json
        // couldn't be backed up or the gate forbids it.
        _workspaceSaver = new WorkspaceSaver(windowManager, wsStore, window.Dispatcher, workspaceSaveable);

        // The wt sync watcher uses this dispatcher's timer, which stops on shutdown.
        windowManager.MainClosing += () => { _wtSync?.Dispose(); _wtSync = null; };
        // Pending backup work is flushed as the main window closes.
        windowManager.MainClosing += Backup.FlushOnShutdown;
        WireExpansionSaving(tree, window.Dispatcher);
        InstallShortcuts(window);

        // Restore the windows saved by the last run instead of always opening only the main one.
        try
        {
            var monitors = NativeScreens.GetMonitors();
            // Nothing is restored when the workspace is fresh, damaged or holds no windows; the
            // main window is shown plainly instead.
            var steps = wsLoad.Status != LoadStatus.Loaded || wsLoad.Value.Windows.Count == 0
                ? (IReadOnlyList<LaunchStep>)Array.Empty<LaunchStep>()
                : LaunchPlan.Steps(WorkspaceRestorer.Plan(wsLoad.Value, tree.Index, ScreenMath.ToScreens(monitors)));
            if (steps.Count > 0)
            {
                // Saved tab targets are looked up by id in the current tree.
                windowManager.Restore(steps, id => tree.Index.Find(id));
            }
            else
            {
                window.Show();
            }
        }
        catch (Exception ex)
        {
            // A failed restore is logged and never blocks startup: the main window is shown if the
            // restore hadn't shown it yet.
            AppLog.Write("workspace restore failed: " + AppLog.Describe(ex));
            if (!window.IsVisible)
            {
                window.Show();
            }
        }
        _workspaceSaver.Enable();

        if (dataWarningText is not null)
        {
            // After the window's first layout and paint pass, so the modal appears over a
            // visible window instead of a stale composition.
            window.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,
                new Action(window.ShowStartupDetails));
        }

        // Sync starts only when turned on in settings, and StartWtSync itself declines in a
        // read-only session.
        if (Settings.SyncWindowsTerminal)
            StartWtSync();

        try
        {
            // A failed updater is logged and Updates stays null; every later use goes through a
            // null check.
            var updates = Updates = new UpdateController(this, window);
            // The footer shows the update status now and again on each change.
            void ShowUpdateStatus() => window.SetUpdateStatus(Core.Updates.UpdateStatusText.For(updates.Status));
            ShowUpdateStatus();
            updates.StatusChanged += ShowUpdateStatus;
        }
        catch (Exception ex)
        {
            AppLog.Write("updater not started: " + AppLog.Describe(ex));
        }
        // Marks startup complete for the UI exception handler; an exception thrown anywhere above
        // takes its startup-failure path.
        _started = true;
    }

    /// <summary>
    /// True when the data folder has been used before: a backup it wrote previously or a known_hosts file.
    /// </summary>
    private bool DataFolderUsedBefore()
    {
        try
        {
            // Requires Paths, which OnStartup assigns before calling this. Any path or access
            // error counts as not used before, so dataFolderMissing stays false.
            return File.Exists(Paths!.BackupFile(Environment.MachineName)) ||
                File.Exists(Paths.KnownHosts);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Local storage is always created (it holds the log and the damaged-file backups);
    /// the data folder only when it will be written to and is the default one.
    /// </summary>
    private void CreateRootsAtStartup(bool sessionWritable)
    {
        try
        {
            // Failures are only logged; later loads and saves meet the missing folder on their
            // own.
            Directory.CreateDirectory(Paths!.LocalRoot);
            // A configured, non-default folder is never created here, so a missing network path
            // stays missing instead of turning into an empty folder.
            if (sessionWritable && Paths.IsDefaultDataRoot)
            {
                Directory.CreateDirectory(Paths.DataRoot);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            AppLog.Write("creating the DirtyTS folders failed: " + AppLog.Describe(ex));
        }
    }

    /// <summary>
    /// Remembers which folders the user collapsed, so the next start looks the same.
    /// Writing on every toggle would rewrite settings.json for state that isn't worth saving
    /// mid-gesture, so changes are saved on a short debounce and once more at shutdown.
    /// </summary>
    private void WireExpansionSaving(ConnectionTreeViewModel tree, Dispatcher dispatcher)
    {
        // With expansion saving off, no timer or handlers are set up at all.
        if (!SaveGate.CanSaveExpansion) return;

        // Background priority keeps the tick behind input and rendering.
        var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        // Snapshot of what settings.json holds, compared as a set so order doesn't matter.
        var lastSaved = Settings.ExpandedFolders.ToHashSet();
        void Flush()
        {
            timer.Stop();
            try
            {
                var state = tree.Expansion.ToSave().ToList();
                // Unchanged state must not count as a settings.json write.
                if (lastSaved.SetEquals(state)) return;
                Settings.ExpandedFolders = state;
                // lastSaved advances only after a successful write, so a failed save is tried
                // again at the next flush with the same state.
                if (SaveSettings()) lastSaved = state.ToHashSet();
            }
            catch (Exception ex)
            {
                AppLog.Write("saving the folder expansion failed: " + ex.GetType().Name);
            }
        }
        timer.Tick += (_, _) => Flush();
        // Each change restarts the one-second timer: toggles at 0, 0.4 and 0.7 s give a single
        // save near 1.7 s.
        tree.Expansion.Changed += () => { timer.Stop(); timer.Start(); };
        // A change still waiting on the timer when the main window closes is written here.
        WindowManager!.MainClosing += Flush;
    }

    /// <summary>
    /// Closing with connections the data folder couldn't take would lose them: ask first.
    /// </summary>
    private void ConfirmCloseWithUnsavedConnections(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Another Closing handler already cancelled, so there is nothing to ask.
        if (e.Cancel) return;
        // Only acts when the tree reports connections the data folder didn't take.
        if (_tree is not { DataFolder.ConnectionsUnsaved: true } tree) return;
        try
        {
            // One last attempt: the folder may already be back and the watcher not yet told.
            if (tree.RetryUnsavedSave()) return;

            // No window to own the prompt once shutdown is underway (untracked windows,
            // session end): MessageBox raises InvalidOperationException then, which in
            // this handler would mean exit without the chance to save.
            var reason = DataFolderMissingState.CloseWarning(tree.DataFolder.UnsavedSince ?? DateTime.Now);
            // No is the default button, so Enter keeps DirtyTS open; an owner window keeps the box
            // above that window.
            var result = sender is Window owner
                ? MessageBox.Show(owner, reason, "DirtyTS", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                : MessageBox.Show(reason, "DirtyTS", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (result == MessageBoxResult.Yes)
            {
                AppLog.Write("closing with unsaved connections (data folder missing)");
            }
            else
            {
                // Declining cancels the close, so the connections stay in memory for another save
                // attempt.
                e.Cancel = true;
            }
        }
        catch (Exception ex)
        {
            // The check is advisory once the app is shutting down (window disposed, session
            // end): exit proceeds.
            AppLog.Write("the unsaved-connections check at exit failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Retries writing connections.json after the data folder comes back, for the shell's
    /// Save button.
    /// </summary>
    /// <returns>False when the data folder didn't accept the file.</returns>
    public bool SaveUnsavedConnections()
    {
        // With no tree yet the result is true; otherwise it is the retry's own result, so only an
        // explicit false reports failure.
        return _tree?.RetryUnsavedSave() != false;
    }

    /// <summary>
    /// Writes settings.json and reports whether it made it. Callers that revert a change on
    /// failure (and callers that tell the user a setting survived a restart) must not have to
    /// guess by comparing values.
    /// </summary>
    public bool SaveSettings()
    {
        // Returns false without touching disk while saving is blocked; exceptions other than IO
        // and access errors reach the caller.
        if (!CanSaveSettings) return false;
        try
        {
            AppSettings.Save(Paths!.Settings, Settings);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("settings save failed: " + AppLog.Describe(ex));
            return false;
        }
    }

    /// <summary>
    /// The monospace font used by terminal sessions. Saves the choice and lets every open
    /// window refresh its fonts. Null values keep the terminal's own defaults.
    /// </summary>
    public void SetTerminalFontDefault(string? family, double? size)
    {
        // An unchanged pair is a no-op. Fonts are refreshed even when the save fails, so the
        // choice still applies for this session.
        if (Settings.TerminalFontFamily == family && Settings.TerminalFontSize == size) return;
        Settings.TerminalFontFamily = family;
        Settings.TerminalFontSize = size;
        SaveSettings();
        if (WindowManager is null) return;
        foreach (var window in WindowManager.Windows)
        {
            window.Shell.RefreshFonts();
        }
    }

    private void StartWtSync()
    {
        var tree = _tree;
        // Idempotent: no tree, or a controller already running, means nothing to do.
        if (tree is null || _wtSync is not null) return;
        // The sync writes into the connection tree, so it needs both a writable session and a tree
        // that can save.
        if (!IsSessionWritable || !tree.CanSave)
        {
            AppLog.Write("wt sync: not started (connections can't be saved this session)");
            return;
        }
        try
        {
            // WtSyncOn is set before the folder and controller exist; a failure in any step goes
            // through StopWtSync, which clears it again.
            tree.WtSyncOn = true;
            tree.EnsureWtFolder();
            _wtSync = new WtSyncController(tree, Dispatcher);
            _wtSync.Start();
            AppLog.Write("wt sync: started");
        }
        catch (Exception ex)
        {
            AppLog.Write("wt sync: not started (" + AppLog.Describe(ex) + ")");
            StopWtSync();
        }
    }

    private void StopWtSync()
    {
        // Safe to call with no controller running; it always leaves WtSyncOn false.
        _wtSync?.Dispose();
        _wtSync = null;
        if (_tree is { } stopped) stopped.WtSyncOn = false;
    }

    /// <summary>
    /// Connections in the Windows Terminal folder of the tree. Null when there's no such folder.
    /// </summary>
    public int? WtFolderConnectionCount()
    {
        // Counts connections at any depth under the folder, through an index built just for it.
        return _tree?.WtFolder is { } folder
            ? new TreeIndex(folder).AllConnections().Count()
            : null;
    }

    /// <summary>
    /// Turns the sync on or off from the connections window. Off removes the tagged folder
    /// from the connection tree; the caller confirms with the user first.
    /// </summary>
    public void SetWtSync(bool on)
    {
        // The setting is saved before sync starts; StartWtSync may still decline, leaving the
        // setting on with no controller.
        if (Settings.SyncWindowsTerminal == on) return;
        Settings.SyncWindowsTerminal = on;
        SaveSettings();
        AppLog.Write("wt sync turned " + (on ? "on" : "off"));
        if (on)
        {
            StartWtSync();
        }
        else
        {
            StopWtSync();
            if (_tree is { WtFolder: { } folder } tree)
            {
                // Sync is stopped first, so the watcher isn't running while its folder is deleted.
                tree.DeleteNodes(new TreeNode[] { folder });
            }
        }
    }

    /// <summary>
    /// Backup state that only becomes known after the controller exists and after settings change.
    /// </summary>
    public void UpdateBackupGuards()
    {
        // An unrecoverable connections file overrides any stored reason with DataDamaged.
        var reason = _connectionsUnrecoverable ? BackupPauseReason.DataDamaged : Settings.BackupPauseReason.GetValueOrDefault();
        // Paused when settings say so or connections are unrecoverable; the detail is the data
        // root for ConnectionsMissing and the damaged-file list for any other reason.
        Backup?.UpdateGuards(
            Settings.BackupResumeNeeded || _connectionsUnrecoverable,
            reason == BackupPauseReason.ConnectionsMissing ? Paths!.DataRoot : _damagedDataFiles,
            reason,
            readOnly: !IsSessionWritable);
    }

    /// <summary>
    /// Whether the Settings view should offer to resume the automatic backup: only while it
    /// is paused, the connections file is recoverable, and the backup is in a resumable state.
    /// </summary>
    public bool CanResumeBackup
    {
        get
        {
            // Example: paused with state Failed gives false; paused with a Paused_ state for its reason gives true.
            // Without a Backup controller the state is null and the result false.
            var resumable = Settings.BackupResumeNeeded && !_connectionsUnrecoverable;
            if (resumable)
            {
                var state = Backup?.Status.State;
                resumable = state == BackupState.Ok ||
                    state is BackupState.Paused_DataDamaged or BackupState.Paused_PasswordsMissing or BackupState.Paused_ConnectionsMissing;
            }
            return resumable;
        }
    }

    public void ClearBackupResumeNeeded()
    {
        // Settings are written only if a pause was recorded; guards are refreshed and a backup
        // requested in every case.
        if (Settings.BackupResumeNeeded)
        {
            Settings.BackupResumeNeeded = false;
            Settings.BackupPauseReason = null;
            SaveSettings();
            AppLog.Write("automatic backup resumed");
        }
        UpdateBackupGuards();
        Backup?.Request();
    }

    /// <summary>
    /// Sets the backup password from Settings and asks for a backup.
    /// </summary>
    /// <returns>null when the password was saved and a backup was asked for; otherwise the reason it wasn't.</returns>
    public string? SetBackupPassword(string password)
    {
        try
        {
            // Exception types other than the three caught below reach the caller.
            Vault!.Set(BackupController.PasswordKey, password);
        }
        catch (VaultWriteRefusedException)
        {
            return "The credentials file (vault.dat) could not be read or backed up, so DirtyTS will not overwrite it. The backup password can't be saved this session.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            return "The credentials file (vault.dat) could not be updated: " + ex.Message;
        }
        // Success refreshes the guards before BackupNow runs.
        AppLog.Write("backup password set");
        UpdateBackupGuards();
        Backup?.BackupNow();
        return null;
    }

    /// <summary>
    /// Whether the data folder can be changed this session. Switching writes settings.json,
    /// so it's off when a damaged settings.json could not be backed up.
    /// </summary>
    public bool CanChangeDataFolder => !_settingsUnbackedUp;

    /// <summary>
    /// True when DirtyTS has connections in memory that the data folder never accepted.
    /// </summary>
    public bool ConnectionsKeptInMemoryOnly => IsSessionWritable && !SaveGate.CanSaveConnections;

    /// <summary>
    /// Switching restarts DirtyTS: the windows, the watcher, and the backup path would all
    /// need rewiring mid-session, and a clean start on the new folder is easier to trust.
    /// Returns false when the setting couldn't be saved; the caller keeps the old folder.
    /// </summary>
    public bool SwitchDataFolderAndRestart(string dataFolder)
    {
        // Pairs with CanChangeDataFolder: every caller is expected to have checked it.
        if (_settingsUnbackedUp) return false;
        // Connections held only in memory would be left behind by a restart onto another folder.
        if (ConnectionsKeptInMemoryOnly) return false;
        // A save still pending means the restart must wait for that to be answered.
        if (_tree?.DataFolder.ConnectionsUnsaved == true) return false;

        var previous = Settings.DataFolder;
        var wasSaveable = CanSaveSettings;
        Settings.DataFolder = dataFolder;
        // Saving is forced on so the new folder can be written even in a session that started
        // read-only; on failure both values are put back.
        CanSaveSettings = true;
        if (!SaveSettings())
        {
            Settings.DataFolder = previous;
            CanSaveSettings = wasSaveable;
            return false;
        }
        AppLog.Write("data folder changed; restarting");
        // Kept until RestartIfPending learns whether the window really closed.
        _dataFolderBeforeSwitch = previous;
        _canSaveSettingsBeforeSwitch = wasSaveable;
        _restartRequested = true;
        return true;
    }

    /// <summary>
    /// Runs the restart queued by SwitchDataFolderAndRestart by closing the main window.
    /// If the window stays open, the switch is reverted.
    /// </summary>
    public void RestartIfPending()
    {
        if (!_restartRequested) return;
        // Close runs the Closing handlers, which may cancel; when it goes through, the Closed
        // handler sets _mainWindowClosed before Close returns.
        MainWindow?.Close();
        if (_mainWindowClosed) return;

        // The main window stayed open (it asked before closing with active sessions), so this
        // session never ended: the queued switch must not take effect invisibly at the next exit.
        _restartRequested = false;
        // The old folder is written while CanSaveSettings is still forced on by the switch, and
        // only afterwards is the earlier saveability restored.
        Settings.DataFolder = _dataFolderBeforeSwitch;
        var saved = SaveSettings();
        CanSaveSettings = _canSaveSettingsBeforeSwitch;
        AppLog.Write($"restart for the data folder change was cancelled; setting reverted: {saved}");
        // Paths still points at the old folder, since it is built only at startup.
        MessageBox.Show(MainWindow, saved
                ? "DirtyTS didn't close, so the data folder change was cancelled. DirtyTS still uses " + Paths!.DataRoot + "."
                : "DirtyTS didn't close, so the data folder change was cancelled, but settings.json could not be updated. "
                  + "Restart DirtyTS before making changes: it will use the new folder.",
            "Data folder", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Gives every window the DirtyTS icon, so dialogs and modals don't fall back
    /// to the generic WPF one. Windows that set their own icon still win.
    /// </summary>
    private static void UseAppIconForAllWindows()
    {
        ImageSource icon;
        try
        {
            // Freezing makes the image read-only, so one instance can serve windows on any thread.
            icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/DirtyTS.ico", UriKind.Absolute));
            icon.Freeze();
        }
        catch (Exception ex)
        {
            // Without the icon, windows keep WPF's default and startup goes on.
            AppLog.Write("app icon not loaded: " + ex.GetType().Name);
            return;
        }

        // FrameworkElement.LoadedEvent is the same RoutedEvent as Window.LoadedEvent,
        // so one handler on Window covers every window in the app.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, (RoutedEventHandler)((sender, _) =>
        {
            // A window that set its own icon before loading keeps it.
            if (sender is Window window && window.Icon is null)
            {
                window.Icon = icon;
            }
        }));
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // Only an end that no handler cancelled counts.
        base.OnSessionEnding(e);
        // Windows is shutting down or logging off: the update is not applied on this exit.
        if (!e.Cancel) _windowsSessionEnding = true;
    }

    private void InstallExceptionHandlers()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            AppLog.Write("unhandled UI exception" + (_started ? "" : " during startup") + ": " + AppLog.DescribeWithStack(args.Exception));
            // Marked handled in both phases, so WPF doesn't terminate the process over a UI
            // exception.
            args.Handled = true;
            if (!_started)
            {
                // An exception before the shell is up would otherwise leave the process running
                // with no window and no dialog. Later exceptions stay swallowed: popping an error
                // over the SSH session the user was typing into would be worse than the glitch.
                if (_startupFailed)
                {
                    // The shutdown itself already failed once: exit for real.
                    AppLog.Write("a second exception during the startup-failure shutdown; exiting");
                    Environment.Exit(1);
                    return;
                }
                _startupFailed = true;
                try
                {
                    MessageBox.Show(
                        "DirtyTS could not start (" + args.Exception.GetType().Name + "). Details are in the log folder: " + AppLog.Directory,
                        "DirtyTS", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch (Exception ex)
                {
                    AppLog.Write("error box failed: " + AppLog.Describe(ex));
                }
                // The single-instance mutex outlives the process otherwise; every later start
                // would think DirtyTS is already running.
                SingleInstance.Release();
                try
                {
                    // Exit code 1 marks the failed start.
                    Shutdown(1);
                }
                catch (Exception ex)
                {
                    AppLog.Write("shutdown after startup failure failed: " + AppLog.Describe(ex));
                    Environment.Exit(1); // a wedged Shutdown must not leave a windowless process
                }
                return;
            }
            // One dialog at a time and no more than one per interval: a repeating exception
            // would otherwise pop a dialog per exception and hide the actual windows behind them.
            if (_showingUnexpectedError || DateTime.UtcNow - _lastErrorBoxUtc < ErrorBoxInterval) return;
            // The flag and timestamp are set before the box shows, since exceptions can arrive
            // while it is open.
            _showingUnexpectedError = true;
            _lastErrorBoxUtc = DateTime.UtcNow;
            try
            {
                var text = "Something went wrong in DirtyTS. Your sessions keep running.\n\n"
                    + "The details were written to the log:\n" + AppLog.FilePath;
                // The box is owned by the main window only while it is visible; otherwise it has
                // no owner.
                if (MainWindow is { } owner && owner.IsVisible)
                {
                    MessageBox.Show(owner, text, "DirtyTS", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(text, "DirtyTS", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("error box failed: " + AppLog.Describe(ex));
            }
            finally
            {
                // Cleared in finally, so a failing box doesn't block every later one.
                _showingUnexpectedError = false;
            }
        };
        // Log only: this handler can't keep the process alive, and IsTerminating tells whether it
        // is going down.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var detail = args.ExceptionObject is Exception nestedEx
                ? AppLog.DescribeWithStack(nestedEx)
                : args.ExceptionObject?.GetType().Name ?? "null";
            AppLog.Write("unhandled exception" + (args.IsTerminating ? " (terminating)" : "") + ": " + detail);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Write("unobserved task exception: " + AppLog.DescribeWithStack(args.Exception));
            // Marking it observed stops the exception from being escalated once it is logged.
            args.SetObserved();
        };
    }

    private void InstallShortcuts(MainWindow main)
    {
        var router = new ShortcutRouter(WindowManager!, main.Dispatcher, TimeProvider.System);
        // Installing can fail and return null; shortcuts are then absent this session.
        _shortcutHook = GlobalShortcutHook.TryInstall(main.Dispatcher, router.FromHook);
        var hook = _shortcutHook;
        if (hook is null) return;

        // The hook is given the current window handles and updated whenever windows open or close.
        hook.SetWindows(WindowManager!.Handles());
        WindowManager.WindowsChanged += () => hook.SetWindows(WindowManager.Handles());

        // Gone before the windows close.
        WindowManager.MainClosing += RemoveShortcutHook;

        // A focus change is when another application may have unhooked this one:
        // repeating the install is idempotent.
        Activated += (_, _) => _shortcutHook?.Reinstall();
    }

    private void RemoveShortcutHook()
    {
        _shortcutHook?.Dispose();
        _shortcutHook = null;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        RemoveShortcutHook(); // may run before the main-window close event
        _wtSync?.Dispose();
        _wtSync = null;
        // Disposed before any restart, so the relaunched process doesn't run alongside this one's
        // backup work.
        Backup?.Dispose();
        Updates?.Dispose();
        // An update is applied only when this exit is neither a data folder restart nor a Windows
        // session end.
        if (!_restartRequested && !_windowsSessionEnding)
        {
            Updates?.ApplyAfterExit();
        }

        if (_restartRequested)
        {
            // Relaunch comes after the backup, sync and updater are disposed.
            Restart();
        }

        base.OnExit(e);
    }

    private static void Restart()
    {
        // The relaunched process must not still see this one as the running instance.
        SingleInstance.Release();
        try
        {
            // Relaunches the same executable; when the path is unknown only a log line is written
            // and no message is shown.
            var exe = Environment.ProcessPath;
            if (exe is not null)
            {
                // The process handle is disposed at once; the new process keeps running on its
                // own.
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false })?.Dispose();
            }
            else
            {
                AppLog.Write("restart: no process path");
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("restart failed: " + AppLog.Describe(ex));
            MessageBox.Show("DirtyTS could not restart itself. Start it again to use the new data folder.",
                "DirtyTS", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private static void Sanitize(ConnectionDocument doc)
    {
        // A missing root or credential list is replaced by an empty one, so later code never meets
        // null there.
        doc.Root ??= new Folder { Name = "Root" };
        doc.Credentials ??= new List<Credential>();
        // A damaged file can hold null entries; every code path that walks the tree
        // would crash on one. Drop them here.
        doc.Credentials.RemoveAll(c => c is null);
        SanitizeFolder(doc.Root);

        // Fills in missing strings (recursively) so every property binding binds to a
        // real string.
        static void SanitizeFolder(Folder f)
        {
            // Children are made non-null and cleared of nulls before the loop walks them.
            f.Children ??= new List<TreeNode>();
            f.Name ??= "";
            f.Children.RemoveAll(c => c is null);
            foreach (var node in f.Children)
            {
                node.Name ??= "";
                // Each option block is created when missing and its strings filled, so views can
                // bind to them.
                if (node is Connection c)
                {
                    c.Host ??= "";
                    c.Rdp ??= new RdpOptions();
                    c.Ssh ??= new SshOptions();
                    c.Serial ??= new SerialOptions();
                    c.Serial.PortName ??= "";
                    c.Local ??= new LocalOptions();
                    c.Local.CommandLine ??= "";
                    c.Local.StartingDirectory ??= "";
                }
                else if (node is Folder sub)
                {
                    SanitizeFolder(sub);
                }
            }
        }

        // Credentials get the same empty-string fill for the fields bound in views.
        foreach (var c in doc.Credentials)
        {
            c.Name ??= "";
            c.Username ??= "";
        }
    }
}
