/*
 * Runs one session's life over its transport. ShowAsync connects a session that never connected
 * or that rests; Hide starts the idle deadline, after which a hidden session is disconnected and
 * rests until it is shown again. A drop of the live session is sorted by its reason: the user's
 * own ends in Disconnected, an authentication failure or the remote end in Failed, and a lost link
 * is reconnected after a countdown, as often as the ReconnectPolicy allows. A connect that fails
 * on authentication or is refused ends in Failed and is never retried on its own. Every connect
 * attempt carries a number, so the result of one that was superseded, rested, disconnected or
 * closed meanwhile changes nothing. Timers come from the TimeProvider and their work is posted back
 * to the synchronization context the controller was made on (the UI thread), where the transport
 * expects its calls.
 */
namespace DirtyTS.Core.Sessions;

/// <summary>The state machine of one session tab: connects, rests, reconnects and fails over an
/// <see cref="ISessionTransport"/>.</summary>
public sealed class SessionController : IDisposable
{
    private readonly ISessionTransport _host;
    private readonly ReconnectPolicy _policy;
    private readonly TimeSpan? _idleTimeout;
    private readonly TimeProvider _time;
    /// <summary>Where timer work runs; null runs it on the timer's own thread.</summary>
    private readonly SynchronizationContext? _context;

    private ITimer? _idleTimer;
    private ITimer? _countdown;
    /// <summary>Bumped whenever a timer is replaced or stopped, so a tick already queued for an
    /// older one does nothing.</summary>
    private int _idleGeneration, _countdownGeneration;
    private CancellationTokenSource? _attemptCts;
    /// <summary>The number of the current connect attempt; bumped to disown it.</summary>
    private int _attempt;
    /// <summary>Automatic attempts made since the last drop.</summary>
    private int _retries;
    private bool _disposed;

    public SessionController(ISessionTransport host, ReconnectPolicy policy, TimeSpan? idleTimeout, TimeProvider time)
    {
        _host = host;
        _policy = policy;
        _idleTimeout = idleTimeout;
        _time = time;
        _context = SynchronizationContext.Current;
        _host.Dropped += OnDropped;
    }

    /// <summary>Where the session stands now.</summary>
    public SessionState State { get; private set; } = SessionState.NotConnected;

    /// <summary>Raised on every change of <see cref="State"/> and of what goes with it (the
    /// countdown, the last error).</summary>
    public event Action<SessionState>? StateChanged;

    /// <summary>Why the last attempt failed or the session dropped; null after a success.</summary>
    public string? LastError { get; private set; }

    /// <summary>The last failure was the server rejecting the credentials.</summary>
    public bool LastFailureWasAuth { get; private set; }

    /// <summary>The last failure was the remote side ending the session (a shell that exited, a
    /// remote logoff).</summary>
    public bool LastFailureWasRemoteEnd { get; private set; }

    /// <summary>When the next automatic reconnect starts; null while none is counting down.</summary>
    public DateTimeOffset? NextAttemptAt { get; private set; }

    /// <summary>Shown since the last <see cref="ShowAsync"/>, until <see cref="Hide"/>.</summary>
    public bool IsVisible { get; private set; }

    /// <summary>The tab came into view: stops the idle deadline and connects a session that never
    /// connected or that rests. Failures end up in <see cref="State"/>, never thrown.</summary>
    public Task ShowAsync()
    {
        if (_disposed || State == SessionState.Closed) return Task.CompletedTask;
        IsVisible = true;
        StopIdleTimer();
        return State is SessionState.NotConnected or SessionState.Resting
            ? ConnectAsync(SessionState.Connecting)
            : Task.CompletedTask;
    }

    /// <summary>The tab left view: with an idle timeout, the session rests once it has stayed
    /// hidden that long.</summary>
    public void Hide()
    {
        if (_disposed) return;
        IsVisible = false;
        if (_idleTimeout is not { } idle || State == SessionState.Closed) return;
        StopIdleTimer();
        var generation = _idleGeneration;
        _idleTimer = _time.CreateTimer(_ => Post(() =>
        {
            if (generation == _idleGeneration) OnIdle();
        }), null, idle, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Connects now, whatever the state short of Closed, dropping any countdown and
    /// starting a fresh reconnect allowance. Failures end up in <see cref="State"/>.</summary>
    public Task RetryAsync()
    {
        if (_disposed || State == SessionState.Closed) return Task.CompletedTask;
        _retries = 0;
        return ConnectAsync(SessionState.Connecting);
    }

    /// <summary>The user's disconnect: stops any attempt or countdown and closes the connection.
    /// The session stays Disconnected until retried.</summary>
    public async Task DisconnectAsync()
    {
        if (_disposed || State is SessionState.Closed or SessionState.NotConnected
            or SessionState.Failed or SessionState.Disconnected) return;
        StopAttempt();
        StopCountdown();
        // Set before the transport is told, so the drop this disconnect causes is not taken for a
        // lost link.
        Set(SessionState.Disconnected);
        await _host.DisconnectAsync();
    }

    /// <summary>The tab is closing: everything stops and the connection closes for good.</summary>
    public async Task CloseAsync()
    {
        if (_disposed || State == SessionState.Closed) return;
        StopAttempt();
        StopCountdown();
        StopIdleTimer();
        Set(SessionState.Closed);
        await _host.DisconnectAsync();
    }

    /// <summary>Stops the timers and stops listening to the transport; safe to call twice.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopAttempt();
        StopCountdown();
        StopIdleTimer();
        _host.Dropped -= OnDropped;
    }

    /// <summary>One connect attempt, shown as <paramref name="during"/> while it runs.</summary>
    private async Task ConnectAsync(SessionState during)
    {
        StopAttempt();
        StopCountdown();
        var attempt = _attempt;
        var cts = new CancellationTokenSource();
        _attemptCts = cts;
        LastFailureWasAuth = false;
        LastFailureWasRemoteEnd = false;
        Set(during);
        try
        {
            await _host.ConnectAsync(cts.Token);
        }
        catch (Exception ex)
        {
            // Superseded, rested, disconnected or closed meanwhile: whoever did that set the state.
            if (_disposed || attempt != _attempt) return;
            _attemptCts = null;
            OnAttemptFailed(ex, automatic: during == SessionState.Reconnecting);
            return;
        }
        if (_disposed || attempt != _attempt) return;
        _attemptCts = null;
        _retries = 0;
        LastError = null;
        Set(SessionState.Connected);
    }

    private void OnAttemptFailed(Exception ex, bool automatic)
    {
        switch (ex)
        {
            case OperationCanceledException:
                // The transport ended the attempt itself, as a user's cancel: nothing to retry.
                Set(SessionState.Disconnected);
                return;
            case SessionAuthException:
                LastError = ex.Message;
                LastFailureWasAuth = true;
                Set(SessionState.Failed);
                return;
            case SessionRefusedException:
                LastError = ex.Message;
                Set(SessionState.Failed);
                return;
        }
        LastError = ex.Message;
        // Only a reconnect series goes on by itself; a connect the user asked for reports at once.
        if (automatic && ScheduleRetry()) return;
        Set(SessionState.Failed);
    }

    /// <summary>The transport lost its live session. Drops while not Connected were caused here
    /// (rest, disconnect, close) or belong to an attempt already given up, and are ignored.</summary>
    private void OnDropped(DropReason reason)
    {
        if (_disposed || State != SessionState.Connected) return;
        switch (reason)
        {
            case DropReason.UserRequested:
                Set(SessionState.Disconnected);
                break;
            case DropReason.AuthFailed:
                LastError = "The server rejected the credentials.";
                LastFailureWasAuth = true;
                Set(SessionState.Failed);
                break;
            case DropReason.RemoteEnded:
                LastError = "The session ended.";
                LastFailureWasRemoteEnd = true;
                Set(SessionState.Failed);
                break;
            default:
                LastError = "The connection was lost.";
                _retries = 0;
                if (!ScheduleRetry()) Set(SessionState.Failed);
                break;
        }
    }

    /// <summary>Starts the countdown to the next automatic attempt; false when the policy has
    /// none left.</summary>
    private bool ScheduleRetry()
    {
        if (_retries >= _policy.MaxAttempts) return false;
        _retries++;
        var delay = _policy.DelayBefore(_retries);
        StopCountdown();
        var generation = _countdownGeneration;
        NextAttemptAt = _time.GetUtcNow() + delay;
        _countdown = _time.CreateTimer(_ => Post(() =>
        {
            if (!_disposed && generation == _countdownGeneration && State == SessionState.Reconnecting)
                _ = ConnectAsync(SessionState.Reconnecting);
        }), null, delay, Timeout.InfiniteTimeSpan);
        Set(SessionState.Reconnecting);
        return true;
    }

    /// <summary>The idle deadline passed while hidden: a live or reconnecting session rests.</summary>
    private void OnIdle()
    {
        if (_disposed || IsVisible) return;
        if (State is not (SessionState.Connected or SessionState.Connecting or SessionState.Reconnecting)) return;
        StopAttempt();
        StopCountdown();
        Set(SessionState.Resting);
        _ = RestAsync();
    }

    private async Task RestAsync()
    {
        // Nothing awaits this task, so a failing disconnect must not leave it faulted; the next
        // connect replaces whatever is left of the link anyway.
        try { await _host.DisconnectAsync(); }
        catch (Exception) { }
    }

    /// <summary>Disowns and cancels the running connect attempt, if any.</summary>
    private void StopAttempt()
    {
        _attempt++;
        var cts = _attemptCts;
        _attemptCts = null;
        cts?.Cancel();
    }

    private void StopCountdown()
    {
        _countdownGeneration++;
        _countdown?.Dispose();
        _countdown = null;
        NextAttemptAt = null;
    }

    private void StopIdleTimer()
    {
        _idleGeneration++;
        _idleTimer?.Dispose();
        _idleTimer = null;
    }

    private void Post(Action work)
    {
        if (_context is null) work();
        else _context.Post(_ => work(), null);
    }

    private void Set(SessionState state)
    {
        State = state;
        StateChanged?.Invoke(state);
    }
}
