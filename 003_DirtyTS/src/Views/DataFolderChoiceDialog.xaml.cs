/*
 * Asks, modally, whether to use the data already in a chosen folder or replace it with this PC's
 * copy, and returns the answer as a Choice.
 */
using System.Windows;

namespace DirtyTS.Views;

/// <summary>
/// Asked when the user picks a data folder that already holds DirtyTS data: use that
/// data, or take this PC's copy there.
/// </summary>
public partial class DataFolderChoiceDialog : Window
{
    public enum Choice { Cancel, UseExisting, Replace }

    /// <summary>
    /// Stays Cancel unless a button sets it, so the Cancel button or closing the window reports
    /// Cancel.
    /// </summary>
    private Choice _choice = Choice.Cancel;

    private DataFolderChoiceDialog(string folder, bool allowReplace)
    {
        InitializeComponent();
        MessageText.Text = folder + " already holds DirtyTS data (connections.json).";
        // When replacing isn't allowed, the button is hidden and the hint says why.
        if (!allowReplace)
        {
            ReplaceButton.Visibility = Visibility.Collapsed;
            ReplaceHint.Text = "DirtyTS is read-only this session, so it can't copy this PC's data there.";
        }
    }

    public static Choice Ask(Window owner, string folder, bool allowReplace)
    {
        var dialog = new DataFolderChoiceDialog(folder, allowReplace) { Owner = owner };
        dialog.ShowDialog();
        return dialog._choice;
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        _choice = Choice.UseExisting;
        DialogResult = true;
    }

    private void Replace_Click(object sender, RoutedEventArgs e)
    {
        _choice = Choice.Replace;
        DialogResult = true;
    }
}
