/*
 * Runs a local shell in a pseudoconsole behind the session-host interface, pairing one terminal
 * view with at most one live Link at a time. ConnectAsync retires any earlier link and waits,
 * within a bound, for earlier teardowns gathered in _released. It then starts the process on the
 * thread pool and attaches a StreamPump that feeds output to the view, plus an exit watcher on the
 * process handle. Keystrokes and resizes go only to the live link; process exit or the end of the
 * pump is passed to the dispatcher by ReportDrop, which retires the link and raises Dropped. Every
 * callback carries its Link and is checked against _link or _serial, so a late result from a
 * retired link is ignored.
 */
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DirtyTS.Core.Local;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Serial;
using DirtyTS.Core.Sessions;
using DirtyTS.Core.Terminal;
using DirtyTS.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace DirtyTS.Sessions;

/// <summary>
/// A local console hosted inside the app, behind the same <see cref="ISessionHost"/> lifecycle a remote
/// session uses — which is the whole reason this is not "just another host type" but an adapter onto
/// the shared one.
///
/// <para>The process, its pipes, and its exit watcher are <b>one link</b> — a <see cref="Link"/> — owned
/// by at most one (view, tab, host). Retiring a link cancels its pump's blocked read, closes the
/// pseudoconsole, and waits for the output reader to finish, all on the pool; retiring is a task, never
/// a wait, so switching tabs or closing a window never stalls the UI thread. Two overlapping views are
/// possible — a popping-in window retires its host off the dispatcher while the tab it left is already
/// reconnecting one — so every link closes over the serial and every asynchronous result names the link
/// it answers for.
/// </para>
///
/// <para>Drops are exactly two because exactly two can happen in a window: the process exited
/// (<see cref="DropReason.RemoteEnded"/>, with the code and its message on screen), or a retired link's
/// reader and watcher finally let go (<see cref="DropReason.UserRequested"/>, so a replacement may
/// connect). A start wedged in ConPTY keeps its terminal pinned to the <i>cancelled</i>
/// <see cref="ConnectAsync"/> — never to <see cref="Retire"/>'s return — until the binary finishes a
/// bounded teardown of its own, so a replacement connection cannot queue on a wedged start.</para>
/// </summary>
public sealed class LocalSessionHost : ISessionHost, ISessionTransport
{
    /// <summary>
    /// Bounds how long ConnectAsync and DisconnectAsync wait for earlier links' release before
    /// going on without it.
    /// </summary>
    static readonly TimeSpan TeardownWait = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Used twice in one teardown, once for the process to exit and once for the pump to end, so a
    /// stuck teardown takes about four seconds before disposing.
    /// </summary>
    static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(2);
    /// <summary>
    /// How long OnPumpEnded waits for the process to exit, so that the exit watcher, which knows
    /// the exit code, reports the drop instead of the pump.
    /// </summary>
    static readonly TimeSpan ExitCodeWait = TimeSpan.FromMilliseconds(500);

    Connection _connection;
    readonly TerminalControlView _view;
    readonly Dispatcher _dispatcher;
    readonly string _tag;

    Link? _link;                                                  // the one live link; dispatcher-owned
    /// <summary>
    /// Incremented once per ConnectAsync attempt; UserRequested drops and exit notices compare their
    /// link's serial against it, so only the newest attempt's events take effect.
    /// </summary>
    int _serial;                                                  // links ever begun; dispatcher-owned
    /// <summary>
    /// Set after the first successful start, so every later successful start resets the view before
    /// the new shell paints.
    /// </summary>
    bool _hadConnection;
    bool _shown;
    /// <summary>
    /// Set by ShowExitNoticeAsync once the exit notice is on screen and cleared by ConnectAsync;
    /// OnInput accepts the restart key only while it is set.
    /// </summary>
    bool _awaitingRestart;
    bool _disposed;

    /// <summary>
    /// Each Retire wraps this task in a new WhenAll, so it completes only after every link retired
    /// so far has finished its teardown and its start task.
    /// </summary>
    Task _released = Task.CompletedTask;                          // every link's release so far

    public FrameworkElement View => _view.Element;
    public string ExitText { get; private set; }

    public event Action<DropReason> Dropped;
    public event Action<int> FocusReleased;
    public event Action<int> ZoomRequested;
    public event Action RestartRequested;

    public LocalSessionHost(Connection connection)
    {
        _connection = connection;
        // The "N" format gives 32 hex digits without hyphens; the first eight form the log tag,
        // for example "local:" followed by eight hex characters.
        _tag = "local:" + connection.Id.ToString("N")[..8];
        // Captured at construction, so the host must be created on the UI thread; every field
        // marked dispatcher-owned is touched only there.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _view = new TerminalControlView(_tag);
        _view.Input += OnInput;
        _view.SizeChanged += OnViewSizeChanged;
        _view.FocusReleased += OnFocusReleased;
        _view.ZoomRequested += OnZoomRequested;
    }

    /// <summary>
    /// The element is removed from its current parent panel first, because a WPF element can have
    /// only one logical parent; OnMoved then lets the view react to its new place.
    /// </summary>
    public void MoveView(Panel target) { ObjectDisposedException.ThrowIf(_disposed, this); _dispatcher.VerifyAccess();
        var element = _view.Element;
        ((element.Parent as Panel)?.Children)?.Remove(element);
        target.Children.Add(element);
        _view.OnMoved();
    }

    public void UpdateCredential(ResolvedCredential? credential) { }   // a local session carries no credential

    public void UpdateConnection(Connection connection) => _connection = connection;

    public void UpdateFont(string family, double size)
        => _view.SetFont(family, TerminalFonts.WholePoints(size));

    public void OnShown()
    {
        if (_disposed) return;
        _shown = true;
        _view.SetRendering(true);
        // Focus is deferred at Input priority so it runs after the pending work of the newly shown
        // view; the check is repeated because the host may be hidden or disposed before it runs.
        _dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (!_disposed && _shown) _view.FocusTerminal();
        });
    }

    public void FocusView()
    {
        if (!_disposed && _shown) _view.FocusTerminal();
    }

    /// <summary>
    /// Only rendering stops while hidden; output from the pump is still written to the view.
    /// </summary>
    public void OnHidden() { if (_disposed) return; _shown = false; _view.SetRendering(false); }

    public async Task ConnectAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _dispatcher.VerifyAccess();
        ct.ThrowIfCancellationRequested();
        // Any new connection, whether started by the restart key or not, ends the restart prompt.
        _awaitingRestart = false;

        // The previous link is retired before the wedge wait below sees its release — and a second
        // ConnectAsync while an earlier one is still parked coalesces: it cancels that attempt
        // (which throws OperationCanceledException, never the start-pending text) and links its own.
        if (_link is { } previous) { _link = null; Retire(previous, discard: true); }

        if (!_released.IsCompleted)
        {
            // Waits at most TeardownWait, so a teardown that never finishes delays the start but
            // cannot block it; cancelling ct ends the delay, and the next line then throws.
            await Task.WhenAny(_released, Task.Delay(TeardownWait, ct));
            ct.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
        }

        var local = _connection.Local;
        // Refused before a link exists, so nothing needs to be retired.
        if (local.Elevated)
            throw new SessionRefusedException("Runs as administrator; DirtyTS can't host elevated shells.");

        var rawCommand = local.CommandLine;
        var rawDirectory = local.StartingDirectory;
        var extent = _view.Size;
        // Falls back to 120 columns by 30 rows while the view has no measured extent, for example
        // before its first layout.
        var cols = extent is { Cols: > 0, Rows: > 0 } known ? known.Cols : 120;
        var rows = extent is { Cols: > 0, Rows: > 0 } known2 ? known2.Rows : 30;
        // _link is set before the await, so a concurrent ConnectAsync or DisconnectAsync can find
        // this attempt and retire it.
        var link = new Link(++_serial);
        _link = link;
        ExitText = null;

        // The composite link lets the caller's cancellation unwind the start itself, not only a Task.Run
        // that has not been scheduled yet (the case the race below can see).
        var registration = ct.Register(link.Cancel);
        try
        {
            Task<ConPtyProcess> startTask;
            try
            {
                startTask = Task.Run(() => StartProcess(link, rawCommand, rawDirectory, cols, rows));
                // The continuation returns the exception instead of rethrowing it, so StartSettled
                // never faults and the start's exception is observed; Retire includes it so a
                // release also waits for the pool start to finish.
                link.StartSettled = startTask.ContinueWith(t => t.Exception, TaskScheduler.Default);
                // Returns when the start completes or the link's token is cancelled; after
                // cancellation the Task.Run keeps going, and its process is then either refused by
                // TrySetProcess or disposed by the link's teardown.
                await startTask.WaitAsync(link.Token);
            }
            catch (Exception ex)
            {
                var translated = Translate(ex, link, ct);
                // _link is cleared only if it is still this attempt, because a later ConnectAsync
                // may already have replaced it.
                if (ReferenceEquals(_link, link)) _link = null;
                Retire(link, discard: true);
                AppLog.Write($"{_tag} start failed: {AppLog.Describe(ex)} -> {translated.GetType().Name}");
                throw translated;
            }

            // Control is back on the dispatcher: this attempt either still owns the terminal, or a later
            // one replaced it and this process is already retired.
            if (_disposed || !ReferenceEquals(_link, link) || link.Token.IsCancellationRequested)
            {
                if (ReferenceEquals(_link, link)) _link = null;
                Retire(link, discard: true);
                throw new OperationCanceledException(ct);
            }

            // A replacement connection starts from nothing — only after its start has succeeded, so a
            // start cancelled behind another one cannot wipe out the prompt the earlier one painted.
            if (_hadConnection) _view.ResetRemoteState();
            // Set only after a start succeeded, so the first shell is never preceded by a reset.
            _hadConnection = true;

            // A zero-row pane skipped its initial resize while this attempt was starting; say the current
            // extent once the pty exists.
            link.Live = true;
            // The data and error callbacks capture this link, so each callback can tell whether it
            // still answers for the current process.
            var pump = new StreamPump(new PipePair(startTask.Result.Output, startTask.Result.Input),
                                      data => OnData(link, data),
                                      error => OnPumpEnded(link, error));
            // Fails if teardown has already begun; that teardown captured no pump, so the pump is
            // disposed here instead.
            if (!link.TrySetPump(pump))
            {
                link.Live = false;
                if (ReferenceEquals(_link, link)) _link = null;
                pump.Dispose();
                throw new OperationCanceledException(ct);
            }
            // The pump starts only after it is stored in the link, so any teardown from now on
            // sees it and disposes it.
            pump.Start();

            // WatchExit does nothing if teardown has begun or no process was stored.
            link.WatchExit(() => OnProcessExited(link));

            var current = _view.Size;
            // Resizes are skipped while Live is false, so this catches up once. For example, a
            // start at the 120x30 fallback with a view now at 100x40 sends one resize to 100x40.
            if (current is { Cols: > 0, Rows: > 0 } && (current.Cols != cols || current.Rows != rows))
                startTask.Result.Resize(current.Cols, current.Rows);
            AppLog.Write($"{_tag} started ({cols}x{rows}, pid {startTask.Result.ProcessId})");
        }
        finally
        {
            // Unregistering ensures that cancelling ct later no longer cancels a link that is
            // already running.
            registration.Dispose();
        }
    }

    public async Task DisconnectAsync()
    {
        // Clears _link at once, so events from this link fail the ownership checks in ReportDrop
        // and OnInput.
        var link = _link;
        if (link is null) return;
        _link = null;
        var wasLive = link.Live;
        link.Live = false;
        Retire(link, discard: true);
        // Disconnect is named as a drop: a manager that marked the host closed must unbind it. Say so
        // rather than letting the caller infer it from the release that this very teardown produces.
        if (wasLive) ReportDrop(link, DropReason.UserRequested);
        // Waits for all releases so far with the same bound as ConnectAsync, without a
        // cancellation token.
        await Task.WhenAny(_released, Task.Delay(TeardownWait));
    }

    static ConPtyProcess StartProcess(Link link, string rawCommand, string rawDirectory, int cols, int rows)
    {
        // LocalLaunch receives environment expansion and a file-existence test as delegates, and
        // the directory call below also receives the user profile folder.
        var application = LocalLaunch.CommandLine(rawCommand, Environment.ExpandEnvironmentVariables, File.Exists);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var directory = LocalLaunch.StartingDirectory(rawDirectory, Environment.ExpandEnvironmentVariables, home, Directory.Exists);

        var process = ConPtyProcess.Start(application, directory, cols, rows);
        // This runs on a pool thread, and the link may have been retired or cancelled while
        // ConPtyProcess.Start ran.
        if (!link.TrySetProcess(process))
        {
            // The link was retired or cancelled while the start ran; TrySetProcess has already closed
            // the process, which has no owner.
            throw new OperationCanceledException();
        }
        return process;
    }

    Exception Translate(Exception ex, Link link, CancellationToken ct)
    {
        // Checked first, so a start that was cancelled, superseded or cut short by disposal always
        // surfaces as cancellation, never as a refusal.
        if (ct.IsCancellationRequested || _disposed || link.Abandoned || ex is OperationCanceledException)
            return new OperationCanceledException(ct);
        if (ex is Win32Exception win32)
            return new SessionRefusedException("The command could not be started: " + win32.Message);
        // These exceptions mean the pseudoconsole functions could not be loaded from the system.
        if (ex is EntryPointNotFoundException or DllNotFoundException)
            return new SessionRefusedException("Local terminals need Windows 10 version 1809 or later.");
        return new SessionRefusedException($"The command could not be started ({ex.GetType().Name}).");
    }

    void OnData(Link link, ReadOnlyMemory<byte> data)
    {
        // Discard is set when a link is retired with discard: true or the host is disposed. A link
        // retired by its own drop keeps writing its last output.
        if (link.Discard) return;
        // Only this link's reader ever writes, so a dead link's tail cannot land in a later surface.
        _view.Write(data.Span);
    }

    void OnInput(byte[] data)
    {
        if (_disposed || data.Length == 0) return;
        // Pump is null between Live being set and TrySetPump, so input sent then is dropped.
        if (_link is { Live: true } link) { link.Pump?.Send(data); return; }

        // The terminal never went away, and it is focused: a single key after the process has said it
        // exited is the deliberate "start again" — and only that key, so a stray keystroke still goes
        // nowhere rather than spawning a shell the caller never asked for.
        if (_awaitingRestart && _link is null && LocalLaunch.IsRestartKey(data))
        {
            // Handler exceptions are logged rather than allowed to reach the view's input path.
            try { RestartRequested?.Invoke(); }
            catch (Exception ex) { AppLog.Write(_tag + " restart handler failed: " + AppLog.Describe(ex)); }
        }
    }

    void OnViewSizeChanged(int cols, int rows)
    {
        // Only a live link with a stored process is resized; during a start the size is caught up
        // in ConnectAsync instead.
        if (_disposed || _link is not { Live: true } link || link.Process is not { } process) return;
        process.Resize(cols, rows);
    }

    void OnProcessExited(Link link)
    {
        // Runs on a pool thread from the wait registration; Closing means teardown killed the
        // process, so the exit is not reported.
        if (link.Closing) return;
        var code = link.Process?.ExitCode();
        AppLog.Write(code is { } c ? $"{_tag} process exited, code 0x{c:X8}" : _tag + " process exited");
        var exitText = code is { } c2 ? LocalLaunch.ExitText(c2) : "Exited";
        // Both this watcher and OnPumpEnded may report; ReportDrop lets only the first one that
        // still owns the live link retire it.
        ReportDrop(link, DropReason.RemoteEnded, exitText,
                   code is { } c3 ? LocalLaunch.ExitNotice(c3) : "[process exited]");
    }

    void OnPumpEnded(Link link, Exception? error)
    {
        // Completed before any early return, so ShowExitNoticeAsync and a teardown waiting on the
        // pump can always continue.
        link.PumpEnded();
        if (link.Closing) return;
        // If the process exits within ExitCodeWait, the watcher reports the drop with its exit
        // code; only otherwise does the pump report that the console ended.
        if (link.Process?.WaitForExit(ExitCodeWait) == true) return;   // the watcher still owns the notice
        AppLog.Write(error is null ? _tag + " console output ended" : _tag + " console I/O failed: " + AppLog.Describe(error));
        ReportDrop(link, DropReason.RemoteEnded, "The console ended", "[the console ended]");
    }

    /// <remarks>
    /// A UserRequested drop is delivered only while its link's serial is still the latest; any other drop
    /// only while its link is still the live one, which it then retires before the callback runs.
    /// </remarks>
    void ReportDrop(Link link, DropReason reason, string exitText = null, string notice = null)
    {
        // Both checks below run on the dispatcher, where _link, _serial and Live are owned, so
        // they see a consistent state.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (_disposed) return;
            if (reason == DropReason.UserRequested)
            {
                // A UserRequested drop is discarded if a newer ConnectAsync has begun since this
                // link.
                if (_serial != link.Serial) return;
            }
            else
            {
                if (!ReferenceEquals(_link, link) || !link.Live || link.Closing) return;   // the user or a handoff won
                link.Live = false;
                _link = null;
                // Retired without discard, so the process's remaining output still reaches the
                // view before the notice.
                Retire(link, discard: false);
                ExitText = exitText;
                // Not awaited; the notice waits for the pump on its own.
                if (notice is not null) _ = ShowExitNoticeAsync(link, notice);
            }
            try { Dropped?.Invoke(reason); }
            catch (Exception ex) { AppLog.Write(_tag + " Dropped handler failed: " + AppLog.Describe(ex)); }
        });
    }

    /// <remarks>The pump is what closes this link's pipe, so its end is the earliest moment a write to
    /// the terminal is still known to belong to this process rather than its replacement.</remarks>
    async Task ShowExitNoticeAsync(Link link, string line)
    {
        // Waiting for the end of the pump lets the process's last output land before the notice.
        await link.PumpEndedTask;
        // Skipped if a newer attempt has begun or any link is current, so the notice never lands
        // in a replacement shell.
        if (_disposed || link.Discard || _serial != link.Serial || _link is not null) return;
        _view.Write(Encoding.UTF8.GetBytes(LocalLaunch.TerminalNotice(line)));
        _awaitingRestart = true;
    }

    void OnFocusReleased(int direction)
    {
        if (_disposed) return;
        FocusReleased?.Invoke(direction);
    }

    void OnZoomRequested(int steps)
    {
        if (_disposed) return;
        ZoomRequested?.Invoke(steps);
    }

    /// <summary>
    /// Retires one link: stops the host's use of it and resolves once its reader and watcher have let go
    /// and its pseudoconsole has closed. The joint task is folded into <see cref="_released"/> so the
    /// next connection can wait out a wedged teardown rather than parking the terminal.
    /// </summary>
    void Retire(Link link, bool discard = false)
    {
        if (discard) link.Discard = true;
        // Ordinary retirement always goes through this line, so _released covers every retired
        // link except one torn down by Dispose.
        _released = Task.WhenAll(_released, link.Teardown(), link.StartSettled);
    }

    /// <remarks>
    /// Idempotent.
    /// </remarks>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_link is { } link)
        {
            _link = null;
            link.Discard = true;        // the exit notice is pointless during unmount
            // The teardown is started but neither awaited nor added to _released, since no
            // connection can follow disposal.
            link.Teardown();
        }
        _view.Input -= OnInput;
        _view.SizeChanged -= OnViewSizeChanged;
        _view.FocusReleased -= OnFocusReleased;
        _view.ZoomRequested -= OnZoomRequested;
        _view.Dispose();
    }

    /// <summary>
    /// One process's pipes and lifecycle. At most one link is live per host; a retired link is held by
    /// its release task, so the object graph never holds a link and its host in a cycle.
    /// </summary>
    sealed class Link
    {
        /// <summary>
        /// Guards _process, _pump, _exitWait and _teardown against the pool start, the watcher and
        /// the dispatcher running at once.
        /// </summary>
        readonly object _gate = new();
        readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiters of PumpEndedTask from running inline on
        /// the pump's thread when PumpEnded completes it.
        /// </summary>
        readonly TaskCompletionSource _pumpEnded =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        ConPtyProcess? _process;
        StreamPump? _pump;
        RegisteredWaitHandle? _exitWait;
        Task? _teardown;

        public Link(int serial) { Serial = serial; StartSettled = Task.CompletedTask; }

        public int Serial { get; }
        public CancellationToken Token => _cts.Token;
        public volatile bool Closing;       // kill-driven exit / host disposed
        public volatile bool Discard;       // no notice, no drop, no write
        /// <summary>
        /// Abandoned is set by Cancel and by Teardown; Translate reads it to turn a failed start
        /// into cancellation.
        /// </summary>
        public volatile bool Abandoned;     // no new process may be adopted
        public Task StartSettled;           // the Task.Run; awaited in teardown
        /// <summary>
        /// Live is set once a start succeeds and cleared when the link is dropped or disconnected;
        /// OnInput, resizing and ReportDrop all require it.
        /// </summary>
        public bool Live;                   // user attached; dispatcher-owned

        public ConPtyProcess? Process { get { lock (_gate) return _process; } }
        public StreamPump? Pump { get { lock (_gate) return _pump; } }

        public void Cancel()
        {
            Abandoned = true;
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>The pump closes this link's output pipe when its read ends, on every path alike.</summary>
        public void PumpEnded() => _pumpEnded.TrySetResult();
        public Task PumpEndedTask => _pumpEnded.Task;

        /// <summary>False once this link has been retired: the process is closed here.</summary>
        public bool TrySetProcess(ConPtyProcess process)
        {
            lock (_gate)
                if (_teardown is null && !_cts.IsCancellationRequested) { _process = process; return true; }
            process.Dispose();
            return false;
        }

        public bool TrySetPump(StreamPump pump)
        {
            lock (_gate)
            {
                // Refuses the pump once teardown has begun, since that teardown did not capture
                // it.
                if (_teardown is not null) return false;
                _pump = pump;
                return true;
            }
        }

        /// <summary>
        /// The exit watcher is the process handle itself: its signal is the process's last word, and no
        /// poll interval decides how quickly the session can react to it.
        /// </summary>
        public void WatchExit(Action onExit)
        {
            lock (_gate)
            {
                if (_teardown is not null || _process is not { } process) return;
                var wait = new ProcessExitHandle(process.Process);
                // A timeout of -1 waits without limit, and executeOnlyOnce fires the callback on a
                // pool thread only once, when the process handle is signalled.
                _exitWait = ThreadPool.RegisterWaitForSingleObject(wait, (_, _) => onExit(), null, -1, executeOnlyOnce: true);
            }
        }

        /// <summary>Stops the reader and the watcher, closes the pseudoconsole, and disposes this link's
        /// handles once the reader has let go — joint, idempotent, free of the dispatcher.</summary>
        public Task Teardown()
        {
            lock (_gate)
            {
                // A second call returns the same task, so Dispose and Retire can both tear down a
                // link without running the work twice.
                if (_teardown is not null) return _teardown;
                // Closing and Abandoned are set under the lock before cancelling, so the watcher
                // and the pump see the exit as teardown-driven and TrySetProcess refuses later
                // processes.
                Closing = true;
                Abandoned = true;
                try { _cts.Cancel(); } catch (ObjectDisposedException) { }
                var process = _process;
                var pump = _pump;
                var exitWait = _exitWait;
                var pumpEnded = _pumpEnded.Task;
                _teardown = Task.Run(() =>
                {
                    try { exitWait?.Unregister(null); } catch { }
                    if (process is null) return;
                    // With no pump, or a pump that has already ended, nothing is waiting on
                    // output, so everything is disposed at once.
                    if (pump is null || pumpEnded.IsCompleted) { try { pump?.Dispose(); } catch { } process.Dispose(); return; }
                    // Closing the pseudoconsole lets the process exit and the pump's blocked read
                    // end; each of the two waits that follow is bounded by ExitWait.
                    try { process.ClosePseudoConsole(); } catch { }
                    process.WaitForExit(ExitWait);
                    try { pumpEnded.Wait(ExitWait); } catch { }
                    try { pump.Dispose(); } catch { }
                    process.Dispose();
                });
                return _teardown;
            }
        }
    }

    /// <summary>The process handle as a completion signal the thread pool can wait on.</summary>
    sealed class ProcessExitHandle : WaitHandle
    {
        /// <summary>
        /// Lets ThreadPool.RegisterWaitForSingleObject wait on the process handle in WatchExit.
        /// </summary>
        public ProcessExitHandle(SafeWaitHandle process) => SafeWaitHandle = process;
    }

    /// <summary>
    /// The console's output and input pipes as one stream: reads come from the output, writes go to the
    /// input, and disposing closes both.
    /// </summary>
    sealed class PipePair(Stream output, Stream input) : Stream
    {
        Stream? _output = output;
        Stream? _input = input;

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Reads come only from the output pipe, and the two writing members below go only to the
        /// input pipe.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => _output!.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) => _input!.Write(buffer, offset, count);
        public override void Flush() => _input!.Flush();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            // The two pipes are disposed separately, so a failure closing the output still lets
            // the input close.
            if (disposing) { try { _output?.Dispose(); } catch { } try { _input?.Dispose(); } catch { } }
            base.Dispose(disposing);
        }
    }
}
