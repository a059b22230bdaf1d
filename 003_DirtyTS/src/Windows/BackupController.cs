/*
 * Runs automatic local backups of connections, credentials, app settings and known hosts through a
 * scheduler that calls back into this class. Edits and known-host changes raise requests, and each
 * request increments a counter. On a pool thread, the scheduler asks for a snapshot. The snapshot
 * is captured on the UI thread, completed with key files and encrypted off it, then written to
 * disk; the write records how many requests it covered. On exit, FlushOnShutdown writes once more
 * within a ten-second budget when any request is unwritten. It then hands the newest chain
 * fingerprint to the caller and disposes the controller.
 */
using DirtyTS.Core.Backup;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Ssh;
using DirtyTS.Core.Storage;
using DirtyTS.Diagnostics;
using System.Windows.Threading;
using DirtyTS.ViewModels;

namespace DirtyTS.Windows;

/// <summary>
/// Owns the automatic local backup: captures work on the main thread (the vault is dispatcher-confined),
/// serialising, encryption, and the file write happen off it via the scheduler.
/// </summary>
public sealed class BackupController : IDisposable
{
    /// <remarks>
    /// The ceiling on waiting for the backup written when the application is
    /// asked to exit, and so the longest a shutdown is held by this write.
    /// </remarks>
    public static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Vault entry holding the backup password. With no value there, no snapshot is captured and
    /// HasPassword is false.
    /// </summary>
    public const string PasswordKey = "backup:password";

    private readonly Dispatcher _ui;
    private readonly ConnectionTreeViewModel _tree;
    private readonly DpapiCredentialVault _vault;
    private readonly KnownHostsStore _knownHosts;
    private readonly string _dataRoot;
    private readonly BackupScheduler _scheduler;
    /// <summary>
    /// Total requests seen. Only Request increments it, and snapshots read it to know what they
    /// cover.
    /// </summary>
    private long _requested;
    /// <summary>
    /// Highest request count a completed write has covered. FlushOnShutdown compares it with
    /// _requested: for example, 5 requested and 3 written means an exit write is due.
    /// </summary>
    private long _written;
    private volatile bool _lastWriteFolderGone;
    /// <summary>
    /// Written on the pool thread after each successful write and read on the UI thread, hence
    /// volatile.
    /// </summary>
    private volatile string? _lastFingerprint;

    /// <summary>
    /// The last fingerprint passed to the recorder, so the same value is never handed on twice.
    /// </summary>
    private string? _recordedFingerprint;
    private readonly Action<string> _recordFingerprint;

    /// <summary>How many requests each snapshot in the pool had seen when it
    /// was taken, so a write covers the newest version it holds rather than
    /// only the edit that asked for it. Kept on the controller rather than on
    /// the snapshot, so the snapshot's own shape stays about what it is.</summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<BackupSnapshot, System.Runtime.CompilerServices.StrongBox<long>> _covers = new();

    public BackupController(
        Dispatcher ui,
        ConnectionTreeViewModel tree,
        DpapiCredentialVault vault,
        KnownHostsStore knownHosts,
        string dataRoot,
        string? lastWrittenFingerprint,
        Action<string> recordFingerprint)
    {
        _lastFingerprint = lastWrittenFingerprint;
        _recordedFingerprint = lastWrittenFingerprint;
        _recordFingerprint = recordFingerprint;
        _ui = ui;
        _tree = tree;
        _vault = vault;
        _knownHosts = knownHosts;
        _dataRoot = dataRoot;
        // The scheduler gets the system clock, the snapshot and write callbacks, and a status
        // callback. That callback is marshalled to the UI thread so StatusChanged always fires
        // there.
        _scheduler = new BackupScheduler(TimeProvider.System, SnapshotFromPool, WriteInBackground,
            _ => _ui.BeginInvoke(PublishStatus));
        // Both subscriptions are undone in Dispose. Known-host changes count as backup requests
        // like tree edits.
        tree.BackupRequested += Request;
        knownHosts.Changed += Request;
    }

    /// <summary>Raised on the UI thread after each status change; the caller repaints on it.</summary>
    public event Action<BackupStatus>? StatusChanged;
    public BackupStatus Status => _scheduler.Status;
    /// <summary>True when the last write failed because the data folder is gone,
    /// rather than for some unrelated file-access reason.</summary>
    public bool LastFailureFolderGone => _lastWriteFolderGone;
    /// <summary>
    /// An empty stored value counts as no password, the same test CaptureOnUi uses.
    /// </summary>
    public bool HasPassword => !string.IsNullOrEmpty(_vault.Get(PasswordKey));

    /// <summary>
    /// When this machine's backup file was last written, read from disk at
    /// paint time rather than being remembered, because the answer also has to
    /// be right about a file that was never written by this process, or that
    /// vanished since the last check.
    /// </summary>
    public DateTimeOffset? BackupFileTime()
    {
        try
        {
            var path = System.IO.Path.Combine(_dataRoot, BackupFileWriter.FileName(Environment.MachineName));
            // GetLastWriteTimeUtc returns a UTC DateTime, so the offset here is zero. A file that
            // does not exist gives null.
            return System.IO.File.Exists(path)
                ? new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(path))
                : null;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>True when this machine's backup file is not in the data folder;
    /// false when the folder cannot be read.</summary>
    public bool BackupFileMissing()
    {
        try
        {
            return !System.IO.File.Exists(System.IO.Path.Combine(_dataRoot, BackupFileWriter.FileName(Environment.MachineName)));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Marks local state as needing a backup. Never blocks the caller.</summary>
    public void Request()
    {
        // Counted before the scheduler hears of it, so any snapshot taken for this request already
        // includes it in its covered count.
        Interlocked.Increment(ref _requested);
        _scheduler.RequestBackup();
    }

    /// <summary>The explicit Backup Now action: request, then write now.</summary>
    public void BackupNow()
    {
        Request();
        // Nothing waits on the flush. The continuation runs only on a fault and reads the
        // exception, so the failure counts as observed.
        _scheduler.FlushAsync().ContinueWith(t => t.Exception,
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    /// <summary>Applies vault, lock, damage, and read-only guards on the UI thread.</summary>
    public void UpdateGuards(bool dataDamaged, string? pauseDetail, BackupPauseReason pauseReason, bool readOnly) =>
        _scheduler.SetGuards(HasPassword, _vault.Status == VaultStatus.Unreadable, dataDamaged, readOnly, pauseDetail, pauseReason);

    /// <summary>
    /// On exit: one write of the newest local state, when a request has not
    /// been written yet.
    ///
    /// Completing the snapshot and writing the file both run off the UI
    /// thread; <see cref="ShutdownTimeout"/> bounds the wait as a whole,
    /// counted from the capture.
    /// </summary>
    public void FlushOnShutdown()
    {
        try
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var requested = Interlocked.Read(ref _requested);
            // Nothing unwritten means no exit write, though the fingerprint is still recorded in
            // finally.
            if (Interlocked.Read(ref _written) < requested)
            {
                var state = _scheduler.Status.State;
                // Only these two states allow a write. Paused or guarded states skip it.
                if (state is BackupState.Ok or BackupState.PendingChanges)
                {
                    if (CaptureOnUi() is { } snapshot)
                    {
                        // Key-file reading and encryption run on a pool thread while this thread
                        // waits. The capture itself stays here because the vault is confined to
                        // the dispatcher.
                        var sealWork = System.Threading.Tasks.Task.Run(() => CompleteSnapshot(snapshot));
                        if (!sealWork.Wait(ShutdownTimeout))
                        {
                            AppLog.Write("automatic backup at exit skipped: the data folder did not answer in time");
                            return;
                        }
                        // The write gets only what the sealing left. For example, sealing that
                        // took 4 s leaves 6 s for FlushWithSnapshot, and sealing that used the
                        // whole budget skips the write.
                        var remaining = ShutdownTimeout - clock.Elapsed;
                        if (remaining <= TimeSpan.Zero || !_scheduler.FlushWithSnapshot(sealWork.Result, remaining))
                        {
                            AppLog.Write("automatic backup at exit was not written");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("automatic backup at exit failed: " + ex.GetType().Name);
        }
        finally
        {
            // Recorded whether the flush wrote, was skipped, timed out, or failed.
            try { RecordFingerprint(); }
            catch (Exception ex) { AppLog.Write("recording the backup fingerprint failed: " + ex.GetType().Name); }
            // Dispose also disposes the scheduler, so this is the controller's last call.
            Dispose();
        }
    }

    private void RecordFingerprint()
    {
        // Hands the newest written fingerprint on once per value, so the next
        // launch compares against what this machine last wrote.
        var fingerprint = _lastFingerprint;
        // Null means nothing has been written in this launch and none was passed in, so there is
        // nothing to hand on.
        if (fingerprint is null || fingerprint == _recordedFingerprint) return;
        _recordedFingerprint = fingerprint;
        _recordFingerprint(fingerprint);
    }


    public void Dispose()
    {
        _tree.BackupRequested -= Request;
        _knownHosts.Changed -= Request;
        _scheduler.Dispose();
    }

    private void PublishStatus() => StatusChanged?.Invoke(_scheduler.Status);

    /// <summary>Background-thread entry point. Marshals capture to the UI thread, then encrypts locally. No disk yet.</summary>
    private BackupSnapshot? SnapshotFromPool()
    {
        // Once the dispatcher is shutting down there is nothing to capture from.
        if (_ui.HasShutdownStarted) return null;
        Captured? captured;
        // Invoke blocks this pool thread until the UI capture finishes. A cancelled invoke, as
        // during dispatcher shutdown, means no snapshot.
        try { captured = _ui.Invoke(CaptureOnUi); }
        catch (OperationCanceledException) { return null; }
        return captured is null ? null : CompleteSnapshot(captured);
    }

    /// <summary>UI-thread capture: builds the payload and reads the vault password. Touches no disk.</summary>
    private Captured? CaptureOnUi()
    {
        var password = _vault.Get(PasswordKey);
        if (string.IsNullOrEmpty(password)) return null;
        // Read before the payload is built, so the count never includes a request raised after the
        // capture began.
        var covers = Interlocked.Read(ref _requested);
        var payload = DtsxPayloadBuilder.Capture(
            _tree.Document,
            _vault,
            new DtsxExportOptions(IncludePasswords: true, IncludeKeys: true),
            // Key paths resolve against the data folder.
            path => KeyPaths.Resolve(path, _dataRoot));
        return new Captured(payload, password, covers);
    }

    /// <summary>
    /// Reads the file each key points at, off the dispatcher, and encrypts. A
    /// file that cannot be read is skipped rather than sealing in a blank one,
    /// because the file on disk is what a restore puts back and a blank copy
    /// of it would replace the key that is still there.
    /// </summary>
    private BackupSnapshot CompleteSnapshot(Captured c)
    {
        var skipped = DtsxPayloadBuilder.Complete(
            c.Payload, _knownHosts.Entries(), ReadKeyFile);
        // Skipped keys are only logged. The snapshot is still sealed and written without them.
        if (skipped.Count > 0)
        {
            AppLog.Write($"automatic backup: {skipped.Count} key file(s) could not be read and were skipped");
        }

        var snapshot = new BackupSnapshot(c.Payload.Serialize(), c.Password);
        // The weak table drops the entry along with the snapshot. AddOrUpdate lets a reused
        // snapshot instance take the newest count.
        _covers.AddOrUpdate(snapshot, new System.Runtime.CompilerServices.StrongBox<long>(c.Covers));
        return snapshot;
    }

    private static byte[]? ReadKeyFile(string path)
    {
        try
        {
            // A missing file and an unreadable one both return null, and Complete reports either
            // as skipped.
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private System.Threading.Tasks.Task WriteInBackground(BackupSnapshot snapshot)
    {
        try
        {
            // Continue from the last local write, so this machine's chain stays
            // unbroken across launches.
            _lastFingerprint = BackupFileWriter.WriteSnapshot(_dataRoot, Environment.MachineName, snapshot, _lastFingerprint, DateTime.Now);
            _lastWriteFolderGone = false;
            _ = _ui.BeginInvoke(RecordFingerprint);
        }
        catch (Exception ex)
        {
            // Whether the data folder itself is gone is worked out from the exception, then kept
            // for LastFailureFolderGone.
            _lastWriteFolderGone = DataFolderMissingState.IsFolderGone(ex, _dataRoot);
            AppLog.Write("automatic backup failed: " + ex.GetType().Name + (_lastWriteFolderGone ? " (data folder missing)" : ""));
            // Rethrown so the scheduler sees the write as failed. _written is not advanced, so the
            // exit flush still finds the request unwritten.
            throw;
        }

        // Every request up to the point this snapshot was taken is now on disk.
        // <c>_written</c> only grows; a pass that loses the swap to a larger
        // value leaves that value in place.
        if (_covers.TryGetValue(snapshot, out var covers))
        {
            // For example, with _written at 3 and this snapshot covering 5, the swap sets 5. If
            // another write set 7 first, the loop exits, because 7 is already at least 5.
            for (long seen; (seen = Interlocked.Read(ref _written)) < covers.Value;)
            {
                if (Interlocked.CompareExchange(ref _written, covers.Value, seen) == seen) break;
            }
        }

        // The write is synchronous, so the task is already complete when it is returned.
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>Read on the UI thread; the payload and the password travel together,
    /// so the payload is later sealed with the password it went out with rather
    /// than one current when the writer catches up.</summary>
    private sealed record Captured(DtsxPayload Payload, string Password, long Covers);
}
