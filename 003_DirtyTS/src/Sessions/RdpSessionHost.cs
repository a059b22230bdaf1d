/*
 * Hosts one Remote Desktop ActiveX control inside a WPF WindowsFormsHost and runs its connection
 * life cycle. ConnectAsync waits for any earlier session to go idle and makes sure the view is
 * loaded. On first use it creates the control, trying the newest client class first, then
 * configures it from the connection and credential and awaits a pending task. That task is settled
 * by the control's login, disconnect and fatal-error events, hooked by reflection, which also
 * update the shared flags _live, _loggedIn and _weDisconnected and complete _idle;
 * _connectionSerial stops queued callbacks from acting on a newer attempt. Size and DPI changes of
 * the container are debounced and sent to the live session, showing the tab focuses and repaints
 * it, and password typing sends scancodes through a raw COM interface.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using AxMSTSCLib;
using DirtyTS.Core.Model;
using DirtyTS.Core.Rdp;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Sessions;
using DirtyTS.Core.Util;
using DirtyTS.Diagnostics;
using MSTSCLib;
using AxHost = System.Windows.Forms.AxHost;
using WinFormsControl = System.Windows.Forms.Control;
using WinFormsHost = System.Windows.Forms.Integration.WindowsFormsHost;

namespace DirtyTS.Sessions;

/// <summary>Drives one RDP connection through the Remote Desktop ActiveX control, hosted inside a
/// <see cref="WinFormsHost"/>.</summary>
/// <remarks>
/// The desktop size and display scale follow the size and DPI of the element that contains the view.
/// <para><b>Credentials.</b> <c>ClearTextPassword</c> is set when a connection is configured and is never read back.
/// Nothing in this file logs the password.</para>
/// </remarks>
public sealed class RdpSessionHost : ISessionHost
{
    /// <summary>Client control versions, tried in order.</summary>
    private static readonly Type[] ClientClasses =
    {
        typeof(AxMsRdpClient11NotSafeForScripting),
        typeof(AxMsRdpClient10NotSafeForScripting),
        typeof(AxMsRdpClient9NotSafeForScripting),
    };

    /// <summary>How long a connection change waits for the control to finish leaving its current session; on expiry the
    /// control is destroyed and a fresh one takes its place.</summary>
    private static readonly TimeSpan IdleWait = TimeSpan.FromSeconds(10);

    /// <summary>Keeps the Re-Auth typing from arriving at the remote lock screen before its resume has settled.</summary>
    private static readonly TimeSpan ReAuthWakeDelay = TimeSpan.FromMilliseconds(1200);

    /// <summary>How long after a show the view is repainted once more.</summary>
    private static readonly TimeSpan RepaintDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Replaced by UpdateConnection and read only in Configure, so a change affects the next
    /// connect, not the live session.
    /// </summary>
    private Connection _connection;
    private WinFormsHost _host;
    private readonly Dispatcher _dispatcher;
    private readonly Debouncer _displayDebouncer;
    /// <summary>
    /// Log prefix, for example "rdp:" plus the first eight of the 32 hex digits that the "N" format
    /// gives for the connection id.
    /// </summary>
    private readonly string _tag;

    /// <summary>
    /// Replaced by UpdateCredential and read only when Configure runs, so a live session keeps the
    /// credential it connected with.
    /// </summary>
    private ResolvedCredential _credential;

    /// <summary>
    /// _ax is the Windows Forms wrapper shown in _host and _ocx is its COM object; AttachControl
    /// sets both and DestroyControl clears both.
    /// </summary>
    private AxHost? _ax;
    private IMsRdpClient9? _ocx;
    /// <summary>
    /// Set by OnFatalError; the next ConnectAsync then destroys and recreates the control, and a
    /// successful AttachControl clears it.
    /// </summary>
    private bool _controlBroken;

    /// <summary>The single connect-in-progress, failed by a cancellation or by the session closing mid-handshake.</summary>
    private TaskCompletionSource? _pendingConnect;

    /// <summary>Disambiguates old disconnects from a prior attempt; used to tag reports that must not cross a boundary.</summary>
    private int _connectionSerial;

    /// <summary>Set once the server-side session is established and cleared once it ends; a drop is only reported while it
    /// is set.</summary>
    private bool _live;

    /// <summary>Set between OnLoginComplete and the next disconnect.</summary>
    private bool _loggedIn;

    /// <summary>Set when this host asked for the disconnect, so its end is not reported as a drop.</summary>
    private bool _weDisconnected;

    /// <summary>
    /// The last display sent to the session. Null forces the next ApplyDisplay to send even an
    /// unchanged value, so it is cleared on every connect, disconnect and auto-reconnect.
    /// </summary>
    private RdpDisplay? _applied;

    /// <summary>
    /// The host's visual parent and window whose SizeChanged and DpiChanged events are subscribed;
    /// BindLayout sets them and UnhookLayout clears them.
    /// </summary>
    private FrameworkElement? _sizeSource;
    private Window? _window;
    /// <summary>
    /// Every reflected event subscription on the current control, kept so DestroyControl can remove
    /// exactly those handlers.
    /// </summary>
    private readonly List<(EventInfo Event, Delegate Handler)> _hooks = [];
    /// <summary>
    /// Complete when no session is in progress. ConnectAsync replaces it with a pending source, and
    /// a disconnect, fatal error, cancel or destroy completes it. It starts completed so the first
    /// connect does not wait.
    /// </summary>
    private TaskCompletionSource _idle = CompletedSource();

    private bool _shown;
    private bool _disposed;
    private bool _reAuthBusy;
    /// <summary>
    /// Incremented on every show and every hide, so delayed focus and repaint work from an earlier
    /// show sees a different number and does nothing.
    /// </summary>
    private int _showSerial;
    /// <summary>
    /// Ensures at most one display retry timer exists at a time.
    /// </summary>
    private bool _displayRetryPending;

    public RdpSessionHost(Connection connection, ResolvedCredential credential)
    {
        _connection = connection;
        _credential = credential;
        _tag = "rdp:" + connection.Id.ToString("N")[..8];
        // The host must be built on the UI thread that owns the view; every posted callback and
        // timer below runs on this dispatcher.
        _dispatcher = Dispatcher.CurrentDispatcher;

        // Created collapsed; OnShown makes it visible.
        _host = NewHost(Visibility.Collapsed);

        // Size and DPI bursts collapse into one update 500 ms after the last trigger. The callback
        // posts SafeApplyDisplay to the dispatcher so the control is only touched on its own
        // thread.
        _displayDebouncer = new Debouncer(TimeSpan.FromMilliseconds(500), TimeProvider.System, () =>
        {
            try { _dispatcher.BeginInvoke(DispatcherPriority.Normal, SafeApplyDisplay); }
            catch (Exception ex) { AppLog.Write(_tag + " display update could not be scheduled: " + ex.GetType().Name); }
        });
    }

    public FrameworkElement View => _host;

    public event Action<DropReason>? Dropped;

    /// <summary>Raised when the control hands keyboard focus back, with the direction it reports.</summary>
    public event Action<int>? FocusReleased;
    public event Action<int>? ZoomRequested
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Both take effect only when Configure next runs.
    /// </summary>
    public void UpdateCredential(ResolvedCredential credential) => _credential = credential;
    public void UpdateConnection(Connection connection) => _connection = connection;

    /// <summary>RDP draws no text of its own inside this control.</summary>
    public void UpdateFont(string family, double size) { }

    /// <summary>Types the password into the remote Windows lock/sign-in screen.</summary>
    public async Task<ReAuthResult> TypePasswordAsync(string password)
    {
        // Busy rejects a second call while the first waits, because the await below lets the
        // dispatcher run other work, including another click.
        if (_reAuthBusy) return ReAuthResult.Busy;
        if (!ReAuthReady()) return ReAuthResult.NotReady;

        // A null key list is reported as Untypeable before anything is sent, so the remote screen
        // never gets a partial password.
        IReadOnlyList<RdpKey[]>? keys = RdpKeys.TypeLine(password, RdpKeyboard.ForCurrentLayout());
        if (keys is null) return ReAuthResult.Untypeable;

        _reAuthBusy = true;
        try
        {
            // Snapshot of the connection serial; if a new connect begins during the delay the
            // numbers differ and the password is not sent to that session.
            int serial = _connectionSerial;

            // A wake key first, so the remote screen is awake before the password arrives.
            if (!SendKeys([RdpKeys.Wake])) return ReAuthResult.Failed;
            await Task.Delay(ReAuthWakeDelay);
            // Readiness is checked again after the delay, since the tab may have been hidden or
            // the session lost meanwhile.
            if (serial != _connectionSerial || !ReAuthReady()) return ReAuthResult.NotReady;

            return SendKeys(keys) ? ReAuthResult.Sent : ReAuthResult.Failed;
        }
        finally
        {
            // Cleared on every exit path, including early returns and exceptions.
            _reAuthBusy = false;
        }
    }

    /// <summary>
    /// Typing needs a logged-in session in a shown tab and a control that reports connected state
    /// 1; a control that throws reads as 0 and is never ready.
    /// </summary>
    private bool ReAuthReady() => !_disposed && _loggedIn && _shown && _ocx is not null && SafeConnectedState() == 1;

    /// <summary>Sends each group of scancodes through the control's SendKeys entry point.</summary>
    private bool SendKeys(IReadOnlyList<RdpKey[]> groups)
    {
        try
        {
            _ax?.Focus();
            // The cast queries the COM object for IRdpSendKeys; if it is not supported, the
            // exception is caught below and reported as a failure.
            var sender = (IRdpSendKeys)_ocx!;
            foreach (var group in groups)
            {
                // Each group becomes two parallel arrays of equal length, key-up flags and
                // scancodes; a group of a press and a release of one key gives ups [false, true].
                var ups = new bool[group.Length];
                var scans = new int[group.Length];
                for (int i = 0; i < group.Length; i++) { ups[i] = group[i].Up; scans[i] = group[i].ScanCode; }
                // Each group goes out in one call; if a later group fails, the earlier ones have
                // already been sent.
                sender.SendKeys(group.Length, ups, scans);
            }
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Write($"{_tag} Re-Auth SendKeys failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
            return false;
        }
    }

    // ---------- visibility, focus and repaint ----------

    public void OnShown()
    {
        if (_disposed) return;
        _shown = true;
        _host.Visibility = Visibility.Visible;

        // This show's serial; a hide or another show before the callbacks run makes them stale.
        int show = ++_showSerial;
        // Input priority runs after pending Loaded and Render work, so focus is requested once
        // layout has made the host visible, and only if it really is.
        _ = _dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            try { if (!_disposed && _host.IsVisible) _ax?.Focus(); }
            catch (Exception ex) { AppLog.Write(_tag + " focus failed: " + ex.GetType().Name); }
            Repaint(show, check: false);
        });

        // A second repaint shortly after the switch, as a backstop.
        var timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = RepaintDelay };
        timer.Tick += (_, _) => { timer.Stop(); Repaint(show, check: true); };
        timer.Start();
    }

    private void Repaint(int show, bool check)
    {
        // A repaint from a superseded show, a hidden tab or a disposed host does nothing.
        if (_disposed || !_shown || show != _showSerial) return;
        try
        {
            AxHost? ax = _ax;
            // Without a created window handle there is nothing to redraw, and reading Handle would
            // create one.
            if (ax is not { IsHandleCreated: true }) return;

            // A hidden window cannot paint, so that case is logged.
            if (check && !NativeMethods.IsWindowVisible(ax.Handle))
                AppLog.Write($"{_tag} shown but its window is hidden, connected={SafeConnectedState()}");
            // Invalidates the control's window and all child windows and paints them at once
            // instead of waiting for the next paint message.
            NativeMethods.RedrawWindow(ax.Handle, IntPtr.Zero, IntPtr.Zero,
                NativeMethods.RDW_INVALIDATE | NativeMethods.RDW_ALLCHILDREN | NativeMethods.RDW_UPDATENOW);
        }
        catch (Exception ex)
        {
            AppLog.Write(_tag + " repaint failed: " + ex.GetType().Name);
        }
    }

    /// <summary>Gives the control keyboard focus while this tab is shown.</summary>
    public void FocusView()
    {
        // Ignored while the tab is hidden or the host is disposed, and before any control exists.
        try { if (!_disposed && _shown && _host.IsVisible) _ax?.Focus(); }
        catch (Exception ex) { AppLog.Write(_tag + " focus failed: " + ex.GetType().Name); }
    }

    public void OnHidden()
    {
        if (_disposed) return;
        _shown = false;
        // Bumping the serial makes a pending focus or backstop repaint from the last show skip
        // itself.
        _showSerial++;
        _host.Visibility = Visibility.Collapsed;
    }

    /// <remarks>
    /// WPF allows the view only one parent, so the old host is removed and disposed and the existing control is handed to
    /// a fresh host in the target panel; the control keeps its connection and its state.
    /// </remarks>
    public void MoveView(System.Windows.Controls.Panel target)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Moving the view must happen on the thread that owns the host and the control.
        _dispatcher.VerifyAccess();
        WinFormsHost old = _host;
        var ax = _ax;
        if (ax is null)
        {
            // The control exists only once connecting begins; without it the host itself can move.
            UnhookLayout();
            (old.Parent as System.Windows.Controls.Panel)?.Children.Remove(old);
            target.Children.Add(old);
            BindLayout();
            return;
        }
        var sw = Stopwatch.StartNew();
        // The new host takes the old visibility, so a hidden tab stays hidden after the move.
        var keepVisibility = old.Visibility;
        UnhookLayout();
        // Detaching the load handlers first keeps the old host's removal from running layout code
        // against it.
        old.Loaded -= OnViewLoaded;
        old.Unloaded -= OnViewUnloaded;
        // The control is detached before the old host is disposed so it is not disposed with it
        // and its session survives.
        old.Child = null;
        (old.Parent as System.Windows.Controls.Panel)?.Children.Remove(old);
        try { old.Dispose(); }
        catch (Exception ex) { AppLog.Write(_tag + " old host dispose failed: " + ex.GetType().Name); }
        // The new host comes with its load handlers; once it loads in the target, BindLayout
        // tracks the new parent and window.
        _host = NewHost(keepVisibility);
        target.Children.Add(_host);
        _host.Child = ax;
        AppLog.Write($"{_tag} moved to another window in {sw.Elapsed.TotalMilliseconds:F1} ms, connected={SafeConnectedState()}");
    }

    /// <summary>
    /// Every host gets the load handlers here; Dispose and MoveView detach them again.
    /// </summary>
    private WinFormsHost NewHost(Visibility visibility)
    {
        var host = new WinFormsHost { Visibility = visibility, Focusable = true };
        host.Loaded += OnViewLoaded;
        host.Unloaded += OnViewUnloaded;
        return host;
    }

    // ---------- connect ----------

    /// <summary>Connects, awaiting either a successful login or the failure of the attempt. The control is created on the
    /// first connect, once the view is in a loaded visual tree.</summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _dispatcher.VerifyAccess();
        ct.ThrowIfCancellationRequested();

        // The wait for the previous session to end is bounded; on expiry the control is destroyed and recreated.
        if (!_idle.Task.IsCompleted)
        {
            // False means the timeout passed; a cancellation of ct throws out of ConnectAsync
            // instead of recreating the control.
            if (!await WaitAsync(_idle.Task, IdleWait, ct))
            {
                AppLog.Write(_tag + " control did not become idle; recreating it");
                DestroyControl();
            }
        }

        // A control that reported a fatal error is replaced rather than reused.
        if (_controlBroken) DestroyControl();

        await EnsureLoadedAsync(ct);
        // The host may have been disposed during the awaits above.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_ocx is null) AttachControl();
        var ocx = _ocx!;

        Configure(ocx);

        // Continuations run asynchronously, so completing it from a control event does not run the
        // rest of ConnectAsync inside that event handler.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingConnect = ready;
        // Per-attempt state is reset before Connect, because this attempt's events can arrive as
        // soon as Connect is called.
        _live = false;
        _loggedIn = false;
        _weDisconnected = false;
        _applied = null;
        // A new serial marks queued drop reports, display retries and Re-Auth waits from the
        // previous attempt as stale.
        _connectionSerial++;
        // The control counts as busy from here until a disconnect, fatal error, cancel or destroy
        // completes this source.
        _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // On cancellation this attempt is cancelled on the UI thread, if still pending; disposing
        // reg when the method ends keeps a later cancellation from acting.
        using var reg = ct.Register(() => OnUiThread(() => CancelPending(ready)));

        try
        {
            AppLog.Write(_tag + " Connect()");
            ocx.Connect();
        }
        catch (Exception ex)
        {
            // The field is cleared only if an event has not already taken it.
            if (_pendingConnect == ready) _pendingConnect = null;
            // No session started, so the next connect does not wait.
            _idle.TrySetResult();
            throw new InvalidOperationException($"Could not start the Remote Desktop connection ({ex.Message})", ex);
        }

        // Completes on OnLoginComplete; faults on a disconnect or fatal error during the
        // handshake; is cancelled by CancelPending or DestroyControl.
        await ready.Task;
    }

    /// <summary>Ends this session's connection without discarding the control, waiting a bounded time for the control to
    /// finish.</summary>
    public async Task DisconnectAsync()
    {
        if (_disposed || _ocx is null) return;

        // A connect still in the handshake is cancelled, which also ends its ConnectAsync with a
        // cancellation.
        if (_pendingConnect is { } tcs)
        {
            CancelPending(tcs);
        }
        else if (SafeConnectedState() != 0)
        {
            // The disconnect is passed to the disconnect mapping as one this host requested.
            _weDisconnected = true;
            try { _ocx.Disconnect(); }
            catch (Exception ex) { AppLog.Write(_tag + " Disconnect() failed: " + ex.GetType().Name); _idle.TrySetResult(); }
        }
        else return;

        // Ends when idle completes or IdleWait passes; a timeout is not reported here, and the
        // next ConnectAsync recreates a control that is still busy.
        await WaitAsync(_idle.Task, IdleWait, CancellationToken.None);
    }

    /// <summary>Cancels the given connect attempt if it is still pending, disconnecting the control when it has started and
    /// otherwise settling the idle wait at once.</summary>
    private void CancelPending(TaskCompletionSource tcs)
    {
        // A stale or already settled attempt is ignored, which makes a second cancel, or a cancel
        // after login, do nothing.
        if (_pendingConnect != tcs) return;
        _pendingConnect = null;
        if (_ocx is not null && SafeConnectedState() != 0)
        {
            _weDisconnected = true;
            try { _ocx.Disconnect(); }
            catch (Exception ex) { AppLog.Write(_tag + " Disconnect() on cancel failed: " + ex.GetType().Name); _idle.TrySetResult(); }
        }
        else _idle.TrySetResult();
        // OnDisconnected later finds no pending attempt and _live still false, so a cancelled
        // attempt is never reported as a drop.
        tcs.TrySetCanceled();
    }

    private void Configure(IMsRdpClient9 c)
    {
        // The credential is read once so username, domain and password all come from the same
        // value.
        var credential = _credential;
        var display = ComputeDisplay();

        c.Server = _connection.Host;

        // A null username becomes empty; a blank domain is sent as empty and any other is trimmed,
        // so " lab " becomes "lab".
        c.UserName = credential.Username ?? "";
        c.Domain = string.IsNullOrWhiteSpace(credential.Domain) ? "" : credential.Domain.Trim();
        c.DesktopWidth = display.Width;
        c.DesktopHeight = display.Height;
        c.ColorDepth = 32;

        IMsRdpClientAdvancedSettings8 advanced = c.AdvancedSettings9;
        advanced.RDPPort = _connection.EffectivePort;
        advanced.EnableCredSspSupport = true;

        advanced.AuthenticationLevel = 2;
        advanced.SmartSizing = false;
        advanced.ContainerHandledFullScreen = 1;
        // Auto-reconnect is allowed here, but the OnAutoReconnecting handler stops it while the
        // tab is hidden.
        advanced.EnableAutoReconnect = true;
        advanced.RedirectClipboard = _connection.Rdp.RedirectClipboard;
        advanced.RedirectDrives = _connection.Rdp.RedirectDrives;
        // The password property is assigned only when a password is present.
        if (credential.Password is not null) advanced.ClearTextPassword = credential.Password;

        c.SecuredSettings3.KeyboardHookMode = 0; // Local: Windows combinations go to this machine.

        // The initial scale factors are set through the extended settings properties.
        try
        {
            // Failure here only loses the initial scale; after login ApplyDisplay sends the scale
            // again because _applied is null.
            var extended = (IMsRdpExtendedSettings)c;
            // Boxed as uint because set_Property takes the value as a VARIANT by reference.
            object desktopScale = display.DesktopScale;
            object deviceScale = display.DeviceScale;
            extended.set_Property("DesktopScaleFactor", ref desktopScale);
            extended.set_Property("DeviceScaleFactor", ref deviceScale);
        }
        catch (Exception ex)
        {
            AppLog.Write($"{_tag} initial scale could not be set: {ex.GetType().Name}");
        }

        AppLog.Write($"{_tag} configured {display.Width}x{display.Height} scale {display.DesktopScale}/{display.DeviceScale} port {_connection.EffectivePort}");
    }

    // ---------- server events ----------

    private void OnLoginComplete()
    {
        AppLog.Write(_tag + " OnLoginComplete");
        // _live is armed only when a pending connect completes, so a login event with no attempt
        // pending sets _loggedIn but does not enable drop reports.
        _loggedIn = true;
        if (_pendingConnect is { } tcs)
        {
            _pendingConnect = null;
            _live = true;
            tcs.TrySetResult();
        }
        // _applied is null after every connect, so the current size and scale are always sent once
        // the session exists.
        SafeApplyDisplay();
    }

    private void OnDisconnected(int discReason)
    {
        // The extended reason is a best effort; 0 is used when the control cannot supply it.
        int extended = 0;
        try
        {
            if (_ocx is not null) extended = (int)_ocx.ExtendedDisconnectReason;
        }
        catch { }

        var reason = RdpDisconnectMapping.Map(discReason, extended, _weDisconnected);
        string? description = null;
        // The control's text description is fetched only for disconnects that map to a reason
        // other than UserRequested.
        if (reason != DropReason.UserRequested)
        {
            try { description = _ocx?.GetErrorDescription((uint)discReason, (uint)extended); }
            catch { }
        }
        string described = RdpDisconnectMapping.Describe(reason, discReason, extended, description);

        AppLog.Write($"{_tag} OnDisconnected discReason=0x{discReason:X} extended={extended} -> {reason}");
        // Session flags are cleared before any caller is woken, so code resuming after the wait
        // sees the ended state.
        _loggedIn = false;
        _weDisconnected = false;
        _applied = null;

        // Idle settles the wait in ConnectAsync/DisconnectAsync.
        _idle.TrySetResult();

        // A disconnect during the handshake fails ConnectAsync instead of raising Dropped; the
        // exception type tells a cancellation, an authentication failure and any other failure
        // apart.
        if (_pendingConnect is { } tcs)
        {
            _pendingConnect = null;
            tcs.TrySetException(reason switch
            {
                DropReason.UserRequested => new OperationCanceledException("The connection attempt was cancelled."),
                DropReason.AuthFailed => new SessionAuthException(described),
                _ => new InvalidOperationException(described),
            });
            return;
        }

        // Only an established session reports a drop; a handshake failure above does not.
        if (_live) ReportDrop(reason);
    }

    private void OnFatalError(int errorCode)
    {
        AppLog.Write($"{_tag} OnFatalError {errorCode}");
        // Marks the control unusable; the next ConnectAsync destroys and recreates it.
        _controlBroken = true;
        _loggedIn = false;
        _idle.TrySetResult();

        if (_pendingConnect is { } tcs)
        {
            _pendingConnect = null;
            tcs.TrySetException(new InvalidOperationException($"The Remote Desktop client failed (error {errorCode})"));
            return;
        }
        // A fatal error in an established session is reported as a transport drop.
        if (_live) ReportDrop(DropReason.Network);
    }

    private void ReportDrop(DropReason reason)
    {
        // Cleared at once, so a second end event for the same session reports nothing.
        _live = false;
        int serial = _connectionSerial;
        // Raised later at Background priority, and skipped if the host was disposed or a new
        // connect began meanwhile, so an old drop never lands on a new session.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (_disposed || serial != _connectionSerial) return;
            try { Dropped?.Invoke(reason); }
            catch (Exception ex) { AppLog.Write(_tag + " Dropped handler failed: " + AppLog.Describe(ex)); }
        });
    }

    // ---------- sizing ----------

    private RdpDisplay ComputeDisplay()
    {
        // Measures the parent the view is laid out in, falling back to the host itself before
        // layout binding.
        FrameworkElement? measured = _sizeSource ?? _host;
        double width = measured.ActualWidth;
        double height = measured.ActualHeight;
        // Before layout the sizes are zero; the window size is used instead, and 1024x768 when
        // there is no window either.
        if (width < 1 || height < 1)
        {
            width = _window?.ActualWidth ?? 1024;
            height = _window?.ActualHeight ?? 768;
        }
        // Only the horizontal DPI scale is used, for example 1.5 on a 144 DPI display.
        double dpi = VisualTreeHelper.GetDpi(measured).DpiScaleX;
        return RdpDisplayMath.Compute(width, height, dpi);
    }

    private void SafeApplyDisplay()
    {
        try { ApplyDisplay(); }
        catch (Exception ex)
        {
            AppLog.Write($"{_tag} display update failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
            // A failed update is retried once, later, on a timer.
            ScheduleDisplayRetry();
        }
    }

    /// <summary>Retries a failed display update once, a little later, unless the connection has changed since.</summary>
    private void ScheduleDisplayRetry()
    {
        // Only one retry is ever pending; failures while it waits schedule nothing more.
        if (_displayRetryPending || _disposed) return;
        _displayRetryPending = true;
        int serial = _connectionSerial;
        var timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = TimeSpan.FromMilliseconds(1500) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _displayRetryPending = false;
            // A retry that belongs to an earlier connection is dropped.
            if (_disposed || serial != _connectionSerial) return;
            // A failed retry is only logged and schedules no further retry.
            try { ApplyDisplay(); }
            catch (Exception ex) { AppLog.Write($"{_tag} display update retry failed: {ex.GetType().Name} 0x{ex.HResult:X8}"); }
        };
        timer.Start();
    }

    private void ApplyDisplay()
    {
        // Nothing is sent before login or without a control; OnLoginComplete calls back here once
        // the session exists.
        if (_disposed || !_loggedIn || _ocx is null) return;
        var display = ComputeDisplay();
        // Skips the COM call when the computed display equals the last one sent, so size events
        // without a real change cost nothing.
        if (display == _applied) return;

        // The same width and height are passed for both size pairs, with the desktop and device
        // scale last.
        _ocx.UpdateSessionDisplaySettings(
            (uint)display.Width, (uint)display.Height,
            (uint)display.Width, (uint)display.Height,
            0, display.DesktopScale, display.DeviceScale);
        // Recorded only after the call succeeds, so after a failure the retry sends the display
        // again.
        _applied = display;
        AppLog.Write($"{_tag} display {display.Width}x{display.Height} scale {display.DesktopScale}/{display.DeviceScale}");
    }

    // ---------- layout tracking ----------

    /// <remarks>
    /// The size tracking binds on load rather than at creation: the view can be moved to another panel or window, and a
    /// binding made once would keep tracking the old container.
    /// </remarks>
    private void OnViewLoaded(object sender, RoutedEventArgs e) => BindLayout();

    /// <summary>
    /// Unhooks first, so repeated loads never subscribe twice. It tracks the direct visual parent
    /// and the owning window, and when already logged in it asks for a debounced update because the
    /// new container may differ in size or DPI.
    /// </summary>
    private void BindLayout()
    {
        UnhookLayout();
        if (_disposed) return;
        _sizeSource = VisualTreeHelper.GetParent(_host) as FrameworkElement;
        if (_sizeSource is not null) _sizeSource.SizeChanged += OnSizeSourceChanged;
        _window = Window.GetWindow(_host);
        if (_window is not null) _window.DpiChanged += OnDpiChanged;
        if (_loggedIn) _displayDebouncer.Trigger();
    }

    private void OnViewUnloaded(object sender, RoutedEventArgs e)
    {
        // Released only when the view has really left its presentation source; OnViewLoaded binds again.
        if (PresentationSource.FromVisual(_host) is null) UnhookLayout();
    }

    private void UnhookLayout()
    {
        // Safe to call when nothing is bound; both fields end null.
        if (_sizeSource is not null) _sizeSource.SizeChanged -= OnSizeSourceChanged;
        if (_window is not null) _window.DpiChanged -= OnDpiChanged;
        _sizeSource = null;
        _window = null;
    }

    /// <summary>
    /// Both paths only trigger the debouncer, so a resize and a DPI change close together send a
    /// single update.
    /// </summary>
    private void OnSizeSourceChanged(object sender, SizeChangedEventArgs e) => _displayDebouncer.Trigger();
    private void OnDpiChanged(object sender, DpiChangedEventArgs e) => _displayDebouncer.Trigger();
    /// <summary>
    /// Waits for the host's Loaded when it is not yet in a loaded tree. The handler is removed
    /// whether the wait completes or is cancelled, and a cancellation surfaces as a
    /// TaskCanceledException from ConnectAsync.
    /// </summary>
    private async Task EnsureLoadedAsync(CancellationToken ct)
    {
        if (!_host.IsLoaded)
        {
            // The control can only be created once its view is in a loaded visual tree.
            var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            RoutedEventHandler handler = (_, _) => loaded.TrySetResult();
            _host.Loaded += handler;
            try { using (ct.Register(() => loaded.TrySetCanceled(ct))) await loaded.Task; }
            finally { _host.Loaded -= handler; }
        }

        if (_ocx is null)
        {
            // Yields once to the dispatcher before the control is created.
            await _dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Loaded);
            // A cancellation during that yield stops before any control is created.
            ct.ThrowIfCancellationRequested();
        }
    }

    // ---------- control lifetime ----------

    private void AttachControl()
    {
        // Each class is tried from newest to oldest; the first that creates, initializes and gives
        // an IMsRdpClient9 is kept.
        foreach (var cls in ClientClasses)
        {
            AxHost? ax = null;
            try
            {
                ax = (AxHost)Activator.CreateInstance(cls)!;

                ((ISupportInitialize)ax).BeginInit();
                ax.Dock = System.Windows.Forms.DockStyle.Fill;

                // The wrapper is placed in the host between BeginInit and EndInit, and
                // CreateControl creates its window before GetOcx is read.
                _host.Child = ax;
                ((ISupportInitialize)ax).EndInit();
                ax.CreateControl();

                // The cast throws if this control version lacks IMsRdpClient9, which moves on to
                // the next class.
                _ocx = (IMsRdpClient9)(ax.GetOcx() ?? throw new InvalidOperationException("GetOcx() returned null"));
                _ax = ax;
                // Events are hooked only after success, so a failed class leaves no handlers
                // behind.
                HookEvents(ax);
                _controlBroken = false;
                AppLog.Write(_tag + " client class " + cls.Name);
                return;
            }
            catch (Exception ex)
            {
                AppLog.Write($"{_tag} client class {cls.Name} failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
                // Undoes any partial attach so the next class starts from an empty host.
                _ocx = null;
                try { _host.Child = null; }
                catch { }
                try { (ax as System.ComponentModel.Component)?.Dispose(); }
                catch { }
            }
        }

        // Reached only when every class failed.
        throw new InvalidOperationException(
            "The Windows Remote Desktop client (mstscax.dll) could not be loaded.");
    }

    private void HookEvents(AxHost ax)
    {
        // Events are found by name on the concrete wrapper type, so one path serves every client
        // class; a missing event is logged and skipped.
        var t = ax.GetType();
        // Every handler runs through Guard, so an exception or a disposed host never reaches the
        // control.
        Hook("OnLoginComplete", new EventHandler((_, _) => Guard(OnLoginComplete)));
        Hook("OnDisconnected", new IMsTscAxEvents_OnDisconnectedEventHandler((_, e) => Guard(() => OnDisconnected(e.discReason))));
        Hook("OnFatalError", new IMsTscAxEvents_OnFatalErrorEventHandler((_, e) => Guard(() => OnFatalError(e.errorCode))));
        Hook("OnLogonError", new IMsTscAxEvents_OnLogonErrorEventHandler((_, e) => Guard(() => AppLog.Write($"{_tag} OnLogonError {e.lError}"))));
        Hook("OnFocusReleased", new IMsTscAxEvents_OnFocusReleasedEventHandler((_, e) => Guard(() =>
        {
            AppLog.Write($"RDP OnFocusReleased dir={e.iDirection} ({_tag})");
            FocusReleased?.Invoke(e.iDirection);
        })));

        // Auto-reconnect is stopped while the tab is hidden.
        Hook("OnAutoReconnecting", new IMsTscAxEvents_OnAutoReconnectingEventHandler((_, e) => Guard(() =>
        {
            // While the tab is shown, the continue status is left as the control set it.
            if (_shown) return;
            e.pArcContinueStatus = AutoReconnectContinueState.autoReconnectContinueStop;
            AppLog.Write(_tag + " auto-reconnect stopped: tab is hidden");
        })));
        Hook("OnAutoReconnecting2", new IMsTscAxEvents_OnAutoReconnecting2EventHandler((_, e) => Guard(() =>
            AppLog.Write($"{_tag} OnAutoReconnecting2 reason={e.disconnectReason} attempt={e.attemptCount}/{e.maxAttemptCount}"))));

        // After an auto-reconnect the size and scale are sent again.
        Hook("OnAutoReconnected", new EventHandler((_, _) => Guard(() =>
        {
            AppLog.Write(_tag + " OnAutoReconnected");
            // Clearing _applied forces the display to be resent even when it matches the last
            // value.
            _applied = null;
            SafeApplyDisplay();
        })));

        void Hook(string name, Delegate handler)
        {
            // Each found event and its delegate are recorded so DestroyControl can remove them.
            var eventInfo = t.GetEvent(name);
            if (eventInfo is null)
            {
                AppLog.Write($"{_tag} event {name} missing on {t.Name}");
                return;
            }
            eventInfo.AddEventHandler(ax, handler);
            _hooks.Add((eventInfo, handler));
        }
    }

    /// <summary>Runs an event handler unless this host is disposed, logging a failure instead of letting it escape.</summary>
    private void Guard(Action a)
    {
        // After disposal, events still arriving from the control are ignored.
        if (_disposed) return;
        try { a(); }
        catch (Exception ex) { AppLog.Write(_tag + " event handler failed: " + AppLog.Describe(ex)); }
    }

    private void DestroyControl()
    {
        var ax = _ax;
        if (ax is not null)
        {
            // Handlers come off first, so nothing the control raises during teardown reaches this
            // host.
            foreach (var (eventInfo, handler) in _hooks)
            {
                try { eventInfo.RemoveEventHandler(ax, handler); }
                catch { }
            }
        }
        _hooks.Clear();

        // A pending connect is cancelled so its ConnectAsync ends instead of waiting on a control
        // that is going away.
        if (_pendingConnect is { } pending)
        {
            _pendingConnect = null;
            pending.TrySetCanceled();
        }

        if (_ocx is not null && SafeConnectedState() != 0)
        {
            _weDisconnected = true;
            try { _ocx.Disconnect(); }
            catch { }
        }
        // Flags and the idle wait are settled here, since the removed handlers will not see the
        // control's end events.
        _live = false;
        _loggedIn = false;
        _idle.TrySetResult();

        _ocx = null;
        _ax = null;
        // Detaching and disposing are each guarded, so a failure in one still leaves the fields
        // cleared.
        try { _host.Child = null; }
        catch { }
        try { (ax as System.ComponentModel.Component)?.Dispose(); }
        catch (Exception ex) { AppLog.Write(_tag + " control dispose failed: " + ex.GetType().Name); }
    }

    /// <summary>
    /// No control, or any COM failure, reads as 0, so callers treat a broken control as having no
    /// session to end.
    /// </summary>
    private short SafeConnectedState()
    {
        try { return _ocx?.Connected ?? 0; }
        catch { return 0; }
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        // The debouncer stops first so no display update is scheduled during teardown.
        _displayDebouncer.Dispose();
        UnhookLayout();
        _host.Loaded -= OnViewLoaded;
        _host.Unloaded -= OnViewUnloaded;

        // _disposed is set after the control is gone, so events raised while it is torn down are still handled.
        DestroyControl();
        _disposed = true;
        try { _host.Dispose(); }
        catch (Exception ex) { AppLog.Write(_tag + " host dispose failed: " + ex.GetType().Name); }
    }

    // ---------- threading ----------

    private void OnUiThread(Action a)
    {
        // The control's scripting surface is UI-thread-affine; a cancellation callback may not run there.
        if (_dispatcher.CheckAccess()) a();
        else _dispatcher.BeginInvoke(a);
    }

    /// <summary>
    /// True when task finished first, false when the timeout passed. A cancelled ct ends the delay
    /// early and then throws, so a cancellation is never taken for a timeout.
    /// </summary>
    private static async Task<bool> WaitAsync(Task task, TimeSpan timeout, CancellationToken ct)
    {
        var completed = await Task.WhenAny(task, Task.Delay(timeout, ct));
        ct.ThrowIfCancellationRequested();
        return completed == task;
    }

    /// <summary>
    /// A completed source, used as the initial idle state.
    /// </summary>
    private static TaskCompletionSource CompletedSource()
    {
        var tcs = new TaskCompletionSource();
        tcs.SetResult();
        return tcs;
    }

    /// <summary>
    /// Outcome of TypePasswordAsync; only Sent means every key group was passed to the control.
    /// </summary>
    public enum ReAuthResult
    {
        Sent = 0,
        NotReady = 1,
        Busy = 2,
        Untypeable = 3,
        Failed = 4,
    }

    // ---------- COM interop ----------

    /// <summary>The control's SendKeys entry point, reached through its slot in the interface.</summary>
    [ComImport]
    [Guid("2F079C4C-87B2-4AFD-97AB-20CDB43038AE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IRdpSendKeys
    {
        /// <summary>
        /// The eleven placeholders keep SendKeys at its position in the vtable. An IUnknown COM
        /// interface is called by declaration order, so they must not be removed or reordered, and
        /// none is ever called.
        /// </summary>
        void Slot01();
        void Slot02();
        void Slot03();
        void Slot04();
        void Slot05();
        void Slot06();
        void Slot07();
        void Slot08();
        void Slot09();
        void Slot10();
        void Slot11();
        /// <summary>
        /// numKeys gives the length of both arrays, and the key-up flags are marshalled as
        /// VARIANT_BOOL.
        /// </summary>
        void SendKeys(int numKeys, [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.VariantBool, SizeParamIndex = 0)] bool[] pbArrayKeyUp, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] plKeyData);
    }

    private static class NativeMethods
    {
        /// <summary>
        /// Win32 RedrawWindow flags, combined in Repaint.
        /// </summary>
        public const uint RDW_INVALIDATE = 0x0001;
        public const uint RDW_ALLCHILDREN = 0x0080;
        public const uint RDW_UPDATENOW = 0x0100;

        [DllImport("user32.dll")]
        public static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);
    }
}
