/*
 * Mirrors a SessionController's state into the properties a session tab binds to: status text,
 * detail, action label, colour and whether a retry countdown runs. The controller's StateChanged
 * event drives OnControllerStateChanged, which stores the state and then calls UpdateStatus and
 * SyncHostVisibility. Tab activation reaches the same two methods through ActiveChanged. The host
 * is attached only while the tab is active, the window is shown and the session is open, or a
 * local child has ended on its own. Commands pass through to the shell, and each one's
 * availability is re-evaluated whenever State changes.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DirtyTS.Core.Local;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Sessions;
using DirtyTS.Core.Tree;
using DirtyTS.Sessions;

namespace DirtyTS.ViewModels;

/// <summary>
/// A session tab. State pass-throughs, reconnect coordination, and host visibility routing.
/// </summary>
public sealed partial class TabViewModel : TabItem
{
    // Reconnecting-countdown refresh.
    private readonly DispatcherTimer _countdown;

    // Injected time source — backoff/countdown math must not call DateTimeOffset.UtcNow directly.
    private readonly TimeProvider _time;

    // The node's static tooltip. OnControllerStateChanged prefixes a local child's exit text to it
    // when the child ended on its own.
    private readonly string _nodeTip;

    /// <summary>
    /// The last visibility call made on the host, so OnShown and OnHidden fire only on a transition
    /// and never twice in a row from SyncHostVisibility.
    /// </summary>
    private bool _hostShown;
    /// <summary>
    /// Makes Dispose run its teardown once; later calls return at once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// These status properties are always rewritten together by UpdateStatus, so bindings never mix
    /// values from two states.
    /// </summary>
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string? _statusDetail;
    [ObservableProperty] private bool _showStatus;
    [ObservableProperty] private string? _actionText;
    [ObservableProperty] private Brush? _stateBrush;
    [ObservableProperty] private bool _hasDetail;
    [ObservableProperty] private bool _hasAction;
    [ObservableProperty] private bool _statusIsError;

    public TabViewModel(ShellViewModel shell, Connection connection, SessionController controller, ISessionHost host,
                        ResolvedCredential credential, Brush? bandBrush, TimeProvider time)
        : base(shell)
    {
        _time = time;
        Connection = connection;
        Controller = controller;
        Host = host;
        Credential = credential;
        BandBrush = bandBrush;
        // A blank name falls back to Target, such as a serial port name or a host;
        // SetDuplicateNumber later appends to whichever was chosen.
        Title = string.IsNullOrWhiteSpace(connection.Name) ? Target : connection.Name;
        _nodeTip = NodeTip.Build(connection);
        ToolTip = _nodeTip;

        (Icon, IconBrush) = connection.Type switch
        {
            ConnectionType.Ssh => (Res<Geometry>("SshIcon"), Res<Brush>("SshBadgeBrush")),
            ConnectionType.Serial => (Res<Geometry>("SerialIcon"), Res<Brush>("SerialBadgeBrush")),
            ConnectionType.Local => (Res<Geometry>("LocalIcon"), Res<Brush>("LocalBadgeBrush")),
            _ => (Res<Geometry>("RdpIcon"), Res<Brush>("RdpBadgeBrush")),
        };

        // The timer is created stopped; only UpdateStatus starts it. A one-second tick is enough
        // because the countdown shows whole seconds.
        _countdown = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _countdown.Tick += (_, _) => UpdateStatus();
        // Writing the backing field seeds the state without raising change or CanExecute
        // notifications during construction.
        _state = controller.State;
        controller.StateChanged += OnControllerStateChanged;
        UpdateStatus();
    }

    public override Guid NodeId => Connection.Id;
    public override FrameworkElement View => Host.View;
    public override bool HasState => true;

    internal bool AwaitingCredentials { get; set; }

    public Connection Connection { get; internal set; }
    public SessionController Controller { get; }
    public ISessionHost Host { get; }
    public ResolvedCredential? Credential { get; set; }
    internal PromptedCredential? Prompted { get; set; }
    /// <summary>The (family,size) actually given to the host's terminal control at creation.</summary> 
    internal (string Family, short Size)? AppliedFont { get; set; }

    /// <summary>Host font points added by the per-tab zoom.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ResetZoomCommand)), NotifyPropertyChangedFor(nameof(IsZoomed))]
    private int _zoomDelta;
    public bool IsZoomed => ZoomDelta != 0;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendBreakCommand)),
     NotifyCanExecuteChangedFor(nameof(DisconnectCommand)),
     NotifyCanExecuteChangedFor(nameof(ReconnectCommand)),
     NotifyCanExecuteChangedFor(nameof(ReAuthCommand))]
    private SessionState _state;

    public override bool IsTerminal => ConnectionTypes.IsTerminal(Connection.Type);
    public override bool IsSerial => Host is SerialSessionHost;
    // A serial line is point-to-point, so there's nothing to duplicate.
    public override bool CanDuplicate => Connection.Type != ConnectionType.Serial;
    public override bool IsRdp => Host is RdpSessionHost;

    /// <summary>A local session's reconnect button reads as running it again from scratch, not resuming a link.</summary>
    public override string ReconnectHeader => Host is LocalSessionHost ? "Restart" : "Reconnect";

    /// <summary>
    /// Appends to the current title, e.g. "web" with n = 2 becomes "web (2)"; a second call would
    /// append again.
    /// </summary>
    internal void SetDuplicateNumber(int n) => Title = $"{Title} ({n})";

    private string Target => Connection.Type switch
    {
        ConnectionType.Serial => Connection.Serial.PortName,
        // A local tab's title stays a short label rather than the full command line.
        ConnectionType.Local => LocalText.Short(Connection.Local.CommandLine),
        _ => Connection.Host,
    };

    protected override void ActiveChanged()
    {
        UpdateStatus();
        SyncHostVisibility();
    }

    [RelayCommand(CanExecute = nameof(CanReconnect))]
    private async Task Reconnect()
    {
        // An inactive tab is activated first so the user sees what the retry opens. A tab that was not
        // connected or resting may start its own dial on activation; if its state changed, that dial
        // supersedes this reconnect.
        if (!IsActive)
        {
            var before = State;
            Shell.Activate(this);
            // Example: a NotConnected tab whose activation starts a dial moves to Connecting, so this
            // returns. A Failed or Disconnected tab always goes on to reconnect.
            if (before is SessionState.NotConnected or SessionState.Resting && State != before) return;
        }
        await Shell.ReconnectAsync(this);
    }

    [RelayCommand(CanExecute = nameof(CanDisconnect))]
    private Task Disconnect() => Shell.DisconnectAsync(this);

    /// <summary>
    /// Only Closed blocks reconnect; Failed, Disconnected, NotConnected and even Connected allow it.
    /// </summary>
    private bool CanReconnect() => State != SessionState.Closed;
    private bool CanDisconnect() => State is SessionState.Connecting or SessionState.Connected or SessionState.Resting or SessionState.Reconnecting;
    [RelayCommand]
    private void Duplicate() => Shell.Duplicate(this);

    [RelayCommand(CanExecute = nameof(CanReAuth))]
    private async Task ReAuth()
    {
        // Activation comes first, so the re-authentication runs against the visible tab.
        if (!IsActive) Shell.Activate(this);
        await Shell.ReAuthAsync(this);
    }

    private bool CanReAuth() => Host is RdpSessionHost && State == SessionState.Connected;

    [RelayCommand(CanExecute = nameof(CanSendBreak))]
    private void SendBreak() => (Host as SerialSessionHost)?.SendBreak();
    [RelayCommand(CanExecute = nameof(IsZoomed))]
    private void ResetZoom() => Shell.ResetZoom(this);
    private bool CanSendBreak() => Host is SerialSessionHost && State == SessionState.Connected;
    private void OnControllerStateChanged(SessionState s)
    {
        // Setting State re-evaluates CanExecute for SendBreak, Disconnect, Reconnect and ReAuth.
        State = s;
        // A local child that ended on its own: its exit text leads the tab's tooltip.
        EndedInTerminal = Host is LocalSessionHost && s == SessionState.Failed && Controller.LastFailureWasRemoteEnd;
        // Example: exit text "Exited with code 1" gives the tooltip "Exited with code 1", a
        // newline, then the node tooltip. Any other state restores the plain node tooltip.
        ToolTip = EndedInTerminal && Host is LocalSessionHost l && l.ExitText is { } exit ? $"{exit}\n{_nodeTip}" : _nodeTip;
        UpdateStatus();
        SyncHostVisibility();
    }

    /// <summary>Open & active & window shown, and actually connected → host attached; otherwise dormant.</summary>
    internal void SyncHostVisibility()
    {
        // A local child that ended on its own keeps its host attached.
        var show = IsActive && WindowShown && (State == SessionState.Connected || EndedInTerminal);
        // Repeated calls with an unchanged outcome are no-ops, so this is safe to call from
        // activation, state changes and window events alike.
        if (show == _hostShown) return;
        _hostShown = show;
        if (show) Host.OnShown(); else Host.OnHidden();
    }

    internal override void SyncViewVisibility() => SyncHostVisibility();
    internal override void FocusContent() => Host.FocusView();

    /// <summary>Called when the window is actually closing.</summary>
    internal void ForceHide()
    {
        // Unlike SyncHostVisibility this calls OnHidden even if already hidden. Clearing
        // _hostShown means a later sync that wants the host shown will call OnShown again.
        _hostShown = false;
        Host.OnHidden();
    }

    private void UpdateStatus()
    {
        var c = Controller;
        string? action = null, detail = null;
        var isError = false;
        // A local tab starts and restarts its command rather than connecting and reconnecting.
        var local = Host is LocalSessionHost;
        // Read the state once so the status text and its details describe the same state.
        var state = c.State;
        string status;
        switch (state)
        {
            case SessionState.NotConnected:
                status = "Not connected";
                action = "Connect";
                break;
            case SessionState.Connecting:
                status = local ? "Starting " + Target + "…" : "Connecting to " + Target + "…";
                break;
            case SessionState.Resting:
                status = "Resting";
                detail = "The session will reconnect when this tab is shown.";
                action = "Connect";
                break;
            case SessionState.Reconnecting:
                status = c.NextAttemptAt is { } at
                    ? $"Reconnecting in {Math.Max(1, (int)Math.Ceiling((at - _time.GetUtcNow()).TotalSeconds))}s" : "Reconnecting…";
                detail = c.LastError;
                break;
            case SessionState.Failed:
                // FailureStatus fills action, detail and isError through ref, so the Failed case
                // sets all four outputs in one call.
                status = FailureStatus(local, ref action, ref detail, ref isError);
                break;
            case SessionState.Disconnected:
                status = "Disconnected";
                action = local ? "Restart" : "Reconnect";
                break;
            case SessionState.Closed:
                status = "Closed";
                break;
            default:
                status = "";
                break;
        }
        StatusText = status;
        StatusDetail = detail;
        ActionText = action;
        HasDetail = !string.IsNullOrEmpty(detail);
        HasAction = action != null;
        StatusIsError = isError;
        // The overlay shows only on the active tab, and never while the session is open or a local
        // child's ended output is left on screen.
        ShowStatus = IsActive && c.State != SessionState.Connected && !EndedInTerminal;
        StateBrush = c.State switch
        {
            SessionState.Connected => Res<Brush>("OpenDotBrush"),
            SessionState.Connecting or SessionState.Reconnecting => Res<Brush>("WarningBrush"),
            SessionState.Failed => Res<Brush>("ErrorBrush"),
            _ => Res<Brush>("MutedTextBrush"),
        };
        // The countdown ticks only on the active tab with a scheduled attempt. The switch below
        // starts or stops the timer only when that differs from its current state.
        var countingDown = c.State == SessionState.Reconnecting && c.NextAttemptAt is not null && IsActive;
        switch (countingDown)
        {
            case true when !_countdown.IsEnabled: _countdown.Start(); break;
            case false when _countdown.IsEnabled: _countdown.Stop(); break;
        }
    }

    /// <summary>Failed state: a changed SSH host key is refused with an explanation; otherwise the ending or the error, with a retry action.</summary>
    private string FailureStatus(bool local, ref string? action, ref string? detail, ref bool isError)
    {
        // A changed host key takes precedence over both a remote end and a generic error, and it
        // is the only failure flagged as an error.
        if (Host is SshSessionHost ssh && ssh.HostKeyMismatch is { } mismatch)
        {
            // The default SSH port is left out of the text: "srv" for port 22, "srv:2222"
            // otherwise.
            detail = $"{(mismatch.Port == 22 ? mismatch.Host : $"{mismatch.Host}:{mismatch.Port}")} presented a different host key than the one you trusted.\n\n"
                + $"Trusted:    {mismatch.TrustedKeyType}  {mismatch.TrustedFingerprint}\n"
                + $"Presented:  {mismatch.PresentedKeyType}  {mismatch.PresentedFingerprint}\n\n"
                + "Someone may be intercepting the connection. If you know the server's key really changed (for example, it was reinstalled), right-click the connection in the tree, choose \"Forget host key\", then reconnect.";
            action = "Reconnect";
            isError = true;
            return "Host key changed: connection refused";
        }
        // Every other failure offers a retry, labelled Restart for local tabs.
        action = local ? "Restart" : "Reconnect";
        if (Controller.LastFailureWasRemoteEnd)
            return (Host as LocalSessionHost)?.ExitText ?? "Session ended";
        // A missing error message reads "Failed: unknown error".
        return "Failed: " + (Controller.LastError ?? "unknown error");
    }

    /// <summary>Resource lookup that tolerates headless unit-test runs (no Application.Current).</summary>
    private static T? Res<T>(string key) where T : class => Application.Current?.TryFindResource(key) as T;

    public override void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The timer stops first, so no further tick calls UpdateStatus against a disposed
        // controller.
        _countdown.Stop();
        // Unsubscribing before disposing the controller keeps any state change raised during its
        // teardown from reaching this tab.
        Controller.StateChanged -= OnControllerStateChanged;
        Controller.Dispose();
        Host.Dispose();
    }
}
