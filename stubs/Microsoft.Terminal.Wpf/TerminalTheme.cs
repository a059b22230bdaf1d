// STAND-IN for the theme types of the Windows Terminal WPF control (Microsoft.Terminal.Wpf
// TerminalTheme and CursorStyle).
namespace Microsoft.Terminal.Wpf;

/// <summary>Colours and cursor shape for a <see cref="TerminalControl"/>. Colours are Win32 COLORREF
/// values, 0x00BBGGRR.</summary>
public struct TerminalTheme
{
    /// <summary>Background behind text.</summary>
    public uint DefaultBackground { get; set; }

    /// <summary>Text colour.</summary>
    public uint DefaultForeground { get; set; }

    /// <summary>Background of selected text.</summary>
    public uint DefaultSelectionBackground { get; set; }

    /// <summary>Shape of the cursor.</summary>
    public CursorStyle CursorStyle { get; set; }

    /// <summary>The 16 ANSI colours in index order.</summary>
    public uint[] ColorTable { get; set; }
}

/// <summary>Cursor shapes, numbered as the DECSCUSR control sequence numbers them; only the shape
/// the program asks for is declared. The stand-in draws no cursor of its own.</summary>
public enum CursorStyle
{
    /// <summary>Blinking vertical bar.</summary>
    BlinkingBar = 5,
}
