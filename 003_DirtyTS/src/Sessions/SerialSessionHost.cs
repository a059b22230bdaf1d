/*
 * Hosts a serial terminal by opening a SerialPort on a thread-pool thread and joining its
 * BaseStream to the terminal view through a StreamPump. Keystrokes from the view go to the pump,
 * and incoming data goes to the view. Each connect creates a fresh Link stamped with the next
 * serial. Retiring a link chains its teardown and its open attempt into _released, which the next
 * connect and DisconnectAsync wait on for a bounded time. Pump endings are posted back to the
 * dispatcher, where only the current live link may report a lost connection. A user disconnect is
 * instead matched by serial.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DirtyTS.Core.Model;
using DirtyTS.Core.Serial;
using DirtyTS.Core.Sessions;
using DirtyTS.Core.Terminal;
using DirtyTS.Diagnostics;

namespace DirtyTS.Sessions;

/// <summary>
/// A serial session hosted in a tab: the shell terminal wired to a <see cref="SerialPort"/> through a
/// <see cref="StreamPump"/> the same way the SSH shell is — both just expose a byte stream.
/// </summary>
/// <remarks>
/// <para>Opening and closing a port can block, so both run on a thread-pool thread. Each open belongs to a
/// <see cref="Link"/> numbered by a serial; a link that was abandoned before its port was handed over
/// closes that port itself, so a port is never left undisposed.</para>
/// </remarks>
public sealed class SerialSessionHost : ISessionHost, ISessionTransport, IDisposable
{
    /// <summary>
    /// Upper bound on how long ConnectAsync and DisconnectAsync wait for earlier links to release
    /// their ports. Past it they go on anyway, and the teardown keeps running in the background.
    /// </summary>
    private static readonly TimeSpan TeardownWait = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan BreakLength = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Given to each port so that a write stalled by flow control throws after five seconds instead
    /// of blocking indefinitely.
    /// </summary>
    private const int WriteTimeoutMs = 5000;

    /// <summary>
    /// Not readonly because UpdateConnection replaces it. Only ConnectAsync reads its serial
    /// options, once per connect.
    /// </summary>
    private Connection _connection;
    private readonly TerminalControlView _view;
    private readonly Dispatcher _dispatcher;
    private readonly string _tag;

    /// <summary>
    /// The current link, or null. A link always leaves this field before it is retired, so
    /// callbacks comparing against it ignore stale links.
    /// </summary>
    private Link _link;
    /// <summary>
    /// Last serial handed out. It is pre-incremented, so the first link is 1, and ReportDrop
    /// compares it to discard stale user-disconnect reports.
    /// </summary>
    private int _serial;
    // Set once a connection has existed; every later open resets the view's remote state.
    private bool _hadConnection;
    private bool _shown;
    /// <summary>
    /// Guards against overlapping breaks; it is set and cleared around the await in SendBreakAsync.
    /// </summary>
    private bool _breaking;
    private bool _disposed;

    // Settles once every retired link has torn down its port and its open attempt has finished.
    private Task _released = Task.CompletedTask;

    /// <summary>
    /// Handing over the port or pump and starting teardown all take the same lock, so whichever
    /// comes second sees the other. A port arriving after teardown is closed by TrySetPort, and a
    /// teardown after the handover closes the stored port.
    /// </summary>
    private sealed class Link(int serial)
    {
        private readonly object _gate = new();
        private readonly CancellationTokenSource _cts = new();
        private SerialPort _port;
        private StreamPump _pump;
        private Task _teardown;

        public int Serial { get; } = serial;
        public CancellationToken Token => _cts.Token;

        /// <summary>
        /// Closing is set only by Teardown and silences OnData, OnPumpEnded and break cleanup.
        /// Abandoned is also set by Cancel and makes Translate report a cancellation instead of an
        /// error.
        /// </summary>
        public volatile bool Closing;
        public volatile bool Abandoned;
        public volatile bool UserDisconnect;

        public SerialPort Port { get { lock (_gate) return _port; } }
        public StreamPump Pump { get { lock (_gate) return _pump; } }

        /// <summary>
        /// Completes when the background open finishes, whether it succeeded or failed. The
        /// continuation reads the exception, so it is observed and Retire can wait on this without
        /// faulting.
        /// </summary>
        public Task OpenSettled = Task.CompletedTask;
        /// <summary>
        /// Set only when the pump is about to start. OnInput, SendBreakAsync and ReportDrop ignore
        /// a link that is not live, and DisconnectAsync copies it into UserDisconnect so an
        /// unopened link reports no drop.
        /// </summary>
        public bool Live;

        /// <summary>
        /// Registered on the caller's token. It ends ConnectAsync's wait on the open and makes a
        /// later TrySetPort refuse the port.
        /// </summary>
        public void Cancel()
        {
            Abandoned = true;
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Accepts the opened port only if the link is neither torn down nor cancelled. Otherwise
        /// it closes the port outside the lock, so a port that finished opening after abandonment
        /// is still released.
        /// </summary>
        public bool TrySetPort(SerialPort port)
        {
            lock (_gate)
            {
                if (_teardown is null && !_cts.IsCancellationRequested)
                {
                    _port = port;
                    return true;
                }
            }
            ClosePort(port);
            return false;
        }

        /// <summary>
        /// Unlike TrySetPort, this ignores cancellation and refuses only after teardown; a refused
        /// pump is never started.
        /// </summary>
        public bool TrySetPump(StreamPump pump)
        {
            lock (_gate)
            {
                if (_teardown is not null) return false;
                _pump = pump;
                return true;
            }
        }

        /// <summary>
        /// Idempotent: the first call flags and cancels the link and captures the port and pump
        /// under the lock. It then disposes them on a thread-pool thread because closing can block.
        /// Later calls return the same task.
        /// </summary>
        public Task Teardown()
        {
            lock (_gate)
            {
                if (_teardown is not null) return _teardown;
                Closing = true;
                Abandoned = true;
                try { _cts.Cancel(); } catch (ObjectDisposedException) { }
                var pump = _pump;
                var port = _port;
                _teardown = Task.Run(() =>
                {
                    // Errors are swallowed so that a failing pump disposal still lets the port
                    // close, and so the teardown task never faults.
                    try { pump?.Dispose(); } catch { }
                    if (port is not null) ClosePort(port);
                });
                return _teardown;
            }
        }

        /// <summary>
        /// Close and Dispose are tried separately so that a throw from one does not skip the other.
        /// </summary>
        private static void ClosePort(SerialPort port)
        {
            try { port.Close(); } catch { }
            try { port.Dispose(); } catch { }
        }
    }

    public SerialSessionHost(Connection connection)
    {
        _connection = connection;
        // "N" formats the Guid as 32 hex digits without hyphens, of which the first eight are
        // kept.
        _tag = "serial:" + connection.Id.ToString("N")[..8];
        // Captured so that ReportDrop and OnShown can post work back to the thread that created
        // the host.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _view = new TerminalControlView(_tag);
        _view.Input += OnInput;
        _view.FocusReleased += OnFocusReleased;
        _view.ZoomRequested += OnZoomRequested;
    }

    public FrameworkElement View => _view.Element;

    public event Action<DropReason> Dropped;
    public event Action<int> FocusReleased;
    public event Action<int> ZoomRequested;

    /// <summary>
    /// The element is removed from its old panel first because a WPF element can have only one
    /// logical parent.
    /// </summary>
    public void MoveView(Panel target)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _dispatcher.VerifyAccess();

        var element = _view.Element;
        (element.Parent as Panel)?.Children.Remove(element);
        target.Children.Add(element);
        _view.OnMoved();
    }

    public void UpdateCredential(Core.Secrets.ResolvedCredential credential)
    {
        // Nothing to update: a serial link has no credential.
    }

    /// <summary>Keeps the live copy of the stored connection current. A running link is not
    /// reconfigured; the next connect uses what was saved.</summary>
    public void UpdateConnection(Connection connection) => _connection = connection;

    public void UpdateFont(string family, double size) => _view.SetFont(family, TerminalFonts.WholePoints(size));

    /// <summary>Resumes rendering and focuses the terminal on the next dispatcher tick.</summary>
    public void OnShown()
    {
        if (_disposed) return;
        _shown = true;
        _view.SetRendering(true);
        // Posted at Input priority, so pending render and loaded work runs first. The checks
        // repeat because the tab may have been hidden or disposed by then.
        _dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (!_disposed && _shown) _view.FocusTerminal();
        });
    }

    /// <summary>Focuses the terminal on request. A no-op while the host is hidden.</summary>
    public void FocusView()
    {
        if (!_disposed && _shown) _view.FocusTerminal();
    }

    /// <summary>Stops rendering while the tab is hidden; the port keeps being read into the terminal.</summary>
    public void OnHidden()
    {
        if (_disposed) return;
        _shown = false;
        _view.SetRendering(false);
    }

    /// <summary>
    /// Retires the existing link, if any, waits a bounded time for earlier teardowns, then opens the port
    /// on a thread-pool thread and starts the pump. Cancellation abandons the open.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _dispatcher.VerifyAccess();
        ct.ThrowIfCancellationRequested();

        // Detaching before retiring makes callbacks from the old link fail their ReferenceEquals
        // checks, so a connect on a live session acts as a reconnect.
        var prior = _link;
        if (prior is not null)
        {
            _link = null;
            Retire(prior);
        }

        // An earlier port still open under the same name would make this open fail as in use. The
        // delay observes ct, and WhenAny does not throw, so cancellation surfaces on the next
        // line.
        if (!_released.IsCompleted)
            await Task.WhenAny(_released, Task.Delay(TeardownWait, ct));
        ct.ThrowIfCancellationRequested();
        // Dispose may have run during the await.
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The port name is trimmed in the copy, so a name of only spaces counts as missing.
        var options = Snapshot(_connection.Serial);
        var portName = options.PortName;
        if (string.IsNullOrWhiteSpace(portName))
            throw new SessionRefusedException("No serial port is set for this connection.");

        // Stored before any await so that Dispose, DisconnectAsync or a newer connect can find and
        // retire this attempt.
        _link = new Link(++_serial);
        var link = _link;

        var registration = ct.Register(link.Cancel);
        try
        {
            // The open is not tied to any token because it cannot be interrupted. It always runs
            // to the end and either hands its port to the link or has the port closed.
            var open = Task.Run(() => OpenPort(link, options), CancellationToken.None);
            link.OpenSettled = open.ContinueWith(t => t.Exception, TaskScheduler.Default);
            SerialPort opened;
            // WaitAsync returns as soon as the link token is cancelled, while the open keeps
            // running; OpenSettled lets Retire wait for it.
            try { opened = await open.WaitAsync(link.Token); }
            catch (Exception ex)
            {
                // Translate must run before Retire, because Retire sets Abandoned, which would
                // make every failure read as a cancellation.
                var translated = Translate(ex, link, ct, portName);
                if (ReferenceEquals(_link, link)) _link = null;
                Retire(link);
                AppLog.Write(
                    $"{_tag} open {portName} failed: {AppLog.Describe(ex)} -> {translated.GetType().Name}");
                throw translated;
            }
            // The open can succeed after a dispose, a newer connect or a cancellation that came
            // too late to end the wait. The link already owns the port, so retiring it closes the
            // port.
            if (_disposed || !ReferenceEquals(_link, link) || link.Token.IsCancellationRequested)
            {
                if (ReferenceEquals(_link, link)) _link = null;
                Retire(link);
                throw new OperationCanceledException(ct);
            }

            if (_hadConnection) _view.ResetRemoteState();
            _hadConnection = true;

            link.Live = true;
            // Both callbacks capture this link, so data or an end from a retired link can be told
            // apart from the current one.
            var pump = new StreamPump(
                opened.BaseStream,
                data => OnData(link, data),
                error => OnPumpEnded(link, error));
            // Fails only if teardown began after the port handover. That teardown captured no pump
            // but still closes the port.
            if (!link.TrySetPump(pump))
            {
                link.Live = false;
                if (ReferenceEquals(_link, link)) _link = null;
                throw new OperationCanceledException(ct);
            }
            pump.Start();
            AppLog.Write($"{_tag} connected {SerialSummary.Format(options)}");
        }
        finally
        {
            registration.Dispose();
        }
    }

    /// <summary>Deliberate disconnect: the drop is reported as the user's own.</summary>
    public async Task DisconnectAsync()
    {
        var link = _link;
        if (link is null) return;
        _link = null;
        link.UserDisconnect = link.Live;
        link.Live = false;
        Retire(link);
        await Task.WhenAny(_released, Task.Delay(TeardownWait));
    }

    /// <summary>Opens the port. A port that fails to open is disposed here; one the link no longer
    /// accepts is closed by the link.</summary>
    private static SerialPort OpenPort(Link link, SerialOptions o)
    {
        // ReadTimeout is infinite so that reads on the base stream wait for data instead of
        // throwing TimeoutException. Construction and Open failures go to Translate.
        var port = new SerialPort(o.PortName, o.BaudRate, o.Parity, o.DataBits, o.StopBits)
        {
            Handshake = o.Handshake,
            WriteTimeout = WriteTimeoutMs,
            ReadTimeout = SerialPort.InfiniteTimeout,
        };
        try { port.Open(); }
        catch
        {
            port.Dispose();
            throw;
        }

        // Refused when the link was cancelled or torn down during the open, and TrySetPort has
        // already closed the port. The exception lands in OpenSettled or, if ConnectAsync is still
        // waiting, becomes a cancellation.
        if (!link.TrySetPort(port))
            throw new OperationCanceledException();

        return port;
    }

    /// <summary>Turns an open failure into the message shown to the user, or a cancellation when the
    /// attempt was abandoned.</summary>
    private Exception Translate(Exception ex, Link link, CancellationToken ct, string portName)
    {
        // Any sign of abandonment outranks the actual exception, so an open that failed because it
        // was cancelled is never shown as an error.
        if (ct.IsCancellationRequested || _disposed || link.Abandoned || ex is OperationCanceledException)
            return new OperationCanceledException(ct);
        return ex switch
        {
            UnauthorizedAccessException =>
                new SessionRefusedException($"{portName} is in use by another program."),
            ArgumentException =>
                new SessionRefusedException($"{portName} could not be opened with these settings ({ex.GetType().Name})."),
            IOException =>
                new SessionRefusedException($"{portName} was not found. Is the adapter plugged in?"),
            _ => new SessionRefusedException($"{portName} could not be opened ({ex.Message})"),
        };
    }

    /// <summary>Deliberate copy rather than reference: the option objects are mutable and shared
    /// with the UI.</summary>
    private static SerialOptions Snapshot(SerialOptions o) => new()
    {
        PortName = o.PortName.Trim(),
        BaudRate = o.BaudRate,
        DataBits = o.DataBits,
        Parity = o.Parity,
        StopBits = o.StopBits,
        Handshake = o.Handshake,
    };

    /// <summary>
    /// Data from a link that has begun closing is dropped, so a retired port cannot write into a
    /// reconnected terminal.
    /// </summary>
    private void OnData(Link link, ReadOnlyMemory<byte> data)
    {
        if (link.Closing) return;
        _view.Write(data.Span);
    }

    private void OnInput(byte[] data)
    {
        if (_disposed) return;
        // _link is read once, so a retire between the check and the send cannot swap which link
        // receives the bytes.
        var link = _link;
        if (link is not { Live: true } || data.Length == 0) return;
        link.Pump?.Send(data);
    }

    /// <summary>The pump ended. A clean end with no exception still means the line died.</summary>
    private void OnPumpEnded(Link link, Exception error)
    {
        // Teardown sets Closing on every link, including a user-disconnected one, so this check
        // must come before the Closing check.
        if (link.UserDisconnect)
        {
            ReportDrop(link, DropReason.UserRequested);
            return;
        }
        // Ends caused by a reconnect or teardown are silent.
        if (link.Closing) return;
        AppLog.Write($"{_tag} port {(error is null ? $"stream ended -> {DropReason.Network}" : $"lost: {AppLog.Describe(error)} -> {DropReason.Network}")}");
        ReportDrop(link, DropReason.Network);
    }

    private void ReportDrop(Link link, DropReason reason)
    {
        // Posted to the dispatcher so that changes to _link and the Dropped event happen on the
        // host's own thread.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (_disposed) return;
            if (reason == DropReason.UserRequested)
            {
                // Reported only if no newer link exists; for example, a user drop from link 3
                // after a reconnect created link 4 is discarded.
                if (_serial != link.Serial) return;
            }
            else
            {
                // A lost connection counts only for the current live link. The first report
                // retires it, so a second report for the same link is ignored.
                if (!ReferenceEquals(_link, link) || !link.Live || link.Closing) return;
                link.Live = false;
                _link = null;
                Retire(link);
            }
            // Handler exceptions are logged rather than rethrown, so they do not escape into the
            // dispatcher.
            try { Dropped?.Invoke(reason); }
            catch (Exception ex) { AppLog.Write($"{_tag} Dropped handler failed: {AppLog.Describe(ex)}"); }
        });
    }

    /// <summary>Holds the line in the break state for <see cref="BreakLength"/>.</summary>
    public void SendBreak() => _ = SendBreakAsync();

    private async Task SendBreakAsync()
    {
        if (_disposed || _breaking) return;
        // The link and port are read once, so a reconnect during the delay cannot change which
        // port gets cleared.
        var link = _link;
        var port = link?.Port;
        if (link is not { Live: true } || port is null) return;

        _breaking = true;
        try
        {
            port.BreakState = true;
            await Task.Delay(BreakLength);
            // A closing link's port is being closed, so BreakState is left alone.
            if (!link.Closing) port.BreakState = false;
            AppLog.Write($"{_tag} break sent");
        }
        catch (Exception ex)
        {
            // Failures on a closing link are expected and not logged.
            if (!link.Closing) AppLog.Write($"{_tag} break failed: {AppLog.Describe(ex)}");
        }
        finally
        {
            _breaking = false;
        }
    }

    private void OnFocusReleased(int direction)
    {
        if (_disposed) return;
        FocusReleased?.Invoke(direction);
    }

    private void OnZoomRequested(int steps)
    {
        if (_disposed) return;
        ZoomRequested?.Invoke(steps);
    }

    private void Retire(Link link)
    {
        // Chains this link's teardown and open onto everything retired before, so waiting on
        // _released waits for all earlier ports. Neither task can fault, so the chain never
        // faults.
        var released = new[] { _released, link.Teardown(), link.OpenSettled };
        _released = Task.WhenAll(released);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        var link = _link;
        // Teardown is started but not awaited or added to _released. An open still in flight sees
        // the torn-down link in TrySetPort and closes its own port.
        if (link is not null) { _link = null; link.Teardown(); }
        _view.Input -= OnInput;
        _view.FocusReleased -= OnFocusReleased;
        _view.ZoomRequested -= OnZoomRequested;
        _view.Dispose();
    }
}
