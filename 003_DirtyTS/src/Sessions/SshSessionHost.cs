/*
 * Runs one SSH terminal tab. It unlocks a private key, prompting for a passphrase on the UI thread
 * when needed, then opens an SshClient and a shell stream on a background task and moves bytes
 * between that shell and the terminal view. Each connect attempt gets its own Link, which owns the
 * cancellation token, the connect watchdog, the client, the shell, the auth methods and the key,
 * so callbacks from an older attempt only touch that attempt. SSH.NET callbacks and the reader
 * thread marshal back through the dispatcher captured at construction. Failures are sorted into
 * cancellations, refusals, auth errors and timeouts, and a dropped live session raises Dropped
 * only while its link is still the current one.
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Sessions;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Ssh;
using DirtyTS.Core.Terminal;
using DirtyTS.Diagnostics;
using DirtyTS.ViewModels;
using DirtyTS.Views;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Net.Sockets;
using System.Threading.Channels;
using WinDispatcher = System.Windows.Threading.Dispatcher;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Window = System.Windows.Window;

namespace DirtyTS.Sessions;

/// <summary>
/// An SSH tab, hosted in the main window. Renders into a
/// <see cref="TerminalControlView"/> and drives an SSH.NET
/// <see cref="SshClient"/> with a <see cref="Renci.SshNet.ShellStream"/>.
///
/// The PTY's window size is the widget's logical grid, never a pixel
/// count.
///
/// The shell stream is read on one dedicated thread and written by one
/// writer task, which is fed through a <see cref="Channel{T}"/>; nothing
/// else in the program touches it.
///
/// Teardown order, for a disconnect on a connection that is up:
///   1. Close the outbox and cancel (<see cref="Link.Teardown"/>).
///   2. On a background task, dispose the stream, then the client.
///   3. The reader's blocked <c>Read</c> returns 0 or throws; it sees
///      <see cref="Link.Closing"/> and exits without reporting a drop.
/// </summary>
public sealed class SshSessionHost : ISessionHost
{
    /// <summary>SSH-2 channel buffer, and the size of one read.</summary>
    private const int ShellBufferSize = 1 << 16;
    /// <summary>How long SSH.NET waits on a single request.</summary>
    private static readonly TimeSpan SshWaitTimeout = TimeSpan.FromMinutes(3);

    /// <summary>Keepalive catches half-open links; cheap on a LAN.</summary>
    private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Upper bound on how long a connect or disconnect waits for an earlier link's background
    /// teardown; after that the caller moves on while disposal keeps running.
    /// </summary>
    private static readonly TimeSpan TeardownWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// No server answering inside this long counts as a timeout. A TCP
    /// connection to a host that drops packets otherwise sits for roughly
    /// two minutes.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Not readonly because UpdateConnection swaps it, and the host-key callback also reads it from
    /// SSH.NET's thread during the key exchange.
    /// </summary>
    private Connection _connection;
    /// <summary>
    /// LoadKeyAsync reads the key path from this field, and ConnectAsync copies it into a local
    /// before the background connect, so an UpdateCredential during a handshake only affects the
    /// next attempt.
    /// </summary>
    private ResolvedCredential _credential;
    /// <summary>The secret that unlocked <c>_credential.KeyPath</c>.
    /// Kept apart from the credential so a reconnect can reuse it.</summary>
    private string? _keyPassphrase;
    private readonly KnownHostsStore _knownHosts;
    /// <summary>
    /// Called with the connection id and a passphrase the user asked to remember; its bool result
    /// is ignored.
    /// </summary>
    private readonly Func<Guid, string, bool> _saveKeyPassphrase;
    private readonly TerminalControlView _view;
    private readonly WinDispatcher _dispatcher;
    /// <summary>
    /// Log prefix made of "ssh:" plus the first eight hex digits of the connection id; it also
    /// names the view and the reader thread.
    /// </summary>
    private readonly string _tag;

    /// <summary>
    /// The current attempt or live session, null when idle; code compares it by reference so late
    /// callbacks from a replaced link do nothing.
    /// </summary>
    private Link? _link;
    /// <summary>
    /// Incremented on every connect, so the first Link gets serial 1.
    /// </summary>
    private int _serial;
    /// <summary>
    /// True once any connect has succeeded; every later successful connect then resets the
    /// terminal's remote state.
    /// </summary>
    private bool _hadConnection;
    /// <summary>
    /// Tracks OnShown and OnHidden so deferred focus only lands while the tab is visible.
    /// </summary>
    private bool _shown;
    private bool _disposed;

    public SshSessionHost(Connection connection, ResolvedCredential credential, KnownHostsStore knownHosts,
        Func<Guid, string, bool> saveKeyPassphrase)
    {
        _connection = connection;
        _credential = credential;
        _keyPassphrase = credential.KeyPassphrase;
        _knownHosts = knownHosts;
        _saveKeyPassphrase = saveKeyPassphrase;
        // Guid "N" format is 32 hex digits with no dashes, and [..8] keeps the first eight: an id
        // starting 3f2a91c0 gives the tag ssh:3f2a91c0.
        _tag = "ssh:" + connection.Id.ToString("N")[..8];
        // Captured so work from SSH.NET and reader threads can be marshalled back, which means the
        // constructor must run on the UI thread.
        _dispatcher = WinDispatcher.CurrentDispatcher;

        // These four subscriptions are undone in the same set in Dispose.
        _view = new TerminalControlView(_tag);
        _view.Input += OnInput;
        _view.SizeChanged += OnViewSizeChanged;
        _view.FocusReleased += OnFocusReleased;
        _view.ZoomRequested += OnZoomRequested;
    }

    // ------------------------------------------------------------------
    // Presentation
    // ------------------------------------------------------------------

    public System.Windows.FrameworkElement View => _view.Element;

    /// <summary>
    /// Re-homes this tab into another container without disposing any live
    /// state: the session and the terminal survive. Runs on the UI thread.
    /// </summary>
    public void MoveView(System.Windows.Controls.Panel target)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _dispatcher.VerifyAccess();

        // The element is detached from its old panel first because a WPF element can have only one
        // logical parent, and adding it to target while still attached would throw.
        var element = _view.Element;
        (element.Parent as System.Windows.Controls.Panel)?.Children.Remove(element);
        target.Children.Add(element);
        // Lets the view react to its new parent; the connection itself is untouched.
        _view.OnMoved();
    }

    public event Action<DropReason>? Dropped;
    public event Action<int>? FocusReleased;
    public event Action<int>? ZoomRequested;
    /// <summary>Set when the last <see cref="ConnectAsync"/> failed because
    /// the server's key did not match the saved one; cleared at the start
    /// of each connect.</summary>
    public HostKeyMismatchInfo? HostKeyMismatch { get; private set; }

    /// <summary>
    /// Replaces the credential used at the next connect. A passphrase it
    /// carries replaces the remembered one.
    /// </summary>
    public void UpdateCredential(ResolvedCredential credential)
    {
        _credential = credential;
        if (credential.KeyPassphrase is not null)
        {
            _keyPassphrase = credential.KeyPassphrase;
        }
    }

    /// <summary>
    /// The connection edited while this tab is open. <see cref="_connection"/>
    /// is only <i>read</i> at connect time (host, port, the id the key
    /// passphrase is saved under), so this takes effect at the next connect.
    /// The font is applied through <see cref="UpdateFont"/>.
    /// </summary>
    public void UpdateConnection(Connection connection) => _connection = connection;
    /// <summary>
    /// The size passes through TerminalFonts.WholePoints before it reaches the view.
    /// </summary>
    public void UpdateFont(string family, double size) => _view.SetFont(family, TerminalFonts.WholePoints(size));

    /// <summary>
    /// Prompts show the connection's name, and fall back to the host when the name is blank or
    /// whitespace.
    /// </summary>
    private string DisplayName => string.IsNullOrWhiteSpace(_connection.Name) ? _connection.Host : _connection.Name;

    public void OnShown()
    {
        if (_disposed) return;
        _shown = true;
        _view.SetRendering(true);
        // Behind layout, so the host is measured before focus moves into it.
        _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // Both flags are checked again because the tab may be hidden or disposed before this
            // queued callback runs.
            if (!_disposed && _shown) _view.FocusTerminal();
        });
    }

    /// <summary>Moves keyboard focus into the terminal, only while the tab is shown.</summary>
    public void FocusView()
    {
        if (!_disposed && _shown) _view.FocusTerminal();
    }

    public void OnHidden()
    {
        if (_disposed) return;
        _shown = false;
        // Only rendering stops; the session keeps running and the reader keeps writing into the
        // view.
        _view.SetRendering(false);
    }

    // ------------------------------------------------------------------
    // Connect / disconnect
    // ------------------------------------------------------------------

    public async Task ConnectAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _dispatcher.VerifyAccess();
        ct.ThrowIfCancellationRequested();

        // Cleared first so a mismatch from an earlier attempt is never reported for this one.
        HostKeyMismatch = null;

        // A previous session must be gone before one is made.
        var prior = _link;
        if (prior is not null)
        {
            _link = null;
            // Waits at most TeardownWait for the old link to dispose. A cancelled ct ends the
            // delay early without throwing from WhenAny, so the next line does the throwing.
            await Task.WhenAny(Teardown(prior), Task.Delay(TeardownWait, ct));
            ct.ThrowIfCancellationRequested();
            // Dispose may have run during the await, because the UI thread is free while it waits.
            ObjectDisposedException.ThrowIf(_disposed, this);
        }

        var link = new Link(++_serial);
        _link = link;
        // For the whole method, cancelling ct calls link.Cancel, which marks the link Abandoned;
        // the registration is removed when the method returns.
        using var registration = ct.Register(link.Cancel);

        // Sized from the live surface, so the session begins at the real
        // geometry rather than 120x30 and being corrected a frame later.
        int cols = 120, rows = 30;

        try
        {
            // The key is loaded here rather than on the background task because unlocking it may
            // need a modal passphrase prompt; SetKey then makes the link the key's owner.
            var key = await LoadKeyAsync(link, ct);
            link.SetKey(key);

            // The live grid is used only when both dimensions are positive; otherwise the 120x30
            // default stands.
            if (_view.Size is var (vc, vr) && vc > 0 && vr > 0)
            {
                (cols, rows) = (vc, vr);
            }

            // Copied so the background connect sees one credential even if UpdateCredential runs
            // meanwhile.
            var cred = _credential;
            // ConnectCoreAsync gets no token of its own; cancellation reaches it only through the
            // link's token and its watchdog.
            await Task.Run(() => ConnectCoreAsync(link, cred, key, cols, rows), CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Translate must run before teardown: it reads the link's flags and mismatch, and
            // Teardown sets Abandoned, which would make every failure look like a cancellation.
            var translated = Translate(ex, link, ct);
            // _link is cleared only if it still points at this attempt, since a newer connect may
            // already have replaced it.
            if (ReferenceEquals(_link, link)) _link = null;
            // Teardown is not awaited, so the failure is thrown at once while disposal runs in the
            // background.
            _ = Teardown(link);
            AppLog.Write($"{_tag} connect failed: {AppLog.Describe(ex)} -> {translated.GetType().Name}");
            throw translated;
        }

        // ---- connected ----
        if (_disposed || !ReferenceEquals(_link, link) || link.Token.IsCancellationRequested)
        {
            // A handshake that finished after disposal, after replacement or after cancellation is
            // discarded and reported as cancelled.
            if (ReferenceEquals(_link, link)) _link = null;
            _ = Teardown(link);
            throw new OperationCanceledException(ct);
        }

        // Skipped on the first connect, when the screen is still blank.
        if (_hadConnection)
        {
            // A new session starts from a blank screen, so the local grid
            // and its tracking are cleared to match.
            _view.ResetRemoteState();
        }
        _hadConnection = true;

        // Set before the writer and reader start, so from here on input and resize events are
        // queued and a drop can be reported.
        link.Live = true;
        // Both starters read link.Shell, which ConnectCoreAsync set before returning.
        StartWriter(link);
        StartReader(link);

        // The view may have been laid out while the handshake ran; bring
        // the PTY to whatever is true now.
        if (_view.Size is var (nc, nr) && nc > 0 && nr > 0 && (nc != cols || nr != rows))
        {
            // Sends the newer size through the same outbox as input. Example: the PTY was opened
            // at 120x30 but the view is now 132x40, so a 132x40 resize is queued.
            OnViewSizeChanged(nc, nr);
        }
        AppLog.Write($"{_tag} connected ({cols}x{rows}, server \"{link.Client?.ConnectionInfo.ServerVersion}\")");
    }

    public async Task DisconnectAsync()
    {
        // Neither the disposed flag nor the thread is checked here; with no link the method
        // returns at once.
        var link = _link;
        if (link is null) return;

        // Detached before teardown, so ReportDrop, which compares against _link, ignores the drop
        // this disconnect causes.
        _link = null;
        await Task.WhenAny(Teardown(link), Task.Delay(TeardownWait));
    }

    private async Task<IPrivateKeySource?> LoadKeyAsync(Link link, CancellationToken ct)
    {
        // With no key path the login is password only: null is returned and no key reaches
        // SshAuthMethods.
        var path = _credential.KeyPath;
        if (string.IsNullOrWhiteSpace(path)) return null;

        // Starts from the remembered passphrase, which may be null; each pass of the loop tries
        // the current value.
        var passphrase = _keyPassphrase;
        var save = false;
        var asked = false;

        // Example: the remembered passphrase is null and the key is encrypted. The first load
        // throws KeyPassphraseRequiredException and the prompt shows no hint. The user enters a
        // passphrase with Save ticked, the second load succeeds, and the passphrase is kept in
        // _keyPassphrase and handed to _saveKeyPassphrase.
        while (true)
        {
            try
            {
                // Copied so the lambda sees this pass's value rather than the variable that later
                // passes reassign.
                var attempt = passphrase;
                // Loaded off the UI thread; with CancellationToken.None, a load that has started
                // is always awaited to completion.
                var source = await Task.Run(() => SshKeyLoader.Load(path, attempt), CancellationToken.None);
                // Stored only once it has actually unlocked the key, so a reconnect reuses it
                // without prompting.
                _keyPassphrase = passphrase;
                if (save && passphrase is not null)
                {
                    // The result is ignored: a failed save only loses the
                    // remember-me, not the connection.
                    _saveKeyPassphrase(_connection.Id, passphrase);
                }
                return source;
            }
            catch (KeyPassphraseRequiredException)
            {
                ct.ThrowIfCancellationRequested();
                // Checked before and after the modal prompt, because the attempt can be cancelled
                // or the tab disposed while the prompt is open.
                if (_disposed || link.Token.IsCancellationRequested) throw new OperationCanceledException(ct);

                // A hint is shown only when a passphrase was tried and failed.
                string? hint = passphrase is null ? null : "That passphrase did not unlock the key.";
                var result = PasswordPromptDialog.Ask(OwnerWindow(), new CredentialPromptRequest(
                    DisplayName, _connection.Host, null, hint, OfferSave: true, PassphraseForKey: path));

                ct.ThrowIfCancellationRequested();
                if (_disposed || link.Token.IsCancellationRequested) throw new OperationCanceledException(ct);

                // Dismissing the prompt ends the connect. If no passphrase was ever tried, the
                // message says one is needed; otherwise it says the key could not be unlocked.
                if (result is null)
                {
                    throw new SessionRefusedException(
                        asked || passphrase is not null
                            ? "The private key could not be unlocked."
                            : "A passphrase is needed for the private key.");
                }

                asked = true;
                passphrase = result.Password;
                save = result.Save;
            }
            catch (FileNotFoundException)
            {
                throw new SessionRefusedException($"Private key file not found: {path}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not SessionRefusedException)
            {
                // Any other load failure becomes a refusal that carries its message, while
                // cancellations and refusals pass through unchanged.
                throw new SessionRefusedException($"The private key could not be read ({ex.Message})");
            }
        }
    }

    private async Task ConnectCoreAsync(Link link, ResolvedCredential cred, IPrivateKeySource? key, int cols, int rows)
    {
        // The methods are stored on the link before any check, so teardown disposes them even when
        // one of the checks below throws.
        var methods = SshAuthMethods.Build(cred.Username ?? "", cred.Password, key);
        link.SetMethods(methods);
        // This check comes first, so a connection with neither a password nor a key reports that
        // rather than a missing user name.
        if (methods.Length == 0)
        {
            throw new SessionAuthException("No password or private key is set for this connection.");
        }
        if (string.IsNullOrWhiteSpace(cred.Username))
        {
            throw new SessionAuthException("No user name is set for this connection.");
        }

        var info = new ConnectionInfo(_connection.Host, _connection.EffectivePort, cred.Username, methods)
        {
            Timeout = SshWaitTimeout,
        };

        // Both handlers close over this link, so events from a client of an older attempt only
        // mark that attempt's link.
        var client = new SshClient(info) { KeepAliveInterval = KeepAlive };
        client.HostKeyReceived += (_, e) => OnHostKeyReceived(link, e);
        client.ErrorOccurred += (_, e) => OnClientError(link, e.Exception);

        // Refused when the link was already torn down or cancelled; in that case TrySetClient
        // disposes the client itself.
        if (!link.TrySetClient(client))
        {
            throw new OperationCanceledException();
        }

        // A host that never answers is cut short by the watchdog; the
        // handshake itself rides the link's token.
        link.ArmWatchdog(ConnectTimeout);
        try
        {
            // The link token is cancelled by the caller's ct, by teardown or by the watchdog, and
            // any of these ends the connect with an exception that Translate classifies.
            await client.ConnectAsync(link.Token).ConfigureAwait(false);
            // Catches a cancellation that lands just as the connect completes.
            link.Token.ThrowIfCancellationRequested();

            // The PTY opens at the caller's grid size, with zero pixel dimensions and
            // ShellBufferSize as its buffer.
            link.Shell = client.CreateShellStream("xterm-256color", (uint)cols, (uint)rows, 0, 0, ShellBufferSize);
        }
        finally
        {
            // Disarmed on success and on failure alike, so the timer can never cancel a session
            // that is already live.
            link.DisarmWatchdog();
        }
    }

    /// <summary>
    /// Maps a failed handshake to the type the rest of the program already
    /// understands: a changed or untrusted host key is a refusal, an
    /// authentication failure stays an auth exception, and a link that
    /// never came up is a timeout.
    /// </summary>
    private Exception Translate(Exception ex, Link link, CancellationToken ct)
    {
        // Cancelled covers the caller's token, disposal, or a link cancel by the user or by
        // teardown. The watchdog sets only TimedOut, so a timeout is never counted as a
        // cancellation.
        var attempt = new SshConnectAttempt(
            Cancelled: ct.IsCancellationRequested || _disposed || link.Abandoned,
            HasHostKeyMismatch: link.Mismatch is not null,
            HostKeyRejected: link.HostKeyRejected,
            HostKeyPromptShown: link.HostKeyPromptShown,
            PasswordSent: SshAuthMethods.PasswordSent(link.Methods));

        // Computed once and used in the messages for the abandoned-prompt, auth and default cases.
        var detail = Describe(ex, link);

        switch (SshConnectFailure.Classify(attempt, ex))
        {
            case SshConnectFailureKind.Cancelled:
                return new OperationCanceledException(ct);

            case SshConnectFailureKind.HostKeyChanged:
                // Exposed through HostKeyMismatch, carrying both the trusted key and the presented
                // key.
                HostKeyMismatch = link.Mismatch;
                return new SessionRefusedException(
                    "The server's host key has changed. The connection was refused.");

            case SshConnectFailureKind.HostKeyNotTrusted:
                return new SessionRefusedException("The server's host key was not trusted.");

            case SshConnectFailureKind.HostKeyPromptExpired:
                return new SessionRefusedException(
                    $"The connection ended while the host key prompt was open ({detail}). " +
                    "Click Reconnect to try again.");

            case SshConnectFailureKind.Refused:
                return SshConnectFailure.Find<SessionRefusedException>(ex)!;

            case SshConnectFailureKind.AuthFailed:
                // Prefers a SessionAuthException raised by this code, then wraps SSH.NET's
                // SshAuthenticationException, and otherwise explains that login stopped after the
                // password went out.
                return SshConnectFailure.Find<SessionAuthException>(ex) ??
                    (SshConnectFailure.Find<SshAuthenticationException>(ex) is { } renci
                        ? new SessionAuthException($"Authentication failed ({renci.Message})")
                        : new SessionAuthException($"Login did not complete after the password was sent ({detail}). " +
                            "DirtyTS does not retry on its own, so a wrong password cannot lock the account."));

            // The original exception is kept as the inner exception unless the failure was a
            // timeout.
            default:
                // A host that never answers is a server problem, not a program one
                return link.TimedOut
                    ? new TimeoutException(detail)
                    : new InvalidOperationException(detail, ex);
        }
    }

    private string Describe(Exception ex, Link link)
    {
        // The timeout test comes first because the watchdog cancels the token, and the resulting
        // failure would otherwise read as an interruption.
        if (link.TimedOut) return $"connecting to {_connection.Host} timed out";
        // A socket error anywhere in the exception chain produces a message with the host, the
        // port and the socket's message.
        if (SshConnectFailure.Find<SocketException>(ex) is { } socket)
        {
            return $"could not connect to {_connection.Host}:{_connection.EffectivePort}: {socket.Message}";
        }
        if (ex is OperationCanceledException) return "the connection was interrupted";
        return ex.Message;
    }

    // ------------------------------------------------------------------
    // Host key
    // ------------------------------------------------------------------

    private void OnHostKeyReceived(Link link, HostKeyEventArgs e)
    {
        // SSH.NET calls this on its own thread during the key exchange; the
        // exchange waits here until the verdict is known.
        e.CanTrust = false;
        try
        {
            // Host and port come from the connection as it stands while this callback runs.
            var host = _connection.Host;
            var port = _connection.EffectivePort;
            var algorithm = e.HostKeyName;
            // Fingerprints are stored and compared with a "SHA256:" prefix, so a saved record must
            // carry the same form.
            var fingerprint = "SHA256:" + e.FingerPrintSHA256;

            // A saved record must match both the algorithm and the fingerprint; any difference is
            // a mismatch, and having no record at all leads to a prompt.
            var trusted = _knownHosts.Find(host, port);
            if (trusted is not null)
            {
                if (trusted.KeyType == algorithm && trusted.Fingerprint == fingerprint)
                {
                    e.CanTrust = true;
                    return;
                }

                // Hard refusal, not a prompt: a changed key is exactly
                // when overwriting the record would destroy the evidence.
                link.Mismatch = new HostKeyMismatchInfo(host, port,
                    trusted.KeyType, trusted.Fingerprint, algorithm, fingerprint);
                AppLog.Write($"{_tag} host key MISMATCH: trusted {trusted.KeyType} {trusted.Fingerprint}, presented {algorithm} {fingerprint}");
                // Returns with CanTrust still false, so SSH.NET fails the key exchange and
                // Translate then finds the mismatch on the link.
                return;
            }

            // A cancelled attempt gets no prompt, and CanTrust stays false.
            if (link.Token.IsCancellationRequested) return;

            var request = new HostKeyPromptRequest(
                DisplayName, host, port, algorithm, fingerprint,
                _knownHosts.TakeLoadWarning());

            // A prompt waiting on a person must not spend the connect
            // timeout: the timer restarts when the exchange resumes.
            link.HostKeyPromptShown = true;
            link.PauseWatchdog();
            try
            {
                // The dialog runs on the UI thread while this thread blocks on the result.
                // Cancelling the link token unblocks the wait with OperationCanceledException,
                // which is caught below.
                var ask = _dispatcher.InvokeAsync(() =>
                    (!_disposed && !link.Token.IsCancellationRequested)
                        ? HostKeyDialog.Ask(OwnerWindow(), request, link.Token)
                        : false);

                ask.Task.Wait(link.Token);
                // Result is read only after Wait has returned, so the task is already complete.
                if (ask.Task.Result)
                {
                    if (!link.Token.IsCancellationRequested)
                    {
                        try
                        {
                            // The record is written only while the attempt is still active.
                            _knownHosts.Trust(host, port, algorithm, fingerprint);
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            // Failing to save the record never escalates into
                            // failing to connect.
                            AppLog.Write($"{_tag} could not save the trusted host key: {AppLog.Describe(ex)}");
                            var detail = $"The host key for {host}:{port} is trusted for this " +
                                "connection only: it could not be saved to known_hosts.json. " +
                                (ex is DirectoryNotFoundException
                                    ? "The data folder is missing or can't be reached."
                                    : ex.Message);
                            // Queued rather than shown inline, so the warning box does not hold up
                            // the key exchange.
                            _dispatcher.BeginInvoke(() =>
                            {
                                if (_disposed)
                                {
                                    return;
                                }
                                var owner = OwnerWindow();
                                if (owner is not null)
                                {
                                    MessageBox.Show(owner, detail, "DirtyTS", MessageBoxButton.OK,
                                        MessageBoxImage.Warning);
                                }
                                else
                                {
                                    MessageBox.Show(detail, "DirtyTS", MessageBoxButton.OK,
                                        MessageBoxImage.Warning);
                                }
                            });
                        }
                        AppLog.Write($"{_tag} host key trusted: {algorithm} {fingerprint}");
                        // The key is trusted for this connection even when saving it failed.
                        e.CanTrust = true;
                    }
                    // A trust that landed after the dialog was cancelled is
                    // not consent to the connection: refuse it.
                    else link.HostKeyRejected = true;
                }
                else
                {
                    link.HostKeyRejected = true;
                }
            }
            finally
            {
                // Runs whether the prompt was answered, cancelled or threw, and restarts the full
                // connect timeout.
                link.ResumeWatchdog();
            }
        }
        catch (OperationCanceledException)
        {
            // shutting down; connecting reports why
        }
        catch (Exception ex)
        {
            // Any other failure leaves CanTrust false, so the connection is refused rather than
            // trusted.
            AppLog.Write($"{_tag} host key check failed: {AppLog.Describe(ex)}");
        }
    }

    // ------------------------------------------------------------------
    // The session
    //
    // A dedicated reader thread and a single writer task; both run for
    // the whole life of a live connection.
    // ------------------------------------------------------------------

    private void StartReader(Link link)
    {
        // Read once and passed in; the reader never looks at link.Shell again.
        var shell = link.Shell;
        // A dedicated thread, because Read blocks until data arrives, the stream ends or the
        // stream is disposed; as a background thread it does not keep the process alive.
        new Thread(() => ReadLoop(link, shell!))
        {
            IsBackground = true,
            Name = _tag + " reader",
        }.Start();
    }

    private void ReadLoop(Link link, ShellStream shell)
    {
        // A single buffer is reused for every read.
        var buffer = new byte[ShellBufferSize];
        var streamEnded = false;
        try
        {
            while (true)
            {
                // A result of zero or less is treated as the end of the stream.
                var read = shell.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    streamEnded = true;
                    break;
                }
                // Checked after every read so no output reaches the view once teardown has begun.
                if (link.Closing) return;
                _view.Write(buffer.AsSpan(0, read));
            }
        }
        catch (Exception ex)
        {
            if (!link.Closing)
            {
                AppLog.Write($"{_tag} shell read failed: {AppLog.Describe(ex)}");
            }
        }

        // When a teardown already owns the session, nothing is reported; a drop is reported only
        // for an unexpected end.
        if (link.Closing) return;

        // streamEnded and the TransportError flag set by OnClientError together choose the reason.
        var reason = SshDropClassifier.Classify(streamEnded, link.TransportError);
        AppLog.Write($"{_tag} shell ended (stream end: {streamEnded}, transport error: {link.TransportError}) -> {reason}");
        ReportDrop(link, reason);
    }

    /// <summary>Hands a drop to the owner on its dispatcher, unless a disconnect
    /// already owns the session.</summary>
    private void ReportDrop(Link link, DropReason reason)
    {
        // Queued at Background priority, and every condition is checked again on the UI thread,
        // because a disconnect or a new connect may get there first.
        _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            if (_disposed || !ReferenceEquals(_link, link) || !link.Live || link.Closing) return;

            // Cleared before teardown so a second report for the same link returns early.
            link.Live = false;
            _link = null;
            _ = Teardown(link);

            // A throwing handler is logged rather than rethrown into the dispatcher.
            try { Dropped?.Invoke(reason); }
            catch (Exception dropEx) { AppLog.Write($"{_tag} Dropped handler failed: {AppLog.Describe(dropEx)}"); }
        });
    }

    private void StartWriter(Link link)
    {
        // Captured once; every queued operation runs against this stream.
        var shell = link.Shell;
        _ = Task.Run(async () =>
        {
            try
            {
                // ReadAllAsync finishes when Teardown completes the outbox, which ends this task;
                // this loop is the channel's only reader, as SingleReader declares.
                await foreach (var operation in link.Outbox.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    // Operations still pending when teardown begins are dropped.
                    if (link.Closing) return;
                    try
                    {
                        operation(shell!);
                    }
                    catch (Exception ex)
                    {
                        // A failed write is logged and the loop continues, so one bad write does
                        // not stop later input.
                        if (!link.Closing)
                        {
                            AppLog.Write($"{_tag} shell write failed: {AppLog.Describe(ex)}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Write($"{_tag} writer stopped: {ex.GetType().Name}");
            }
        });
    }

    private void OnInput(byte[] data)
    {
        // Input is dropped unless a live link exists, and empty input is ignored.
        if (_disposed || _link is not { Live: true } link || data.Length == 0) return;
        // TryWrite on an unbounded channel fails only after the channel is completed, and then the
        // bytes are dropped.
        link.Outbox.Writer.TryWrite(shell =>
        {
            // Each batch of input is flushed right away instead of waiting for more.
            shell.Write(data, 0, data.Length);
            shell.Flush();
        });
    }

    private void OnViewSizeChanged(int cols, int rows)
    {
        // Resizes that arrive before the session is live are not queued; ConnectAsync sends the
        // current size once it is.
        if (_disposed || _link is not { Live: true } link) return;
        // The widget's grid, never pixels.
        link.Outbox.Writer.TryWrite(shell => shell.ChangeWindowSize((uint)cols, (uint)rows, 0, 0));
    }

    private void OnFocusReleased(int direction)
    {
        if (_disposed) return;
        // Forwarded unchanged to the tab's owner.
        FocusReleased?.Invoke(direction);
    }

    private void OnZoomRequested(int steps)
    {
        if (_disposed) return;
        ZoomRequested?.Invoke(steps);
    }

    /// <summary>
    /// SSH.NET reports transport faults here, on its own thread. This only
    /// records the fault while the shell is open and logs it; the reader's
    /// <c>Read</c> ends with the same fault and reports the drop, which the
    /// flag refines into an error. A fault during host-key exchange or
    /// authentication is reported by <see cref="Translate"/> instead.
    /// </summary>
    private void OnClientError(Link link, Exception ex)
    {
        var shell = link.Shell;
        // Only a fault while the shell is open and writable counts as a transport error; before
        // the shell exists, Translate reports the fault.
        if (shell is not null && shell.CanWrite)
        {
            link.TransportError = true;
        }
        if (!link.Closing)
        {
            AppLog.Write($"{_tag} SSH error: {AppLog.Describe(ex)}");
        }
    }

    private static Task Teardown(Link link) => link.Teardown();

    private Window? OwnerWindow()
    {
        // Prefers the window hosting the terminal, then the application's main window; the result
        // can still be null, and the message box code handles that.
        return Window.GetWindow(_view.Element) ?? Application.Current?.MainWindow;
    }

    // ------------------------------------------------------------------
    // Disposal
    // ------------------------------------------------------------------

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so callbacks already queued on the dispatcher see it and return.
        _disposed = true;

        var link = _link;
        if (link is not null)
        {
            _link = null;
            // Teardown runs in the background; Dispose does not wait for it.
            _ = Teardown(link);
        }

        // Unsubscribing stops further input, resize, focus and zoom events from reaching this
        // host.
        _view.Input -= OnInput;
        _view.SizeChanged -= OnViewSizeChanged;
        _view.FocusReleased -= OnFocusReleased;
        _view.ZoomRequested -= OnZoomRequested;
        // The terminal view is released alongside the connection teardown above.
        _view.Dispose();
    }

    /// <summary>
    /// Everything one connection owns. Each connect gets a fresh link, so
    /// callbacks from an earlier attempt only ever touch their own.
    /// </summary>
    private sealed class Link
    {
        /// <summary>
        /// Guards the client, key, methods, watchdog and teardown task, so hand-offs and teardown
        /// cannot interleave.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Cancelled by Cancel, by the watchdog and by Teardown; its token is the one the connect
        /// and the host-key prompt observe.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private System.Threading.Timer? _watchdog;
        /// <summary>
        /// Remembered so ResumeWatchdog can restart the full period.
        /// </summary>
        private TimeSpan _watchdogDue;

        private SshClient? _client;
        /// <summary>
        /// Non-null once teardown has started, and it doubles as the flag that settles who owns
        /// anything handed over later.
        /// </summary>
        private Task? _teardown;
        /// <summary>Kept until teardown disposes it along with the
        /// authentication methods.</summary>
        private IPrivateKeySource? _key;
        private AuthenticationMethod[]? _methods;
        /// <summary>
        /// Written on the connect thread once the shell opens; after that
        /// only the reader thread reads it and the writer task writes it.
        /// </summary>
        public volatile ShellStream? Shell;
        /// <summary>
        /// Set by Teardown; once it is true, the reader, the writer and the handlers stop
        /// reporting.
        /// </summary>
        public volatile bool Closing;
        /// <summary>
        /// Set by Cancel and by Teardown; Translate treats it as a cancellation.
        /// </summary>
        public volatile bool Abandoned;
        /// <summary>
        /// Set only by the watchdog's callback.
        /// </summary>
        public volatile bool TimedOut;
        /// <summary>
        /// Set by SSH.NET's error event while the shell is open.
        /// </summary>
        public volatile bool TransportError;
        /// <summary>
        /// Set when the user declined the key, or when a trust arrived after the attempt was
        /// cancelled.
        /// </summary>
        public volatile bool HostKeyRejected;
        /// <summary>A host key prompt was shown during this attempt.</summary>
        public volatile bool HostKeyPromptShown;
        /// <summary>Written on SSH.NET's thread and read on the UI thread
        /// after the connect task faults.</summary>
        public volatile HostKeyMismatchInfo? Mismatch;
        /// <summary>Set once the handshake is complete. Until then there is
        /// no session yet: no reader, no output, no drop.</summary>
        public bool Live;

        public Link(int serial)
        {
            Serial = serial;
            // Unbounded, so producers never block.
            Outbox = Channel.CreateUnbounded<Action<ShellStream>>(new UnboundedChannelOptions
            {
                SingleReader = true,
            });
        }

        public int Serial { get; }
        public CancellationToken Token => _cts.Token;
        public Channel<Action<ShellStream>> Outbox { get; }
        public SshClient? Client => _client;
        public AuthenticationMethod[]? Methods
        {
            get { lock (_gate) return _methods; }
        }

        /// <summary>
        /// Hands the unwrapped key to the link so teardown disposes it. If
        /// teardown has already run, the key is disposed here.
        /// </summary>
        public void SetKey(IPrivateKeySource? key)
        {
            lock (_gate)
            {
                if (_teardown is null)
                {
                    _key = key;
                    return;
                }
            }
            // Disposed outside the lock.
            DisposeQuietly(key);
        }

        public void SetMethods(AuthenticationMethod[] methods)
        {
            // Same hand-off as a key: once teardown has taken ownership nothing
            // stores the new methods, so dispose them here or they leak.
            lock (_gate)
            {
                if (_teardown is null)
                {
                    _methods = methods;
                    return;
                }
            }
            foreach (var dead in methods)
            {
                DisposeQuietly(dead);
            }
        }

        /// <summary>
        /// Disposes anything disposable and swallows its exception; null and non-disposable values
        /// are ignored.
        /// </summary>
        private static void DisposeQuietly(object? value)
        {
            if (value is IDisposable disposable)
            {
                try { disposable.Dispose(); } catch { /* unblocking the teardown matters, not closing */ }
            }
        }

        public void Cancel()
        {
            // Marks the attempt as abandoned before cancelling, which is how Translate tells a
            // user cancel from a watchdog timeout.
            Abandoned = true;
            CancelCore();
        }

        public bool TrySetClient(SshClient client)
        {
            lock (_gate)
            {
                // Checked under the same lock Teardown takes, so either the client is stored
                // before teardown captures it or it is refused here; it cannot slip in between.
                if (Closing || _cts.IsCancellationRequested)
                {
                    // The link was torn down or cancelled before the client
                    // was handed over: dispose it off this thread and refuse it.
                    ThreadPool.QueueUserWorkItem(_ => SafeDispose(client));
                    return false;
                }
                _client = client;
                return true;
            }
        }

        /// <summary>
        /// Cuts a connect short when nothing is there to answer it. When it
        /// fires it does what a user cancel does, and marks the attempt as
        /// timed out.
        /// </summary>
        public void ArmWatchdog(TimeSpan due)
        {
            lock (_gate)
            {
                _watchdogDue = due;
                // Created once per link; arming it again only changes its due time.
                _watchdog ??= new System.Threading.Timer(_ =>
                {
                    TimedOut = true;
                    CancelCore();
                });
                // One-shot: it fires once after due and never repeats.
                _watchdog.Change(due, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// A displayed host-key prompt waits on a person, not the server:
        /// the timer restarts from the due time when the exchange resumes,
        /// so the user gets the whole grace period.
        /// </summary>
        public void PauseWatchdog()
        {
            lock (_gate)
            {
                if (_watchdog is { } timer)
                {
                    // An infinite due time stops the timer without disposing it.
                    timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                }
            }
        }

        public void ResumeWatchdog()
        {
            lock (_gate)
            {
                if (_watchdog is { } timer)
                {
                    timer.Change(_watchdogDue, Timeout.InfiniteTimeSpan);
                }
            }
        }

        public void DisarmWatchdog()
        {
            lock (_gate)
            {
                // Disposed and dropped, so later pause and resume calls do nothing.
                _watchdog?.Dispose();
                _watchdog = null;
            }
        }

        /// <summary>
        /// Idempotent, and safe from any thread. Closes the outbox and
        /// cancels synchronously, and does the blocking work on a background
        /// task: the shell stream first, then the client, then the
        /// authentication methods and the key.
        /// </summary>
        public Task Teardown()
        {
            lock (_gate)
            {
                // A repeat call returns the same task, so every caller awaits one disposal.
                if (_teardown is not null)
                {
                    return _teardown;
                }

                Closing = true;
                Abandoned = true;

                // Cancelling unblocks any connect or prompt that waits on the token.
                try { _cts.Cancel(); } catch (ObjectDisposedException) { }
                // Completing the outbox ends the writer loop.
                Outbox.Writer.TryComplete();
                _watchdog?.Dispose();
                _watchdog = null;

                // These are captured under the lock; anything handed over after this point is
                // disposed by its own setter.
                var client = _client;
                var shell = Shell;
                var key = _key;
                var methods = _methods;
                _teardown = Task.Run(() =>
                {
                    // The shell is disposed first, so the reader's blocked Read returns or throws
                    // while Closing is already true.
                    try { shell?.Dispose(); } catch { }
                    if (client is not null)
                    {
                        SafeDispose(client);
                    }
                    foreach (var dead in methods ?? Array.Empty<AuthenticationMethod>())
                    {
                        DisposeQuietly(dead);
                    }
                    DisposeQuietly(key);
                });
                return _teardown;
            }
        }

        private void CancelCore()
        {
            SshClient? client;
            // Only the read of the client happens under the lock; cancelling and disposing run
            // outside it.
            lock (_gate)
            {
                client = _client;
            }
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
            // Once Closing is set, Teardown disposes the client itself, so it is not disposed here
            // as well.
            if (client is not null && !Closing)
            {
                // Disposed on the thread pool so breaking a blocked connect does not hold up the
                // canceller, which may be the watchdog timer or a token registration.
                ThreadPool.QueueUserWorkItem(_ => SafeDispose(client));
            }
        }

        private static void SafeDispose(SshClient client)
        {
            try
            {
                // Disconnects only when connected, and disposal follows either way; each step
                // swallows its own failure.
                if (client.IsConnected)
                {
                    client.Disconnect();
                }
            }
            catch { /* already closed */ }

            try { client.Dispose(); } catch { /* teardown must not throw */ }
        }
    }
}
