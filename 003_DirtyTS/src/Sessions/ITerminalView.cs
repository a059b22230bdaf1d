/*
 * The terminal pane a text session (SSH, local console, serial) writes into and reads keys from,
 * and the extras a pane offers beyond text: handing focus back and asking to zoom.
 */
using System.Windows;

namespace DirtyTS.Sessions;

/// <summary>A terminal pane: output goes in through Write, keystrokes come out through Input.</summary>
public interface ITerminalView
{
    /// <summary>The element to place in the layout.</summary>
    FrameworkElement Element { get; }

    /// <summary>UTF-8 bytes bound for the remote side.</summary>
    event Action<byte[]>? Input;

    /// <summary>The grid changed to (columns, rows).</summary>
    event Action<int, int>? SizeChanged;

    /// <summary>The current grid, zero before the first layout.</summary>
    (int Cols, int Rows) Size { get; }

    /// <summary>Output from the remote side, in any thread.</summary>
    void Write(ReadOnlySpan<byte> data);

    /// <summary>Forgets the remote side's terminal modes and clears the screen, for a new shell.</summary>
    void ResetRemoteState();

    /// <summary>Shows or hides the pane's output.</summary>
    void SetRendering(bool visible);

    /// <summary>Moves keyboard focus into the pane.</summary>
    void FocusTerminal();

    /// <summary>The font family (null for the default) and whole point size.</summary>
    void SetFont(string? family, short size);
}

/// <summary>What a terminal pane raises beyond text.</summary>
public interface ITerminalViewExtras
{
    /// <summary>-1 for Ctrl+Alt+Left, +1 for Ctrl+Alt+Right.</summary>
    event Action<int>? FocusReleased;

    /// <summary>The signed number of whole Control+wheel steps.</summary>
    event Action<int>? ZoomRequested;
}
