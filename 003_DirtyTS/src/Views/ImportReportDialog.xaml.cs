/*
 * Shows an import report in a read-only, wrapping text box, with a button that copies the full
 * text to the clipboard.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace DirtyTS.Views;

/// <summary>A detail window shown after an import: the report as plain, selectable text, with a Copy
/// button for the whole thing.</summary>
public partial class ImportReportDialog : Window
{
    public ImportReportDialog(string reportText)
    {
        InitializeComponent();
        ReportBox.Text = reportText;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard.SetText throws COMException when another process holds the clipboard; it is
        // swallowed, so Copy then does nothing.
        try { Clipboard.SetText(ReportBox.Text); }
        catch (COMException) { /* clipboard busy — nothing useful to do */ }
    }
}
