/*
 * Runs update checks against an IUpdateSource on a TimeProvider timer and publishes each outcome
 * as a whole UpdateStatus through the statusChanged callback. Start arms the timer, and both its
 * ticks and manual calls go through CheckNowAsync, which joins a check still in flight instead of
 * starting another. RunAsync does the check and the download, then Publish swaps the status under
 * _gate and calls the handler outside it. Dispose sets _disposed and cancels the shared token, so
 * later calls return at once and a check that is mid-flight publishes nothing.
 */
namespace DirtyTS.Core.Updates;

/// <summary>
/// The schedule: quietly at startup, quietly once a day
/// — with a minute before the very first check so launching the app never competes with it.
/// One timer, one flag: a check that's still running when the timer comes around is skipped
/// (next one in a day) rather than queued, so a slow or stalled host can't pile work up behind
/// itself. Disposed when the app closes — no status, no notification, no effect afterwards.
/// </summary>
public sealed class UpdateChecker : IDisposable
{
    private readonly IUpdateSource _source;
    private readonly TimeProvider _time;
    private readonly Action<UpdateStatus> _statusChanged;
    private readonly Action<string> _log;
    /// <summary>
    /// Read once from the source. Every later decision uses this copy, so a source whose
    /// IsInstalled changes afterwards doesn't turn the checker on or off.
    /// </summary>
    private readonly bool _installed;
    private ITimer? _timer;
    /// <summary>
    /// The last check's task, kept after it finishes; CheckNowAsync reuses it only while
    /// IsCompleted is false.
    /// </summary>
    private Task? _running;
    private bool _disposed;
    private UpdateStatus _status;
    /// <summary>
    /// Guards _status, _timer, _running and _disposed.
    /// </summary>
    private readonly object _gate = new();
    private readonly CancellationTokenSource _cts = new();

    public UpdateChecker(IUpdateSource source, TimeProvider time, Action<UpdateStatus> statusChanged, Action<string>? log = null)
    {
        _source = source;
        _time = time;
        _statusChanged = statusChanged;
        _log = log ?? (_ => { });
        _installed = source.IsInstalled;

        // NotInstalled wins over a pending version. With no pending version the checker starts as
        // UpToDate with LastChecked null, which UpdateStatusText shows as not checked yet.
        var pending = _installed ? source.PendingVersion : null;   // files staged last session still apply at restart
        _status = !_installed ? new UpdateStatus(UpdateStatusKind.NotInstalled, source.CurrentVersion, null, null, null)
                : pending is not null ? new UpdateStatus(UpdateStatusKind.Downloaded, source.CurrentVersion, pending, null, null)
                : new UpdateStatus(UpdateStatusKind.UpToDate, source.CurrentVersion, null, null, null);
    }

    /// <summary>The status the UI reflects. Published whole, after every attempt.</summary>
    public UpdateStatus Status
    {
        get
        {
            lock (_gate)
            {
                return _status;
            }
        }
    }

    /// <summary>
    /// Begin the schedule: first check about a minute from now, then daily. A second call is a
    /// no-op, and so is any call after <see cref="Dispose"/> or on a build that isn't installed.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_disposed || !_installed || _timer is not null) return;
            // The callback discards the task, which is fine because RunAsync catches its own
            // failures. A tick that arrives during a running check joins that check.
            _timer = _time.CreateTimer(_ => _ = CheckNowAsync(), null, UpdateSchedule.FirstCheck, UpdateSchedule.Interval);
        }
    }

    /// <summary>
    /// Run a check now and wait for it to finish. If a check is already in flight, this just
    /// waits for that one rather than starting a second. Does nothing after <see cref="Dispose"/>
    /// or on a build that isn't installed.
    /// </summary>
    public Task CheckNowAsync()
    {
        Task<Task> start;
        lock (_gate)
        {
            if (_disposed || !_installed) return Task.CompletedTask;
            if (_running is { IsCompleted: false } running) return running;   // coalesce onto the in-flight one
            // The task is created cold and unwrapped inside the lock, so _running is set before
            // any work starts and a concurrent caller sees it and joins it. It is run only after
            // the lock is released, so the source's calls don't start while _gate is held.
            start = new Task<Task>(RunAsync);
            _running = start.Unwrap();
        }
        start.RunSynchronously();
        return _running;
    }

    /// <summary>One attempt. Never throws: a failure is logged and published as CouldNotCheck, unless an update is already downloaded — that one still applies at restart.</summary>
    private async Task RunAsync()
    {
        var ct = _cts.Token;
        // Names the step for the log line. It switches to download only after a newer version has
        // been reported.
        string phase = "check";
        try
        {
            string? newer = await _source.CheckForNewerAsync(ct).ConfigureAwait(false);
            if (newer is not null) { phase = "download"; await _source.DownloadAsync(ct).ConfigureAwait(false); }
            var now = _time.GetUtcNow();
            // There are three outcomes. A newer version becomes Downloaded with that version.
            // Finding nothing newer keeps an existing Downloaded status, because its files still
            // apply, and only refreshes the times. Otherwise the status becomes UpToDate and
            // NewVersion is cleared. E.g. Downloaded 1.4 followed by a check that finds nothing
            // stays Downloaded 1.4.
            Publish(s => newer is not null
                ? s with { Kind = UpdateStatusKind.Downloaded, NewVersion = newer, LastChecked = now, LastSuccess = now }
                : s.Kind == UpdateStatusKind.Downloaded
                    ? s with { LastChecked = now, LastSuccess = now }
                    : s with { Kind = UpdateStatusKind.UpToDate, NewVersion = null, LastChecked = now, LastSuccess = now });
        }
        catch (Exception ex)
        {
            if (ct.IsCancellationRequested) return;             // shutting down, not a failure worth a line in the log
            _log($"update {phase} failed: {Describe(ex)}");     // type, status, sub-status — no stack trace, no URL, nothing personal
            var now = _time.GetUtcNow();
            // LastSuccess is left as it was, so the status line can still show when the last good
            // check happened.
            Publish(s => s.Kind == UpdateStatusKind.Downloaded
                ? s with { LastChecked = now }
                : s with { Kind = UpdateStatusKind.CouldNotCheck, NewVersion = null, LastChecked = now });
        }
    }

    /// <summary>
    /// Applies change to the current status under _gate, then calls the handler outside the lock,
    /// so a slow handler or one that reads Status doesn't hold it. After Dispose nothing is applied
    /// or published. If the handler throws, only its type name is logged and the new status stays
    /// stored.
    /// </summary>
    private void Publish(Func<UpdateStatus, UpdateStatus> change)
    {
        UpdateStatus status;
        lock (_gate)
        {
            if (_disposed) return;
            status = _status = change(_status);
        }
        try
        {
            _statusChanged(status);
        }
        catch (Exception ex)
        {
            _log("update status handler failed: " + ex.GetType().Name);
        }
    }

    /// <summary>One line for the log: exception type, the transport error enum if there is one, the HTTP status.
    /// Never a stack trace, a URL or a response body.</summary>
    internal static string Describe(Exception ex)
    {
        // E.g. an HttpRequestException with HttpRequestError Unknown and status 503 gives
        // "HttpRequestException (Unknown, HTTP 503)". Any other exception gives its type name and
        // its HResult as eight hex digits.
        var text = ex is HttpRequestException h
            ? $"{ex.GetType().Name} ({h.HttpRequestError}{(h.StatusCode is { } c ? $", HTTP {(int)c}" : "")})"
            : $"{ex.GetType().Name} 0x{ex.HResult:X8}";
        // A single inner exception adds its type name. An AggregateException lists its distinct
        // inner types instead, e.g. " <- TaskCanceledException, IOException".
        if (ex.InnerException is { } inner && ex is not AggregateException)
            text += " <- " + inner.GetType().Name;
        else if (ex is AggregateException agg && agg.InnerExceptions.Count > 0)
            text += " <- " + string.Join(", ", agg.InnerExceptions.Select(e => e.GetType().Name).Distinct());
        return text;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Set under the lock so that Start, CheckNowAsync and Publish all see it. The timer is
            // then dropped so no further tick fires.
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
        // Cancel throws AggregateException when a registered callback fails; swallowing it keeps
        // Dispose from throwing.
        try { _cts.Cancel(); }   // a check that's mid-flight stops and publishes nothing — the app is closing
        catch (AggregateException) { }
    }
}
