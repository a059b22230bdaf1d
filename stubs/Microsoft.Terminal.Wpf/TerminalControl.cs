// STAND-IN for the Windows Terminal WPF control (Microsoft.Terminal.Wpf.TerminalControl), which
// NuGet does not serve.
/*
 * A plain stand-in: it shows the output its connection raises as plain scrolling text (escape
 * sequences dropped, see PlainTextFilter) in a read-only native text box, and sends what is typed
 * there back through the connection's WriteInput. It draws no character grid, colours no text by
 * the ANSI palette and has no cursor of its own; Rows and Columns say how many cells of the chosen
 * font fit the box, and a change of them is passed to the connection's Resize. Assigning a
 * connection starts it, as the real control's renderer does once it is ready.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace Microsoft.Terminal.Wpf;

/// <summary>A terminal pane fed by an <see cref="ITerminalConnection"/>.</summary>
public class TerminalControl : UserControl
{
    private readonly TerminalTextHost _host;
    private readonly PlainTextFilter _filter = new();
    private ITerminalConnection? _connection;

    /// <summary>The grid size last passed to the connection.</summary>
    private (int Rows, int Columns) _reported;

    public TerminalControl()
    {
        _host = new TerminalTextHost(OnInput, OnResized);
        Content = _host;
    }

    /// <summary>
    /// The connection the control shows and types into. Setting it subscribes to its output, starts
    /// it and reports the current grid size to it.
    /// </summary>
    public ITerminalConnection? Connection
    {
        get => _connection;
        set
        {
            if (ReferenceEquals(_connection, value)) return;
            if (_connection is not null) _connection.TerminalOutput -= OnOutput;
            _connection = value;
            _reported = (0, 0);
            if (value is null) return;
            value.TerminalOutput += OnOutput;
            value.Start();
            OnResized();
        }
    }

    /// <summary>Rows of character cells that fit the pane.</summary>
    public int Rows => _host.Rows;

    /// <summary>Columns of character cells that fit the pane.</summary>
    public int Columns => _host.Columns;

    /// <summary>
    /// Applies the theme's text and background colours and the font; <paramref name="externalBackground"/>
    /// fills the control around the text box.
    /// </summary>
    public void SetTheme(TerminalTheme theme, string fontFamily, short fontSize, Color externalBackground)
    {
        Background = new SolidColorBrush(externalBackground);
        _host.SetLook(theme.DefaultForeground, theme.DefaultBackground, fontFamily, fontSize);
    }

    /// <summary>The selected text, or an empty string when nothing is selected.</summary>
    public string GetSelectedText() => _host.SelectedText();

    private void OnOutput(object? sender, TerminalOutputEventArgs e)
    {
        // The text box belongs to the control's thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnOutput(sender, e));
            return;
        }
        _host.Show(_filter.Apply(e.Data));
    }

    private void OnInput(string text) => _connection?.WriteInput(text);

    private void OnResized()
    {
        if (_connection is null) return;
        var grid = (_host.Rows, _host.Columns);
        if (grid.Item1 <= 0 || grid.Item2 <= 0 || grid == _reported) return;
        _reported = grid;
        _connection.Resize((uint)grid.Item1, (uint)grid.Item2);
    }
}
