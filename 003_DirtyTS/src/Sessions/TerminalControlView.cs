/*
 * Hosts a Microsoft.Terminal.Wpf TerminalControl as one session's terminal pane. Output bytes
 * reach Write, which feeds the mode tracker, decodes them to text and queues it under _gate. Pump
 * then drains that queue on the dispatcher in chunks, within a time budget, and hands each chunk
 * to the control through the private Connection. The control is attached only once its native host
 * window exists (TryAttach), and nothing is pumped until the control calls Start on the
 * Connection. The WPF preview tunnel and the thread's message filter take keys and mouse messages
 * for shortcuts, copy-on-select, right-click paste, Control+wheel zoom and selection auto-scroll.
 * Keystrokes, pastes, grid size, focus moves and zoom requests leave through the public events,
 * each run through Raise.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DirtyTS.Core.Terminal;
using DirtyTS.Core.Util;
using DirtyTS.Diagnostics;
using Microsoft.Terminal.Wpf;
using CursorStyle = Microsoft.Terminal.Wpf.CursorStyle;

namespace DirtyTS.Sessions;

public sealed partial class TerminalControlView : ITerminalView, ITerminalViewExtras, IDisposable
{
    /// <summary>
    /// Win32 message, key, mouse-flag, system-metric and ancestor-flag values used with the native
    /// calls and message filters below.
    /// </summary>
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_RBUTTONUP = 0x0205;
    private const int WM_RBUTTONDBLCLK = 0x0206;
    private const int WM_MOUSEWHEEL = 0x020A;
    private const int MK_CONTROL = 0x0008;
    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;
    private const int VK_SPACE = 0x20;
    private const int VK_LEFT = 0x25;
    private const int VK_RIGHT = 0x27;
    private const int VK_F4 = 0x73;
    private const int VK_INSERT = 0x2D;
    private const int VK_LBUTTON = 0x01;
    private const int VK_RBUTTON = 0x02;
    private const int SM_SWAPBUTTON = 23;
    private const int SM_CXDRAG = 68;
    private const int SM_CYDRAG = 69;
    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONDBLCLK = 0x0203;
    private const int MK_LBUTTON = 0x0001;
    private const uint GA_ROOT = 2;

    /// <summary>
    /// GetKeyState reports a key's state as of the message being processed, with the high bit set
    /// while the key is down; the shortcut and selection checks test that bit.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int vk);

    [DllImport("user32.dll")]
    private static extern nint SetFocus(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsChild(nint hWndParent, nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(POINT point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG lpmsg);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    private static extern bool ScreenToClient(nint hWnd, ref POINT point);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hWnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// GetAsyncKeyState reads the key state at the moment of the call. The selection timer needs
    /// that because its tick runs outside any input message.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    // The pump is bounded twice. It never holds the lock across terminal
    // work, so the reader thread keeps packing while a slice runs. And it never
    // occupies the dispatcher much longer than one frame, so the window stays
    // responsive however large the burst: the backlog waits for the next
    // dispatcher slot rather than being rendered inside one synchronous
    // invocation, which is what freezes the whole window on a fast output.
    internal const int ChunkChars = 4096;

    /// <summary>
    /// Threshold for a hidden pane: up to this many chars wait unpumped, and once it is exceeded
    /// Pump drains down to half of it. Example: a hidden pane with 1,200,000 chars pending is
    /// scheduled, and it stops at 524,288.
    /// </summary>
    internal const int HiddenBacklogChars = 1024 * 1024;

    /// <summary>
    /// Cap on the whole queue. When an append takes the queue past this, Write trims it back to the
    /// cap by dropping the oldest text.
    /// </summary>
    internal const int MaxQueuedChars = 8 * 1024 * 1024;

    /// <summary>
    /// Pump checks this before each chunk, so a slice can overrun it by the cost of one chunk of at
    /// most ChunkChars.
    /// </summary>
    private static readonly TimeSpan SliceBudget = TimeSpan.FromMilliseconds(8);

    /// <summary>
    /// The connection handed to the control. Output is raised into the control through it, and
    /// Start, keystrokes and resizes come back from the control through it.
    /// </summary>
    private readonly TerminalControlView.Connection _connection;

    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    /// <summary>
    /// Tracks terminal modes from the raw output. Its MouseReporting flag decides whether a left
    /// press starts a local selection watch, and its BracketedPaste flag decides how pasted text is
    /// prepared.
    /// </summary>
    private readonly DirtyTS.Core.Terminal.TerminalModeTracker _modes = new();

    // Accumulates Control+wheel deltas into whole zoom steps.
    private readonly WheelNotches _zoomWheel = new();

    /// <summary>
    /// Keys whose key-down was consumed as a shortcut. The matching key-up is swallowed once and
    /// then removed. The set is static, so every pane on the thread shares it.
    /// </summary>
    private static readonly HashSet<int> _swallowUp = new();

    /// <summary>
    /// Guards the decoder, the pending queue and the started, scheduled and rendering flags, which
    /// Write and the dispatcher-side methods (Pump, SetRendering, OnStarted, Dispose) both touch.
    /// </summary>
    private readonly object _gate = new();

    // One decoder rather than a fresh `Encoding.UTF8.GetString` per chunk: a
    // multi-byte sequence split across two buffers must carry its partial state
    // into the next one instead of turning into replacement characters, which is
    // what made characters vanish or corrupt intermittently.
    private readonly Decoder _decoder = new UTF8Encoding(false).GetDecoder();

    /// <summary>
    /// Decoded output waiting for Pump. Its Length counts chars, not bytes.
    /// </summary>
    private readonly TextChunkQueue _pending = new();

    private readonly string _tag;

    /// <summary>
    /// Set once, through Connection.Start. Until then Write keeps queueing, but SchedulePumpLocked
    /// returns without posting anything.
    /// </summary>
    private bool _started;

    /// <summary>
    /// True from the moment a Pump is posted until Pump finds nothing left to drain or the view has
    /// stopped, so at most one Pump is pending at a time.
    /// </summary>
    private bool _pumpScheduled;

    // Whether the pane is shown. A hidden pane keeps only a bounded backlog
    // and is pumped at a lower priority.
    private bool _rendering = true;

    /// <summary>
    /// Only the first overflow trim is logged; later trims are silent.
    /// </summary>
    private bool _dropLogged;

    /// <summary>
    /// Volatile because Connection.WriteInput, the selection timer and posted callbacks read it
    /// without taking _gate.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Whether OnPreprocess is subscribed to the thread's message preprocessing. Hook and Unhook
    /// use it to keep that subscription single.
    /// </summary>
    private bool _hooked;

    /// <summary>
    /// Becomes true once TryAttach has themed the control and assigned the connection. Size polling
    /// and in-place re-theming wait for it.
    /// </summary>
    private bool _connectionSet;

    /// <summary>
    /// The HwndHost found in the control's visual tree. Its Handle identifies this pane's native
    /// window for focus, ownership tests and the zoom checks.
    /// </summary>
    private HwndHost? _host;

    /// <summary>
    /// Last grid size reported through SizeChanged. Both values stay zero until the first non-zero
    /// resize.
    /// </summary>
    private int _cols;

    private int _rows;

    // The configured terminal font, applied to the control before its renderer
    // starts. Changing it later must not rebuild the control, because that tears
    // down the renderer and reconnects the ConPTY for an appearance-only setting.
    private string? _fontFamily;

    /// <summary>
    /// The configured size, passed to SetTheme together with the resolved family.
    /// </summary>
    private short _fontSize = 11;

    // Only one unresolved font-list request at a time. The list loads off the
    // dispatcher, and re-requesting while the load is still in flight would
    // start it again every time a configured font is resolved.
    private bool _awaitingFontList;

    // Selection auto-scroll. While the left button is held after a press on the
    // pane, a timer keeps scrolling the viewport toward the pointer when it is
    // held still at or past the top or bottom edge, and refreshes the
    // selection point so the highlight keeps extending.
    private static readonly TimeSpan SelectScrollTick = TimeSpan.FromMilliseconds(50);

    private DispatcherTimer? _selectTimer;

    /// <summary>
    /// The window that took the left press. It is zero whenever no selection watch is active.
    /// </summary>
    private nint _selectHwnd;

    /// <summary>
    /// Client coordinates of the press, used to tell a click from a drag.
    /// </summary>
    private POINT _selectDown;

    /// <summary>
    /// Set once the pointer has moved past the system drag threshold from the press point.
    /// </summary>
    private bool _selectMoved;

    /// <summary>
    /// Set once a tick has had rows to scroll. From then on, OnPreprocess swallows mouse moves
    /// above or below the client area.
    /// </summary>
    private bool _selectEngaged;

    /// <summary>
    /// The control's scroll bar, looked up on the first ScrollBy and then reused.
    /// </summary>
    private ScrollBar? _scrollBar;

    // The font names already reported as unresolvable, so a missing configured
    // font is logged once rather than on every settings change.
    private static readonly HashSet<string> _fallbackLogged = new(StringComparer.OrdinalIgnoreCase);

    // Defined once and reused by every pane.
    private static readonly Microsoft.Terminal.Wpf.TerminalTheme Theme = BuildTheme();

    private readonly TerminalControl _control;

    /// <summary>
    /// Must be constructed on the UI thread: the dispatcher captured here belongs to the current
    /// thread, and every deferred call (pump, size polls, paste, events) is posted to it. The
    /// preview handlers are registered with handledEventsToo, but OnPreviewKey still returns early
    /// on an event that is already handled.
    /// </summary>
    public TerminalControlView(string tag)
    {
        _tag = tag;
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _connection = new TerminalControlView.Connection(this);
        _control = new TerminalControl
        {
            // Full keyboard focus; the preview handlers below take the keys
            // the control must not swallow before they reach its host.
            Focusable = true,
        };
        _control.Loaded += OnLoaded;
        _control.Unloaded += OnUnloaded;
        _control.SizeChanged += OnControlSizeChanged;
        _control.AddHandler(
            UIElement.PreviewKeyDownEvent,
            (KeyEventHandler)this.OnPreviewKey,
            true);
        _control.AddHandler(
            UIElement.PreviewKeyUpEvent,
            (KeyEventHandler)this.OnPreviewKey,
            true);
    }

    /// <summary>
    /// The WPF element to place in the layout.
    /// </summary>
    public FrameworkElement Element => _control;

    /// <summary>
    /// UTF-8 bytes bound for the remote side: keystrokes from the control and pasted text.
    /// </summary>
    public event Action<byte[]>? Input;

    /// <summary>
    /// Raised as (columns, rows), only when the grid changes to a non-zero size.
    /// </summary>
    public event Action<int, int>? SizeChanged;

    /// <summary>
    /// Raised with -1 for Ctrl+Alt+Left and +1 for Ctrl+Alt+Right.
    /// </summary>
    public event Action<int>? FocusReleased;
    /// <summary>
    /// Raised with the signed number of whole Control+wheel steps.
    /// </summary>
    public event Action<int>? ZoomRequested;

    public (int Cols, int Rows) Size => (_cols, _rows);

    /// <summary>
    /// A UTF-8 byte decodes to at most one char, so the rented buffer is sized from the byte count,
    /// with a few extra for a sequence carried over from the previous call.
    /// </summary>
    public void Write(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return;

        // Pack only. Terminal parsing and rendering run in a later
        // dispatcher slice, so a large burst costs the reader thread only
        // what decoding and a copy cost.
        char[] scratch = System.Buffers.ArrayPool<char>.Shared.Rent(data.Length + 4);
        try
        {
            lock (_gate)
            {
                // Checked under the lock, so a Write racing Dispose cannot queue text after
                // Dispose has cleared the queue.
                if (_disposed) return;

                // The mode tracker watches the wire bytes, so it reads them
                // before they are packed away. A split sequence is carried into
                // the next chunk, which is what stops its tail printing as text.
                _modes.Feed(data);

                int chars = _decoder.GetChars(data, scratch, false);
                // Zero when every byte belonged to an unfinished sequence that the decoder holds
                // back. Example: the lone first byte of a three-byte character queues nothing and
                // completes on the next call.
                if (chars == 0) return;

                _pending.Append(new string(scratch, 0, chars));
                if (_pending.Length > MaxQueuedChars)
                {
                    // Keep the recent output and drop the oldest, rather than
                    // growing until the process exhausts its memory. Nothing can
                    // drain a pane whose control is not there to render, and a
                    // never-selected pane accumulates until it is killed.
                    long dropped = _pending.TrimTo(MaxQueuedChars);
                    if (!_dropLogged)
                    {
                        _dropLogged = true;
                        DirtyTS.Diagnostics.AppLog.Write(
                            $"{this._tag} terminal output backlog over "
                            + $"{MaxQueuedChars} chars: dropped the oldest "
                            + $"{dropped}");
                    }
                }
                // Posts a Pump unless one is already pending, the renderer has not started, or a
                // hidden pane is still under its backlog threshold.
                this.SchedulePumpLocked();
            }
        }
        finally { System.Buffers.ArrayPool<char>.Shared.Return(scratch, false); }
    }

    /// <summary>
    /// The reset sequence goes through Write, so it is queued behind any earlier output, and it is
    /// also fed to the tracker that was just reset.
    /// </summary>
    public void ResetRemoteState()
    {
        // Called when the remote login shell is recreated. The old tracked
        // state described the shell that just died.
        _modes.Reset();
        // Reset the terminal's private modes too, and clear the screen and
        // scrollback so an abandoned login frame does not remain in history.
        Write(Encoding.UTF8.GetBytes(
            "\x1b[!p\x1b[?1049l\x1b[?1000l\x1b[?1002l\x1b[?1003l"
            + "\x1b[?1006l\x1b[?2004l\x1b[2J\x1b[3J\x1b[H"));
    }

    // Must run with _gate held.
    private void SchedulePumpLocked()
    {
        // Write, SetRendering and OnStarted all call this, so this guard is what keeps one Pump in
        // flight.
        if (this._pumpScheduled || !this._started || this._disposed) return;

        // A hidden pane keeps its bounded tail and is not pumped until the
        // backlog grows past it.
        if (!this._rendering && this._pending.Length <= HiddenBacklogChars)
            return;

        // Set before posting, so output arriving before Pump runs does not post a second one.
        this._pumpScheduled = true;
        // A visible pane pumps at Background priority and a hidden one at the lower ContextIdle,
        // so shown panes and input are served first.
        this._dispatcher.BeginInvoke(
            this._rendering ? DispatcherPriority.Background : DispatcherPriority.ContextIdle,
            (Action)this.Pump);
    }

    /// <summary>
    /// Each pass takes at most ChunkChars under the lock and raises them outside it. Example:
    /// 10,000 pending chars on a visible pane go out as 4096, 4096 and 1808 if the budget allows.
    /// </summary>
    private void Pump()
    {
        // Drains the queue in chunks, within a time budget per dispatcher slice.
        var slice = Stopwatch.StartNew();
        while (true)
        {
            string next;
            lock (_gate)
            {
                if (_disposed || !_started)
                {
                    _pumpScheduled = false;
                    return;
                }

                // A hidden pane keeps half its backlog resident, so that tail
                // does not keep the pump busy.
                long resident = _rendering ? 0 : HiddenBacklogChars / 2;
                // Example: a hidden pane with 600,000 pending keeps 524,288 resident, so 75,712
                // are drained before Pump returns.
                long remaining = _pending.Length - resident;
                if (remaining <= 0)
                {
                    _pumpScheduled = false;
                    return;
                }
                // Elapsed time is checked before each chunk, so the first chunk always runs.
                if (slice.Elapsed >= SliceBudget)
                {
                    // Over budget: give the frame back and resume next slot,
                    // rather than running this whole backlog inside one
                    // dispatcher invocation. The pump is still marked pending,
                    // so a chunk that arrives meanwhile is not scheduled twice.
                    _dispatcher.BeginInvoke(
                        this._rendering ? DispatcherPriority.Background : DispatcherPriority.ContextIdle,
                        (Action)this.Pump);
                    return;
                }
                // The chunk is removed under the lock, so the reader thread can keep appending
                // while the control parses it.
                next = _pending.Take(
                    (int)Math.Clamp(remaining, 2, ChunkChars));
            }

            // An exception from the control is logged and the loop moves on to the next chunk
            // rather than stopping the pump.
            try { _connection.RaiseOutput(next); }
            catch (Exception exception)
            {
                AppLog.Write(_tag + " terminal output failed: " + exception.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Touches the control, so it must run on the UI thread. Hiding also lowers the pump priority
    /// and brings in the hidden backlog threshold.
    /// </summary>
    public void SetRendering(bool visible)
    {
        if (_disposed) return;

        // Hiding the pane ends any selection gesture in flight, so its timer
        // does not keep a selection alive into a tab nobody can see.
        if (!visible) EndSelectWatch();

        // Hiding the control is the WPF output switch: its arrange pass stops
        // drawing, so during an offline reconnect neither the dying ConPTY's
        // control-sequence replay nor the old prompt may reach the display.
        _control.Visibility = visible ? Visibility.Visible : Visibility.Hidden;

        lock (_gate)
        {
            _rendering = visible;
            // Output that arrived while hidden is rendered now rather than
            // buffered for as long as the pane stays hidden.
            this.SchedulePumpLocked();
        }

        // Re-reads the grid on a later Background pass once showing has gone through layout.
        if (visible) _dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)this.PollSize);
    }

    public void FocusTerminal()
    {
        if (_disposed) return;

        _control.Focus();
        // The native window under Terminal.Control (an HwndHost the control
        // hosts its HWND in) is what actually receives keyboard input, not
        // the WPF element, so hand focus straight to it as well.
        nint handle = this._host?.Handle ?? nint.Zero;
        // Skipped while the host window has not been found or has no handle yet.
        if (handle != nint.Zero) SetFocus(handle);
    }

    private void OnControlSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Posted rather than read here, so the control's rows and columns are read on a later pass
        // after this layout.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)this.PollSize);
    }

    // There is no size callback from the WPF control. Read the real grid from
    // the control on layout and tell the session when it changes; the session
    // debounces remote resizes.
    private void PollSize()
    {
        if (_disposed) return;
        // Also retries attaching, because the host window may not have had a handle when Loaded
        // fired.
        this.TryAttach();
        if (!_connectionSet) return;

        try
        {
            // Arguments are rows then columns. Negative values are clamped to zero, which OnResize
            // ignores.
            this.OnResize((uint)Math.Max(0, _control.Rows), (uint)Math.Max(0, _control.Columns));
        }
        catch (Exception exception)
        {
            AppLog.Write(_tag + " reading terminal size failed: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Reached from PollSize and from the control through Connection.Resize. Zero dimensions and
    /// unchanged sizes return early; example: 80x24 reported twice raises SizeChanged once.
    /// </summary>
    private void OnResize(uint rows, uint columns)
    {
        if (_disposed || rows == 0 || columns == 0) return;
        if (_cols == (int)columns && _rows == (int)rows) return;
        _cols = (int)columns;
        _rows = (int)rows;
        this.SizeChanged?.Invoke(_cols, _rows);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_disposed) return;
        this.TryAttach();
        // Hook returns at once when already hooked, so repeated Loaded events add no second
        // subscription.
        this.Hook();
        _dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)this.PollSize);
    }

    /// <summary>
    /// Succeeds at most once. While the host has no handle it returns without setting
    /// _connectionSet, so a later PollSize tries again.
    /// </summary>
    private void TryAttach()
    {
        if (this._connectionSet || _disposed) return;
        if (this._host is null) this._host = FindHwndHost(_control);
        if (this._host is null || this._host.Handle == IntPtr.Zero) return;

        _connectionSet = true;
        ApplyTheme();

        // Attaching the connection starts the renderer, which then calls
        // Start() on it.
        _control.Connection = _connection;
    }

    /// <summary>
    /// Unhooks only when the control is no longer connected to any presentation source; otherwise
    /// the message filter stays in place.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (PresentationSource.FromVisual(_control) is null)
        {
            this.Unhook();
        }
    }

    internal void OnMoved()
    {
        // The WPF ancestor was moved (e.g. external window reparent) - some
        // WPF paths skip raising Loaded/Unloaded when the tree is extracted.
        // Re-hook our message filter and re-poll the size in case the pane is
        // still alive.
        if (_disposed) return;
        // Hook and PollSize both return early when there is nothing to do, so calling this when
        // nothing changed is harmless.
        this.Hook();
        _dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)this.PollSize);
    }

    public void SetFont(string? family, short size)
    {
        if (_disposed) return;
        // A blank family becomes null, which selects the default family; an unchanged family
        // (compared case-sensitively) and size return without work.
        if (string.IsNullOrWhiteSpace(family)) family = null;
        if (string.Equals(family, _fontFamily, StringComparison.Ordinal) && size == _fontSize)
            return;

        _fontFamily = family;
        _fontSize = size;
        // Before the renderer starts the font is picked up by SetTheme in
        // TryAttach; afterwards, re-theme in place rather than rebuilding the
        // control, which would reconnect its ConPTY.
        if (!_connectionSet) return;
        this.ApplyTheme();
        // A different font changes the cell size and so the grid the PTY must
        // match. Re-poll on a later dispatcher pass, after the renderer has
        // settled on the new metrics, rather than reading them here.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)this.PollSize);
    }

    // The font family to use for this pane, from the installed font list.
    private string ResolvedFamily()
    {
        // With no configured family, a fixed default is used without consulting the installed
        // list.
        if (_fontFamily is null) return "Cascadia Mono";
        if (!MonospaceFonts.TryGetInstalled(out var installed))
        {
            // The installed list loads off the dispatcher: do not wait for it
            // here, which is what made opening a pane take a second or two.
            // Use the configured family meanwhile and re-theme once the list
            // is here if that family turns out not to be installed.
            if (!_awaitingFontList)
            {
                // Set before the load starts and cleared on the dispatcher when it finishes, so
                // only one continuation is ever pending.
                _awaitingFontList = true;
                MonospaceFonts.LoadInstalledAsync().ContinueWith(_ => _dispatcher.BeginInvoke(
                    DispatcherPriority.Background, (Action)(() =>
                    {
                        _awaitingFontList = false;
                        // Re-themes only if the pane is still attached and a family is still
                        // configured, and then only when that family proves not installed, so
                        // ResolvedFamily now picks a substitute.
                        if (_disposed || !_connectionSet
                            || _fontFamily is not { } configured) return;
                        if (!MonospaceFonts.TryGetInstalled(out var loaded)
                            || MonospaceFonts.IsInstalled(loaded, configured)) return;
                        this.ApplyTheme();
                        this.PollSize();
                    })), TaskScheduler.Default);
            }
            // The configured name is used unverified until the list arrives.
            return _fontFamily;
        }

        // ResolveFamily returns the family to use and whether it substituted one; the callback
        // tests each candidate against the installed list.
        var (family, substituted) = TerminalFonts.ResolveFamily(
            _fontFamily, candidate => MonospaceFonts.IsInstalled(installed, candidate));
        // The set is static, so a missing family is logged once across all panes, not once per
        // pane.
        if (substituted && _fallbackLogged.Add(_fontFamily))
            AppLog.Write($"terminal font \"{_fontFamily}\" is not installed: using {family}");
        return family;
    }

    /// <summary>
    /// A failure in SetTheme is logged rather than thrown, so a settings change cannot take down
    /// the pane.
    /// </summary>
    private void ApplyTheme()
    {
        string family = ResolvedFamily();
        try
        {
            // The last argument is a WPF Color given in red, green, blue order, unlike the packed
            // palette values built by BuildTheme.
            _control.SetTheme(
                Theme,
                family,
                _fontSize,
                System.Windows.Media.Color.FromRgb(0x1E, 0x1F, 0x22));
        }
        catch (Exception exception)
        {
            AppLog.Write(
                $"{this._tag} terminal theme failed: {AppLog.Describe(exception)}");
        }
    }

    private static Microsoft.Terminal.Wpf.TerminalTheme BuildTheme()
    {
        // 16-color ANSI palette, every index supplied explicitly. Values are
        // written as 0xRRGGBB and converted to the renderer's 0xBBGGRR order.
        uint C(uint rgb) => ((rgb & 0xFF) << 16) | (rgb & 0x00FF00) | ((rgb >> 16) & 0xFF);

        // The color table lists its 16 entries in index order, so their positions are the palette
        // indexes.
        return new Microsoft.Terminal.Wpf.TerminalTheme
        {
            DefaultBackground = C(0x1E1F22),
            DefaultForeground = C(0xCCCCCC),
            DefaultSelectionBackground = C(0x264F78),
            CursorStyle = CursorStyle.BlinkingBar,
            ColorTable =
            [
                C(0x0C0C0C), C(0xC50F1F), C(0x13A10E), C(0xC19C00),
                C(0x0037DA), C(0x881798), C(0x3A96DD), C(0xCCCCCC),
                C(0x767676), C(0xE74856), C(0x16C60C), C(0xF9F1A5),
                C(0x3B78FF), C(0xB4009E), C(0x61D6D6), C(0xF2F2F2),
            ],
        };
    }


    /// <summary>
    /// Reached through Connection.Start once the renderer is ready; output queued before then is
    /// released here.
    /// </summary>
    private void OnStarted()
    {
        lock (_gate)
        {
            _started = true;
            // Render anything queued while the renderer was starting.
            this.SchedulePumpLocked();
        }
    }

    /// <summary>
    /// ThreadPreprocessMessage sees every message of the UI thread before dispatch, so OnPreprocess
    /// filters by window with IsOurs.
    /// </summary>
    private void Hook()
    {
        if (_hooked) return;
        ComponentDispatcher.ThreadPreprocessMessage += this.OnPreprocess;
        _hooked = true;
    }

    private void Unhook()
    {
        if (!_hooked) return;
        ComponentDispatcher.ThreadPreprocessMessage -= this.OnPreprocess;
        _hooked = false;
    }

    // Key messages for the control's native window are handled on the preview
    // tunnel: shortcuts are applied here, and every other key is marked handled
    // and dispatched straight to the native window, so WPF does not act on the
    // same key a second time. Alt, Alt+Space and Alt+F4 are left to the window
    // manager.
    private void OnPreviewKey(object sender, KeyEventArgs e)
    {
        if (e.Handled || _disposed || this._host is null) return;

        // The raw Win32 message behind the WPF key event, used to pick out messages aimed at this
        // pane's native window.
        MSG msg = ComponentDispatcher.CurrentKeyboardMessage;
        // Keys for any other window, and non-key messages, are left to normal WPF routing.
        if (msg.message is not (WM_KEYDOWN or WM_KEYUP or WM_SYSKEYDOWN or WM_SYSKEYUP)
            || !IsOurs(msg.hwnd)) return;

        int vk = (int)msg.wParam;

        if (msg.message is WM_KEYDOWN or WM_SYSKEYDOWN)
        {
            // Shortcuts are matched only on key-down; a matched key is recorded so its key-up is
            // swallowed too.
            if (TryShortcut(vk))
            {
                // The shortcut's key-up is swallowed too.
                _swallowUp.Add(vk);
                e.Handled = true;
                return;
            }

            // A fresh key-down that is not a shortcut clears any stale swallow mark, so its own
            // key-up passes through.
            _swallowUp.Remove(vk);
        }
        else if ((msg.message is WM_KEYUP or WM_SYSKEYUP) && _swallowUp.Remove(vk))
        {
            e.Handled = true;
            return;
        }

        if (msg.message is WM_SYSKEYDOWN or WM_SYSKEYUP)
        {
            switch (vk)
            {
                case VK_MENU:
                case VK_SPACE:
                case VK_F4:
                    return;
            }
        }

        // TranslateMessage produces the character messages for the key, and DispatchMessage
        // delivers both straight to the native window.
        e.Handled = true;
        TranslateMessage(ref msg);
        DispatchMessage(ref msg);
    }

    // Shortcuts applied in the preview tunnel: Ctrl+Alt+Left/Right moves focus
    // to the neighbouring pane, Ctrl+Shift+C copies, Ctrl+Shift+V and
    // Shift+Insert paste. A handled shortcut never reaches the terminal.
    private bool TryShortcut(int vk)
    {
        // The high bit of GetKeyState means the key is down.
        bool Down(int key) => (GetKeyState(key) & 0x8000) != 0;

        bool control = Down(VK_CONTROL);
        bool shift = Down(VK_SHIFT);
        bool alt = Down(VK_MENU);

        // The `is VK_LEFT or VK_RIGHT` pattern binds tighter than &&, so the modifier checks apply
        // to both arrows.
        if (control && alt && !shift && vk is VK_LEFT or VK_RIGHT)
        {
            int direction = vk == VK_LEFT ? -1 : 1;
            // Raised after the key event has finished, so the focus change it
            // causes is not undone by the key's own handling.
            _dispatcher.BeginInvoke(
                DispatcherPriority.Input,
                () =>
                {
                    if (!_disposed) this.Raise(() => this.FocusReleased?.Invoke(direction));
                });
            return true;
        }

        if (control && shift && !alt && vk == 0x43)
        {
            this.Copy();
            return true;
        }

        // Paste does not open the clipboard here: the work is queued for a
        // later slot (see PasteLater).
        if (control && shift && !alt && vk == 0x56)
        {
            this.PasteLater();
            return true;
        }

        if (shift && !control && !alt && vk == VK_INSERT)
        {
            this.PasteLater();
            return true;
        }

        return false;
    }

    private void OnPreprocess(ref MSG msg, ref bool handled)
    {
        // Also skips messages another handler has already claimed, and does nothing before the
        // host window is known.
        if (handled || _disposed || this._host is null) return;

        switch (msg.message)
        {
            // A left press on the pane starts watching for a selection drag
            // that may need auto-scrolling; the press itself still reaches the
            // control.
            case WM_LBUTTONDOWN or WM_LBUTTONDBLCLK:
                // Both a single press and a double-click press start a fresh watch.
                if (IsOurs(msg.hwnd)) this.BeginSelectWatch(msg.hwnd, msg.lParam);
                break;
            case WM_MOUSEMOVE:
                if (this._selectEngaged && msg.hwnd == this._selectHwnd
                    && OutsideVertically(msg.hwnd, msg.lParam))
                {
                    // Once auto-scroll is engaged, motion above or below the
                    // client area is swallowed so the control does not drag
                    // the selection point past the edge; the timer moves it.
                    handled = true;
                }
                break;
            case WM_LBUTTONUP:
                if (IsOurs(msg.hwnd))
                {
                    this.EndSelectWatch();
                    // Posted at Input priority, so the selection is read after this release has
                    // been dispatched to the control.
                    this._dispatcher.BeginInvoke(DispatcherPriority.Input,
                        (Action)this.CopySelectionIfAny);
                }
                break;

            // Right-button presses are swallowed; the release pastes.
            case WM_RBUTTONDOWN or WM_RBUTTONDBLCLK:
                // The press never reaches the control, so it cannot start or alter a selection.
                if (IsOurs(msg.hwnd)) handled = true;
                break;
            case WM_RBUTTONUP:
                if (IsOurs(msg.hwnd))
                {
                    handled = true;
                    this.PasteLater();
                }
                break;

            case WM_MOUSEWHEEL:
                // Control+wheel zooms. The wheel may be delivered to the
                // focused window rather than the one under the cursor, so it
                // is also taken when the pointer is over this pane within the
                // same top-level window.
                //
                // Requires IsShown, so a hidden pane never steps its font for
                // a zoom aimed at another pane.
                if ((WParamLow(msg.wParam) & MK_CONTROL) != 0 && IsShown())
                {
                    if (IsOurs(msg.hwnd)
                        || (SameWindow(msg.hwnd) && IsOurs(WindowFromPoint(
                            new POINT(msg.pt_x, msg.pt_y)))))
                    {
                        handled = true;
                        // Add returns the whole steps completed by the accumulated delta, and 0
                        // until a full step is reached.
                        if (this._zoomWheel.Add(WParamHigh(msg.wParam)) is int steps and not 0)
                        {
                            _dispatcher.BeginInvoke(DispatcherPriority.Input,
                                (Action)(() =>
                                {
                                    if (!_disposed) this.Raise(() => this.ZoomRequested?.Invoke(steps));
                                }));
                        }
                    }
                }
                break;
        }
    }

    // Whether a pane is rendering and its window can take input: a hidden one
    // has no surface to draw, and off the current tab nothing else of the app
    // can reach it, so a zoom arriving there belongs to someone else.
    private bool IsShown()
    {
        bool rendering;
        lock (this._gate) rendering = _rendering;
        if (!rendering || !_control.IsVisible) return false;
        nint host = this._host?.Handle ?? nint.Zero;
        // A disabled top-level window, such as one under a modal dialog, does not count as shown.
        return host != nint.Zero && IsWindowEnabled(GetAncestor(host, GA_ROOT));
    }

    /// <summary>
    /// True when both windows share the same top-level ancestor window.
    /// </summary>
    private bool SameWindow(nint hwnd)
    {
        nint host = this._host?.Handle ?? nint.Zero;
        return host != nint.Zero && hwnd != nint.Zero
            && GetAncestor(hwnd, GA_ROOT) == GetAncestor(host, GA_ROOT);
    }

    // WPARAM is pointer-sized on 64-bit; these take its low and high 16-bit
    // words.
    private static int WParamLow(nint wParam) => (int)(wParam & 0xFFFF);

    /// <summary>
    /// Casting to short sign-extends the delta. Example: a downward notch of -120 arrives as 0xFF88
    /// and comes back as -120.
    /// </summary>
    private static int WParamHigh(nint wParam) => (short)((wParam >> 16) & 0xFFFF);

    /// <summary>
    /// True for the host window itself or any descendant window of it.
    /// </summary>
    private bool IsOurs(nint hwnd)
    {
        nint host = this._host?.Handle ?? System.IntPtr.Zero;
        return host != System.IntPtr.Zero && (hwnd == host || IsChild(host, hwnd));
    }

    private void BeginSelectWatch(nint hwnd, nint lParam)
    {
        // Ends any earlier watch first, so a double-click restarts cleanly from its own press.
        EndSelectWatch();

        // While the remote application reports the mouse there is no local
        // selection, unless Shift is held to override reporting.
        if (_modes.MouseReporting && (GetKeyState(VK_SHIFT) & 0x8000) == 0)
            return;

        this._selectHwnd = hwnd;
        // The coordinates are signed 16-bit words of lParam, so a point left of or above the
        // client area stays negative.
        this._selectDown = new POINT((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF));

        // The timer is created once per pane and reused by later watches.
        if (this._selectTimer is null)
        {
            this._selectTimer = new DispatcherTimer(
                DispatcherPriority.Input, this._dispatcher) { Interval = SelectScrollTick };
            this._selectTimer.Tick += (_, _) => this.SelectTick();
        }
        this._selectTimer.Start();
    }

    /// <summary>
    /// Can be called when no watch is active. Clearing the flags also stops OnPreprocess swallowing
    /// moves.
    /// </summary>
    private void EndSelectWatch()
    {
        _selectTimer?.Stop();
        this._selectHwnd = IntPtr.Zero;
        this._selectMoved = false;
        this._selectEngaged = false;
    }

    // Keeps the selection extending while the pointer is held still at or past
    // the client edge.
    private void SelectTick()
    {
        try
        {
            nint hwnd = this._selectHwnd;
            // A disposed view or a destroyed window ends the watch instead of ticking on.
            if (_disposed || hwnd == IntPtr.Zero || !IsWindow(hwnd))
            {
                EndSelectWatch();
                return;
            }

            if (!GetCursorPos(out POINT screen)
                || !ScreenToClient(hwnd, ref screen)
                || !GetClientRect(hwnd, out RECT client))
            {
                // A tick whose pointer or client area cannot be read is skipped, and the next tick
                // tries again.
                return;
            }

            int width = client.Right;
            int height = client.Bottom;
            if (width <= 0 || height <= 0) return;

            // The reported point is pinned inside the client area. Example: width 800 with X at
            // -30 gives 0, and X at 900 gives 799.
            nint reported = MakeLParam(
                Math.Clamp(screen.X, 0, width - 1),
                Math.Clamp(screen.Y, 0, height - 1));
            bool outside = screen.X < 0 || screen.Y < 0
                || screen.X >= width || screen.Y >= height;

            // GetAsyncKeyState reports physical buttons, so with swapped buttons the primary one
            // is the physical right button.
            if ((GetAsyncKeyState(GetSystemMetrics(SM_SWAPBUTTON) != 0 ? VK_RBUTTON : VK_LBUTTON)
                 & 0x8000) == 0)
            {
                // Released while outside: the control did not see the release,
                // so it is posted at the clamped position to end the selection.
                this.EndSelectWatch();
                if (outside) PostMessage(hwnd, WM_LBUTTONUP, IntPtr.Zero, reported);
                // A release inside already reached the control itself; posting
                // another would make copy-on-select run twice.
                return;
            }

            // A press that never travelled is still the library's single-click,
            // selectionless case; refreshing the point then would turn it into
            // a selection.
            if (!this._selectMoved)
            {
                // Movement smaller than the system drag rectangle in both directions still counts
                // as a click.
                if (Math.Abs(screen.X - this._selectDown.X) < GetSystemMetrics(SM_CXDRAG)
                    && Math.Abs(screen.Y - this._selectDown.Y) < GetSystemMetrics(SM_CYDRAG))
                {
                    return;
                }
                this._selectMoved = true;
            }

            // Scroll toward the pointer in proportion to how far past the edge
            // it is, measured in rows.
            double rowHeight = _rows > 0 ? (double)height / _rows : 16;
            // Takes the pointer's Y, the client height, half a row (at least 2) and a full row. A
            // result of 0 means the pointer is not far enough past an edge.
            int rows = EdgeScroll.Step(
                screen.Y, height, Math.Max(2, rowHeight / 2), rowHeight, 10);
            if (rows == 0) return;

            // From here on, motion outside the client area is swallowed (see
            // OnPreprocess), and the selection point is refreshed by this timer.
            this._selectEngaged = true;
            // With no scroll bar found, neither a scroll nor a synthetic move happens.
            if (!this.ScrollBy(rows)) return;
            // A move at the pinned point, flagged as left-button-down, makes the control extend
            // the selection onto the newly scrolled rows.
            PostMessage(hwnd, WM_MOUSEMOVE, new IntPtr(MK_LBUTTON), reported);
        }
        catch (Exception exception)
        {
            // A failed tick ends the watch rather than reaching the dispatcher.
            this.EndSelectWatch();
            AppLog.Write(_tag + " selection auto-scroll failed: " + exception.GetType().Name);
        }
    }

    // Scrolls the viewport by whole rows through the control's own scroll bar:
    // setting its value and raising its Scroll event is what the control
    // listens to.
    private bool ScrollBy(int rows)
    {
        // Looks the scroll bar up first by its name and then by a visual-tree search, and caches
        // the result.
        var bar = this._scrollBar ?? (this._scrollBar =
            (this._control.FindName("scrollbar") as ScrollBar)
            ?? FindVisual<ScrollBar>(this._control));
        if (bar is null) return false;
        // Example: value 40.4 with rows -3 gives 37, clamped to the bar's range.
        double target = Math.Clamp(
            Math.Round(bar.Value) + rows, bar.Minimum, bar.Maximum);
        // At the limit nothing changes, but true is still returned, so the tick still refreshes
        // the selection point.
        if (target == bar.Value) return true;
        bar.Value = target;
        bar.RaiseEvent(new ScrollEventArgs(
            rows < 0 ? ScrollEventType.SmallDecrement : ScrollEventType.SmallIncrement, target)
        { RoutedEvent = ScrollBar.ScrollEvent });
        return true;
    }

    private static bool OutsideVertically(nint hwnd, nint lParam)
    {
        // Y is read as a signed word, so positions above the client area are negative.
        short y = (short)((lParam >> 16) & 0xFFFF);
        return GetClientRect(hwnd, out RECT client) && (y < 0 || y >= client.Bottom);
    }

    /// <summary>
    /// Packs two 16-bit words. Example: x 5 and y 3 give 0x00030005.
    /// </summary>
    private static nint MakeLParam(int x, int y) => ((y & 0xFFFF) << 16) | (x & 0xFFFF);

    /// <summary>
    /// Same as Copy, but it runs from a posted callback, so it checks for disposal first.
    /// </summary>
    private void CopySelectionIfAny()
    {
        if (_disposed) return;
        try
        {
            var text = _control.GetSelectedText();
            if (!string.IsNullOrEmpty(text)) System.Windows.Clipboard.SetText(text);
        }
        catch (Exception exception)
        {
            AppLog.Write(_tag + " copy on select failed: " + exception.GetType().Name);
        }
    }

    private void Copy()
    {
        try
        {
            // An empty selection leaves the clipboard untouched.
            var text = _control.GetSelectedText();
            if (!string.IsNullOrEmpty(text)) System.Windows.Clipboard.SetText(text);
        }
        catch (Exception exception)
        {
            AppLog.Write(_tag + " copy failed: " + exception.GetType().Name);
        }
    }

    // Paste is deferred to a later dispatcher slot rather than run inside the
    // key or mouse event that requested it.
    private void PasteLater()
    {
        // Checks for disposal when it runs, since the pane may be closed before the posted paste
        // comes up.
        _dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
        {
            if (!_disposed) this.Paste();
        }));
    }

    private void Paste()
    {
        string text;
        try
        {
            // Nothing when the clipboard holds no text, such as an image or a
            // file list.
            if (!System.Windows.Clipboard.ContainsText()) return;
            text = System.Windows.Clipboard.GetText();
        }
        catch (Exception exception)
        {
            AppLog.Write(_tag + " reading the clipboard failed: " + exception.GetType().Name);
            return;
        }

        // BracketedPaste tells PasteText.Prepare whether the remote side asked for bracketed
        // paste. An empty result sends nothing.
        var prepared = PasteText.Prepare(text, _modes.BracketedPaste);
        if (prepared.Length > 0) this.Raise(() => this.Input?.Invoke(Encoding.UTF8.GetBytes(prepared)));
    }

    // Runs an event handler so that an exception in it is logged rather than
    // escaping into the dispatcher or the terminal control.
    private void Raise(Action action)
    {
        // Every public event is raised through this, including from posted callbacks and the
        // Connection.
        try { action(); }
        catch (Exception exception)
        {
            AppLog.Write($"{this._tag} terminal event handler failed: {AppLog.Describe(exception)}");
        }
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;

        lock (this._gate)
        {
            // Set and the queue cleared under the lock, so Write and Pump see the view as disposed
            // together with an empty queue.
            this._disposed = true;
            this._pending.Clear();
        }

        this.Unhook();
        EndSelectWatch();

        _control.Loaded -= this.OnLoaded;
        _control.Unloaded -= this.OnUnloaded;
        _control.SizeChanged -= this.OnControlSizeChanged;
        // Clearing the events means callbacks that were already posted find no subscriber.
        this.Input = null;
        this.SizeChanged = null;
        this.FocusReleased = null;
        this.ZoomRequested = null;

        // Only the native host is disposed here; failures are logged.
        try { this._host?.Dispose(); }
        catch (Exception exception)
        {
            AppLog.Write($"{this._tag} terminal dispose failed: {exception.GetType().Name}");
        }
    }

    private static HwndHost? FindHwndHost(DependencyObject root)
    {
        // Depth-first search that returns the first HwndHost found, starting with the root itself.
        if (root is HwndHost hostAsHwnd) return hostAsHwnd;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var found = FindHwndHost(VisualTreeHelper.GetChild(root, i));
            if (found is not null) return found;
        }

        return null;
    }

    // Bridges the TerminalControl into the ITerminalView flow. Start() marks
    // the renderer ready; TerminalOutput is what we raise to push decoded
    // remote output into the terminal, and WriteInput carries keystrokes out.
    private sealed class Connection(TerminalControlView owner) : ITerminalConnection
    {
        /// <summary>
        /// Subscribed by the control once the connection is assigned to it.
        /// </summary>
        public event EventHandler<TerminalOutputEventArgs>? TerminalOutput;

        public void RaiseOutput(string text)
        {
            this.TerminalOutput?.Invoke(this, new TerminalOutputEventArgs(text));
        }

        public void Start()
        {
            owner.OnStarted();
        }

        public void WriteInput(string data)
        {
            // Input arriving after disposal, and empty input, are dropped.
            if (owner._disposed || string.IsNullOrEmpty(data)) return;
            var bytes = Encoding.UTF8.GetBytes(data);
            owner.Raise(() => owner.Input?.Invoke(bytes));
        }

        public void Resize(uint rows, uint columns)
        {
            // Sizes reported by the control pass through the same zero and unchanged filter as
            // polled sizes.
            owner.OnResize(rows, columns);
        }

        /// <summary>
        /// Close has no work to do here.
        /// </summary>
        public void Close()
        {
        }
    }

    /// <summary>
    /// Two ints in the same layout as the Win32 POINT. It is passed by value to WindowFromPoint and
    /// by ref to ScreenToClient.
    /// </summary>
    private record struct POINT(int X, int Y);

    /// <summary>
    /// GetClientRect always returns Left and Top as zero, so Right and Bottom are the client width
    /// and height.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
