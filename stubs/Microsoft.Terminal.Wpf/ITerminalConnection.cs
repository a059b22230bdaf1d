// STAND-IN for the connection contract of the Windows Terminal WPF control
// (Microsoft.Terminal.Wpf.ITerminalConnection and TerminalOutputEventArgs).
using System;

namespace Microsoft.Terminal.Wpf;

/// <summary>
/// The two-way link between a <see cref="TerminalControl"/> and whatever feeds it: the control shows
/// what <see cref="TerminalOutput"/> carries and hands typed input, size changes and its start back.
/// </summary>
public interface ITerminalConnection
{
    /// <summary>Raised with text for the control to show.</summary>
    event EventHandler<TerminalOutputEventArgs> TerminalOutput;

    /// <summary>Called by the control once it is ready to show output.</summary>
    void Start();

    /// <summary>Called by the control with text the user typed.</summary>
    void WriteInput(string data);

    /// <summary>Called by the control when its grid of character cells changes size.</summary>
    void Resize(uint rows, uint columns);

    /// <summary>Ends the connection.</summary>
    void Close();
}

/// <summary>Text for a <see cref="TerminalControl"/> to show.</summary>
public class TerminalOutputEventArgs : EventArgs
{
    public TerminalOutputEventArgs(string data)
    {
        Data = data;
    }

    /// <summary>The text, escape sequences included.</summary>
    public string Data { get; }
}
