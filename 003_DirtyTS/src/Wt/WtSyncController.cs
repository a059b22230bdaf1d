/*
 * Reads Windows Terminal's settings off the UI thread once the watched files go quiet, and applies
 * each result to the tree's Windows Terminal folder on the dispatcher. Watcher events only restart
 * a one-second timer. Its tick either applies a result held back during a modal dialog or drag, or
 * starts a fresh read. Reads never overlap: a request made during a read marks the state dirty,
 * and the read loop goes round again. Each apply hands the previous set of entries awaiting
 * removal to the planner and keeps the new set, so a removal spans two reads. Start is called once
 * after construction, and Dispose stops everything.
 */
using System.IO;
using DirtyTS.Core.Model;
using DirtyTS.Core.Wt;
using DirtyTS.Diagnostics;
using DirtyTS.ViewModels;
using DirtyTS.Views;

namespace DirtyTS.Wt;

/// <summary>
/// Keeps the Windows Terminal folder in the tree level with Windows Terminal's
/// settings. Started at launch and stopped at exit, and it applies nothing
/// unless sync is turned on.
///
/// This is one-way, Windows Terminal into this application: the tree follows the
/// files and never the other way.
/// </summary>
/// <remarks>
/// The read parses the settings and fragments off the UI thread, and the result
/// is applied here, against the tree, where the ViewModels can be touched. A
/// result that arrives during a modal dialog or a drag is held and applied once
/// things are quiet again. An entry missing from one read is only removed when
/// the next read is missing it too.
/// </remarks>
internal sealed class WtSyncController : IDisposable
{
    private readonly ConnectionTreeViewModel _tree;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly IReadOnlyList<WtWatchTarget> _targets;
    private readonly Func<Action<string>, WtReadResult> _read;
    private readonly System.Windows.Threading.DispatcherTimer _debounce;
    /// <summary>
    /// Holds only watchers whose events were switched on successfully, so Arm's rebuild disposes
    /// exactly what is live.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Set for the whole of ReadNow's loop, so any second call only marks _dirty instead of
    /// starting an overlapping read.
    /// </summary>
    private bool _reading;
    /// <summary>
    /// Cleared at the start of each pass, so only a request that arrives during that pass causes
    /// another one.
    /// </summary>
    private bool _dirty;
    private bool _disposed;

    /// <summary>
    /// The last reading held back, and whether any watched file event arrived
    /// after its read began. A held reading is applied when quiet returns, unless a
    /// watched file changed in the meantime, in which case the files are read
    /// again.
    /// </summary>
    private WtReadResult? _deferred;
    private bool _changedSinceDeferred;
    /// <summary>
    /// Entries the last plan found missing. Each plan replaces it and an unreadable read empties
    /// it, so an entry is removed only when two consecutive reads both lack it.
    /// </summary>
    private IReadOnlySet<Guid> _pendingRemoval = new HashSet<Guid>();
    /// <summary>
    /// Handed to every plan and never cleared here, so whatever the planner records in it lasts for
    /// the controller's lifetime.
    /// </summary>
    private readonly HashSet<Guid> _collisionsLogged = [];

    /// <summary>
    /// Uses the installed settings locations and the installed-profile reader. Everything else is
    /// shared with the test constructor below.
    /// </summary>
    public WtSyncController(ConnectionTreeViewModel tree, System.Windows.Threading.Dispatcher dispatcher)
        : this(tree, dispatcher, new WtSettingsFiles().WatchTargets, log => WtProfileReader.ReadInstalled(log))
    {
    }

    /// <param name="read">
    /// The one thing worth swapping in a test; file locations are taken from
    /// <paramref name="targets"/>.
    /// </param>
    public WtSyncController(
        ConnectionTreeViewModel tree,
        System.Windows.Threading.Dispatcher dispatcher,
        IReadOnlyList<WtWatchTarget> targets,
        Func<Action<string>, WtReadResult> read)
    {
        _tree = tree;
        _dispatcher = dispatcher;
        _targets = targets;
        _read = read;
        // The timer is bound to the given dispatcher, so Tick runs on the same thread as
        // ApplyResult and the tree.
        _debounce = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, dispatcher)
        {
            // Quiet for this long before reading, so a burst of writes to the
            // settings leads to one read.
            Interval = TimeSpan.FromSeconds(1),
        };
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            // A held result is applied only when nothing changed since and no read is running.
            // Otherwise it is dropped and the files are read again. If a read is already running,
            // ReadNow just sets _dirty, and that read's loop does the fresh read.
            if (_deferred is { } held && !_changedSinceDeferred && !_reading)
            {
                _deferred = null;
                ApplyResult(held);
            }
            else
            {
                _deferred = null;
                ReadNow();
            }
        };
    }

    /// <summary>
    /// Reads once, then keeps reading on change. Reading first is what makes
    /// turning sync on actually populate the folder, rather than waiting for
    /// Windows Terminal to write something new.
    /// </summary>
    public void Start()
    {
        if (_disposed) return;
        // Arming before the first read means a change that lands during that read still restarts
        // the timer and gets read afterwards.
        Arm();
        ReadNow();
    }

    /// <summary>
    /// A watched file changed, which arrives on a threadpool thread. Only resets
    /// the quiet period; nothing is read until it passes.
    /// </summary>
    private void Changed()
    {
        if (_disposed) return;

        // Marshalled because the timer and flags belong to the dispatcher. Flagging the change
        // makes any held result stale, so the next tick reads instead of applying it.
        _dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            _changedSinceDeferred = true;
            Restart();
        });
    }

    private void Restart()
    {
        // Stop then Start counts the interval again from now. For example, three events 400 ms
        // apart produce one read, about a second after the last one.
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// One read at a time. A change that lands while a read is in flight runs
    /// another one when that read finishes, so the last thing asked for is the
    /// last thing shown instead of a race between two reads.
    /// </summary>
    private async void ReadNow()
    {
        if (_disposed) return;
        if (_reading) { _dirty = true; return; }

        _reading = true;
        try
        {
            do
            {
                // Cleared before the read starts, so a request or a file change arriving during the
                // await sets it again and is not lost.
                _dirty = false;
                _changedSinceDeferred = false;
                WtReadResult result;
                try
                {
                    // The whole read runs off the dispatcher.
                    result = await Task.Run(() => _read(line => AppLog.Write(line)));
                }
                catch (Exception ex)
                {
                    AppLog.Write("wt sync: read failed (" + ex.GetType().Name + ")");
                    // In a do-while, continue jumps to the loop condition. A failed read is
                    // therefore retried only when another request arrived meanwhile, and otherwise
                    // the folder stays as it was until the next change.
                    continue;
                }
                // Closed while the read was running.
                if (_disposed) return;
                ApplyResult(result);
            }
            while (_dirty && !_disposed);
        }
        catch (Exception ex)
        {
            AppLog.Write("wt sync failed: " + AppLog.Describe(ex));
        }
        finally
        {
            _reading = false;
        }
    }

    private void ApplyResult(WtReadResult result)
    {
        // With sync off the result is dropped, and the removal check carried from earlier reads is
        // left as it was.
        if (!_tree.WtSyncOn) return;

        if (System.Windows.Interop.ComponentDispatcher.IsThreadModal ||
            ConnectionTreeView.IsDragging)
        {
            // A newer deferral overwrites an older one. The restarted timer keeps retrying each
            // second until neither a modal loop nor a drag is active. A change flagged since this
            // read began stays flagged, so that tick reads again instead of applying it.
            _deferred = result;
            Restart();
            return;
        }

        if (result is WtReadResult.Unreadable unreadable)
        {
            // An unreadable result also drops whatever was waiting for a second
            // read before removal: the check must be back-to-back to mean
            // anything.
            AppLog.Write($"wt sync: nothing read ({unreadable.Reason}); the folder keeps its contents");
            _pendingRemoval = new HashSet<Guid>();
            return;
        }
        if (result is WtReadResult.Ok { Complete: false } incomplete)
        {
            AppLog.Write($"wt sync: incomplete read ({string.Join(", ", incomplete.Incomplete)}); nothing is removed this time");
        }

        // Each apply re-reads the folder from the tree, because the user can delete it between
        // reads.
        var folder = _tree.WtFolder;
        if (folder is null)
        {
            // Deleted while running. Put it back rather than dropping every
            // Windows Terminal connection.
            AppLog.Write("wt sync: the Windows Terminal folder was gone; making it again");
            folder = _tree.EnsureWtFolder();
        }

        // The plan compares the read against the folder and the tree's index. It is handed the
        // previous awaiting set and the shared collision record, and it returns the new awaiting
        // set.
        var plan = WtSync.Plan(folder, result, _tree.Index, log => AppLog.Write(log),
            _pendingRemoval, _collisionsLogged);
        _pendingRemoval = plan.AwaitingRemoval;
        if (plan.AwaitingRemoval.Count > 0)
            AppLog.Write($"wt sync: {plan.AwaitingRemoval.Count} entries missing from this read; checking again before removing");
        // When the files are otherwise quiet, this restart is what makes the confirming second
        // read happen.
        if (plan.AwaitingRemoval.Count > 0)
        {
            // Read again after the quiet period before anything is removed.
            Restart();
        }
        if (plan.IsEmpty) return; // Nothing read has changed the tree.

        // ApplyWtSync reports whether the change was saved. An unsaved apply is still logged,
        // marked "(not saved)".
        var saved = _tree.ApplyWtSync(folder, plan);
        AppLog.Write("wt sync: " + plan.Summary + (saved ? "" : " (not saved)"));
    }

    /// <summary>
    /// One watcher per existing folder that holds a watched file, and for a
    /// folder that does not exist yet, one on its nearest existing ancestor.
    /// Re-run when a watcher fails or a missing folder appears, because a
    /// watcher pointed at the wrong folder watches nothing while reporting it
    /// fine.
    /// </summary>
    private void Arm()
    {
        // Tearing everything down first means a re-run never leaves two watchers on one folder.
        DisposeWatchers();
        foreach (var target in _targets)
        {
            try
            {
                if (Directory.Exists(target.Folder))
                {
                    Watch(target);
                }
                else
                {
                    WatchForFolder(target.Folder);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or PlatformNotSupportedException)
            {
                // One target failing only logs, and the remaining targets still get their
                // watchers.
                AppLog.Write("wt sync: a folder can't be watched (" + ex.GetType().Name + ")");
            }
        }
    }

    private void Watch(WtWatchTarget target)
    {
        var watcher = new FileSystemWatcher(target.Folder)
        {
            // With subfolders every file is watched; the filter is for a single folder.
            Filter = target.IncludeSubfolders ? "" : target.Filter,
            IncludeSubdirectories = target.IncludeSubfolders,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        watcher.Changed += (_, _) => Changed();
        watcher.Created += (_, _) => Changed();
        watcher.Deleted += (_, _) => Changed();
        watcher.Renamed += (_, _) => Changed();
        // An error rebuilds every watcher, not only this one, and the rebuild is followed by a
        // fresh read.
        watcher.Error += (_, _) => Rearm();
        Add(watcher);
    }

    /// <summary>
    /// Watches the first ancestor that exists, for whatever is being created
    /// underneath it. There is nothing for a watcher to report on until the
    /// folder exists and Terminal has written its settings into it.
    /// </summary>
    private void WatchForFolder(string folder)
    {
        // For a target folder C:\a\b\c where only C:\a exists, the loop climbs to missing = C:\a\b
        // and existing = C:\a. It then watches C:\a for a directory named "b". Once b appears, the
        // next Arm watches b for "c".
        var missing = Path.TrimEndingDirectorySeparator(folder);
        var existing = Path.GetDirectoryName(missing);
        while (existing is not null && !Directory.Exists(existing))
        {
            missing = existing;
            existing = Path.GetDirectoryName(missing);
        }
        // When no ancestor exists at all, the target stays unwatched until something else runs Arm
        // again.
        if (existing is null) return;

        var watcher = new FileSystemWatcher(existing)
        {
            Filter = Path.GetFileName(missing),
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.DirectoryName,
        };
        // The created or renamed-in folder changes which folder the watch belongs on, so the
        // watchers are rebuilt rather than a read being started.
        watcher.Created += (_, _) => Rearm();
        watcher.Renamed += (_, _) => Rearm();
        watcher.Error += (_, _) => Rearm();
        Add(watcher);
    }

    /// <summary>
    /// Remembers a watcher only once it is turned on. One left off reports
    /// nothing and says so nowhere, which reads as that folder having no
    /// connections to show.
    /// </summary>
    private void Add(FileSystemWatcher watcher)
    {
        try
        {
            // Enabling can throw, for instance when the folder vanished after the existence check.
            // The watcher is then disposed, and the exception goes to Arm's per-target catch.
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }
        catch
        {
            watcher.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A watcher stops producing events after an overflow or an error. Rebuilding
    /// them from the event is what makes that recoverable, rather than working
    /// once after Start and then silently never again.
    /// </summary>
    private void Rearm()
    {
        if (_disposed) return;

        // The rebuild runs on the dispatcher, not inside the handler of the
        // watcher that raised the event.
        _dispatcher.BeginInvoke(() =>
        {
            if (_disposed) return;
            Arm();
            // The rebuilt watchers could have missed changes while the old ones were broken, so a
            // held result is treated as stale and the files are read afresh.
            _changedSinceDeferred = true;
            Restart();
        });
    }

    /// <summary>
    /// Closing one watcher that fails is logged and does not stop the others
    /// from being closed.
    /// </summary>
    private void DisposeWatchers()
    {
        foreach (var watcher in _watchers)
        {
            try
            {
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
            }
            catch (Exception ex)
            {
                AppLog.Write("wt sync: closing a watcher failed (" + ex.GetType().Name + ")");
            }
        }
        _watchers.Clear();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so callbacks already queued with BeginInvoke and a read still in flight see
        // it and return without touching the tree.
        _disposed = true;
        _debounce.Stop();
        DisposeWatchers();
    }
}
