/*
 * Asked at start-up, before any other window, when settings.json is damaged and the data folder
 * could not be read back out of it: start with the default data folder, or start read-only and
 * leave the damaged file for repair.
 */
using System.Windows;
using DirtyTS.Core.Storage;

namespace DirtyTS.Views;

/// <summary>The choice between the default data folder and a read-only start after settings.json
/// was found damaged.</summary>
public partial class SettingsDamagedDialog : Window
{
    private SettingsDamagedDialog()
    {
        InitializeComponent();
        MessageText.Text = "settings.json could not be read, and the data folder it names could not be recovered from it.\n\n"
            + "Use the default data folder (" + AppDataPaths.DefaultRoot + ")? Otherwise DirtyTS starts read-only "
            + "and leaves settings.json as it is, so it can be repaired.";
    }

    /// <summary>True to go on with the default data folder; false (or closing the window) to start
    /// read-only.</summary>
    public static bool AskUseDefault() => new SettingsDamagedDialog().ShowDialog() == true;

    private void UseDefault_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
