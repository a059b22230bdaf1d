/*
 * Asks modally for the password of a file being imported. It shows the file name, with the full
 * path as tooltip, a label chosen by the caller, and an optional error from an earlier attempt.
 * Callers go only through Ask, which centres the dialog on a loaded owner or else on the screen,
 * and reports whether OK was pressed.
 */
using System.Windows;
using System.Windows.Controls;

namespace DirtyTS.Views;

public partial class FilePasswordDialog : Window
{
    public const string RoyalLabel = "Royal TS document password (leave blank if none)";
    public const string DtsxLabel = "File password (the one chosen when the file was exported, or the backup password)";

    private FilePasswordDialog(string path, string title, string label, string? error)
    {
        InitializeComponent();
        Title = title;
        FileText.Text = System.IO.Path.GetFileName(path);
        FileText.ToolTip = path;
        LabelText.Text = label;
        if (!string.IsNullOrEmpty(error))
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
        }
        Loaded += (_, _) => PasswordBox.Focus();
    }

    /// <summary>Show the dialog; the password is handed back only through the
    /// out argument, and the password box is cleared afterwards.</summary>
    public static bool Ask(Window? owner, string path, string title, string label, string? error, out string password)
    {
        var dialog = new FilePasswordDialog(path, title, label, error);
        if (owner != null && owner.IsLoaded)
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var ok = dialog.ShowDialog() == true;
        // On Cancel or close the out value is an empty string, never null.
        password = ok ? dialog.PasswordBox.Password : "";
        dialog.PasswordBox.Clear();
        return ok;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
