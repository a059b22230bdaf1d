/*
 * Shows a short modal explaining which import formats are accepted. ShowDialog is true only for
 * "Choose File...". DontShowAgain can still be read after the window closes.
 */
using System.Windows;

namespace DirtyTS.Views;

/// <summary>The "got something to import?" prompt: what the file button will open, and a checkbox
/// that turns the prompt off for good.</summary>
public partial class ImportHintDialog : Window
{
    public ImportHintDialog()
    {
        InitializeComponent();
        HintText.Text =
            "You can import a DirtyTS file (.dtsx, from Export Connections or an automatic backup), " +
            "a Royal TS document (.rtsz), or a Royal TS export file (.json).";
    }

    /// <summary>True when the "Don't show this again" box is ticked.</summary>
    public bool DontShowAgain => DontShowBox.IsChecked == true;

    /// <summary>
    /// Setting DialogResult closes the window with true; Cancel is IsCancel, so it returns false.
    /// </summary>
    private void Choose_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
