/*
 * Shown modally while the Royal TS export script runs. The caller's wait reports into it: Finish
 * closes it, ShowError turns it into an error message with an optional command to copy and the
 * script's output. A Finish that comes before the window has loaded closes it once it loads.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace DirtyTS.Views;

/// <summary>The progress and error window of the one-step Royal TS import.</summary>
public partial class RoyalExportProgressWindow : Window
{
    private bool _finished;

    public RoyalExportProgressWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => { if (_finished) Close(); };
    }

    /// <summary>The export succeeded: closes the window.</summary>
    public void Finish()
    {
        _finished = true;
        if (IsLoaded) Close();
    }

    /// <summary>The export failed: shows <paramref name="message"/>, then the
    /// <paramref name="command"/> to run and the script's <paramref name="details"/> when given.</summary>
    public void ShowError(string message, string? command, string? details)
    {
        RunningPanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Visible;
        ErrorText.Text = message;
        if (!string.IsNullOrWhiteSpace(command))
        {
            CommandBox.Text = command;
            CommandBox.Visibility = Visibility.Visible;
            CopyButton.Visibility = Visibility.Visible;
        }
        if (!string.IsNullOrWhiteSpace(details))
        {
            DetailsBox.Text = details.Trim();
            DetailsBox.Visibility = Visibility.Visible;
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // The clipboard may be held by another process; Copy then does nothing.
        try { Clipboard.SetText(CommandBox.Text); }
        catch (COMException) { }
    }
}
