/*
 * Decides when the automatic backup writes. A request marks the local state as unwritten and
 * (re)starts a short timer on the TimeProvider, so a burst of edits ends in one write. When the
 * timer fires, one pass runs on a pool thread: it asks the caller for a snapshot and hands it to
 * the caller's writer. Passes never overlap, nor do writes, and a snapshot older than one already
 * written is never written after it. While a guard holds (no password, an unreadable vault,
 * damaged or missing data, a read-only session) nothing is written and the request is kept for
 * when the guards lift. The first status and every change of it go to the status callback, on the
 * thread that made it. FlushAsync writes a waiting request now; FlushWithSnapshot writes a snapshot
 * the caller already holds, waiting no longer than a budget, for the exit. It waits only for a
 * write under way, not for a pass still taking its snapshot (which may itself be waiting on the
 * caller's thread).
 */
namespace DirtyTS.Core.Backup;

/// <summary>Debounces backup requests and runs the snapshot and the write off the caller's
/// thread, one at a time, and never while a guard holds.</summary>
public sealed class BackupScheduler : IDisposable
{
    /// <summary>How long after the last request a backup is written.</summary>
    public static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(5);

    private readonly TimeProvider _time;
    private readonly Func<BackupSnapshot?> _snapshot;
    private readonly Func<BackupSnapshot, Task> _write;
    private readonly Action<BackupStatus> _statusChanged;
    private readonly object _lock = new();
    // One pass (snapshot and write) at a time, and one write at a time; never disposed, as a pass
    // may still release them.
    private readonly SemaphoreSlim _pass = new(1, 1);
    private readonly SemaphoreSlim _writing = new(1, 1);
    // Snapshots are numbered as they are taken; _writtenTicket is the newest one written.
    private long _tickets, _writtenTicket;

    private ITimer? _timer;
    private bool _disposed;
    private bool _pending;
    private string? _lastFailure;
    private BackupStatus _status;
    // False until a status has gone to the callback, so the first one goes even when unchanged.
    private bool _announced;

    // Until SetGuards says otherwise there is no password, so nothing is written.
    private bool _hasPassword, _vaultLocked, _dataDamaged, _readOnly;
    private string? _pauseDetail;
    private BackupPauseReason _pauseReason;

    /// <param name="time">The clock the debounce runs on.</param>
    /// <param name="snapshot">Called on a pool thread; the state to write, or null for nothing.</param>
    /// <param name="write">Called on a pool thread with the snapshot; a fault counts as a failed write.</param>
    /// <param name="statusChanged">Called with <see cref="Status"/> at the first SetGuards or
    /// request, even when it hasn't changed, and after each change of it.</param>
    public BackupScheduler(TimeProvider time, Func<BackupSnapshot?> snapshot, Func<BackupSnapshot, Task> write,
        Action<BackupStatus> statusChanged)
    {
        _time = time;
        _snapshot = snapshot;
        _write = write;
        _statusChanged = statusChanged;
        _status = Compute();
    }

    /// <summary>The current status.</summary>
    public BackupStatus Status { get { lock (_lock) return _status; } }

    /// <summary>Marks the state as needing a backup and restarts the debounce. Never blocks.</summary>
    public void RequestBackup()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _pending = true;
            if (!Guarded) Arm();
        }
        Publish();
    }

    /// <summary>Writes a waiting request now, on a pool thread, without waiting for the debounce.
    /// The task never faults; a failed write shows in <see cref="Status"/>.</summary>
    public Task FlushAsync()
    {
        lock (_lock)
        {
            if (_disposed) return Task.CompletedTask;
            _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        return Task.Run(RunPassAsync);
    }

    /// <summary>
    /// Writes <paramref name="snapshot"/> on a pool thread and waits for it at most
    /// <paramref name="budget"/>. True when it was written; false when a guard holds, the write
    /// failed, or the budget ran out.
    /// </summary>
    public bool FlushWithSnapshot(BackupSnapshot snapshot, TimeSpan budget)
    {
        long ticket;
        lock (_lock)
        {
            if (_disposed || Guarded) return false;
            _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            // The caller's snapshot is the newest state, so it covers every waiting request.
            _pending = false;
            ticket = ++_tickets;
        }
        var work = Task.Run(() => WriteAsync(snapshot, ticket, budget));
        return work.Wait(budget) && work.Result;
    }

    /// <summary>
    /// Sets what holds backups back, in this order of precedence: no password, an unreadable
    /// vault, paused data (<paramref name="dataDamaged"/>, for <paramref name="reason"/>, with
    /// <paramref name="pauseDetail"/> naming what), a read-only session. A request kept while
    /// they held is written once they lift.
    /// </summary>
    public void SetGuards(bool hasPassword, bool vaultLocked, bool dataDamaged, bool readOnly, string? pauseDetail,
        BackupPauseReason reason)
    {
        lock (_lock)
        {
            if (_disposed) return;
            _hasPassword = hasPassword;
            _vaultLocked = vaultLocked;
            _dataDamaged = dataDamaged;
            _readOnly = readOnly;
            _pauseDetail = pauseDetail;
            _pauseReason = reason;
            if (!Guarded && _pending) Arm();
        }
        Publish();
    }

    /// <summary>Stops the timer; later requests are ignored. A write under way finishes. Safe to
    /// call more than once.</summary>
    public void Dispose()
    {
        ITimer? timer;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            timer = _timer;
            _timer = null;
        }
        timer?.Dispose();
    }

    private bool Guarded => !_hasPassword || _vaultLocked || _dataDamaged || _readOnly;

    // Called under the lock.
    private void Arm()
    {
        _timer ??= _time.CreateTimer(_ => Task.Run(RunPassAsync), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _timer.Change(DebounceDelay, Timeout.InfiniteTimeSpan);
    }

    // Called under the lock.
    private BackupStatus Compute()
    {
        if (!_hasPassword) return new(BackupState.Off_NoPassword);
        if (_vaultLocked) return new(BackupState.Paused_VaultUnreadable);
        if (_dataDamaged)
        {
            return new(_pauseReason switch
            {
                BackupPauseReason.PasswordsMissing => BackupState.Paused_PasswordsMissing,
                BackupPauseReason.ConnectionsMissing => BackupState.Paused_ConnectionsMissing,
                _ => BackupState.Paused_DataDamaged,
            }, _pauseDetail);
        }
        if (_readOnly) return new(BackupState.Paused_ReadOnly);
        if (_pending) return new(BackupState.PendingChanges);
        return _lastFailure is null ? new(BackupState.Ok) : new(BackupState.Failed, _lastFailure);
    }

    private void Publish()
    {
        BackupStatus now;
        lock (_lock)
        {
            now = Compute();
            if (now == _status && _announced) return;
            _status = now;
            if (_disposed) return;
            _announced = true;
        }
        _statusChanged(now);
    }

    // One pass: the waiting request, if no guard holds, is snapshot and written.
    private async Task RunPassAsync()
    {
        await _pass.WaitAsync().ConfigureAwait(false);
        try
        {
            long ticket;
            lock (_lock)
            {
                if (_disposed || !_pending || Guarded) return;
                _pending = false;
                ticket = ++_tickets;
            }
            BackupSnapshot? snapshot;
            try { snapshot = _snapshot(); }
            catch (Exception ex)
            {
                Failed(ex);
                return;
            }
            if (snapshot is null) { Publish(); return; }
            await WriteAsync(snapshot, ticket, Timeout.InfiniteTimeSpan).ConfigureAwait(false);
        }
        finally { _pass.Release(); }
    }

    // Writes the snapshot numbered ticket, unless a guard now holds (the request is kept), the
    // scheduler is disposed, or a newer snapshot was written meanwhile. False unless it wrote.
    private async Task<bool> WriteAsync(BackupSnapshot snapshot, long ticket, TimeSpan wait)
    {
        if (!await _writing.WaitAsync(wait).ConfigureAwait(false)) return false;
        try
        {
            lock (_lock)
            {
                if (_disposed || ticket < _writtenTicket) return false;
                if (Guarded) { _pending = true; return false; }
            }
            try
            {
                await _write(snapshot).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Failed(ex);
                return false;
            }
            lock (_lock)
            {
                _lastFailure = null;
                _writtenTicket = ticket;
            }
            Publish();
            return true;
        }
        finally { _writing.Release(); }
    }

    private void Failed(Exception ex)
    {
        lock (_lock) _lastFailure = ex.Message;
        Publish();
    }
}
