/*
 * The application settings, each applied as it is changed: the data folder (a switch restarts
 * DirtyTS once this dialog has closed), the backup password, an immediate backup and the time of
 * the last one, resuming a paused backup, Windows Terminal sync, and the default terminal font.
 * Everything goes through App and its BackupController. Picking a data folder that already holds
 * DirtyTS data asks whether to use that data or copy this PC's there; an empty folder gets this
 * PC's data, unless the session is read-only.
 */
using System.Windows;
using DirtyTS.Core.Backup;
using DirtyTS.Core.Storage;
using DirtyTS.Core.Terminal;
using DirtyTS.Diagnostics;
using Microsoft.Win32;

namespace DirtyTS.Views;

/// <summary>The Settings dialog, opened from the Settings menu.</summary>
public partial class SettingsDialog : Window
{
    private readonly App _app;

    public SettingsDialog(App app)
    {
        InitializeComponent();
        _app = app;
        DataFolderBox.Text = app.Paths?.DataRoot ?? "";
        ChangeFolderButton.IsEnabled = app.CanChangeDataFolder && !app.ConnectionsKeptInMemoryOnly;
        if (!app.CanChangeDataFolder)
            DataFolderNote.Text = "settings.json was damaged and could not be backed up, so the data folder can't be changed this session.";
        else if (app.ConnectionsKeptInMemoryOnly)
            DataFolderNote.Text = "The connections couldn't be saved to the data folder this session, so it can't be changed now.";
        WtSyncBox.IsChecked = app.Settings.SyncWindowsTerminal;
        FontPicker.SetFont(app.Settings.TerminalFontFamily, app.Settings.TerminalFontSize);
        // The app-wide default inherits from the built-in font.
        FontPicker.SetInherited((TerminalFonts.DefaultFamily, TerminalFonts.DefaultSize, TerminalFonts.BuiltInSource, TerminalFonts.BuiltInSource), null);
        UpdateBackup();
        if (app.Backup is { } backup)
        {
            backup.StatusChanged += OnBackupStatus;
            Closed += (_, _) => backup.StatusChanged -= OnBackupStatus;
        }
    }

    private void OnBackupStatus(BackupStatus status) => UpdateBackup();

    /// <summary>Shows whether a backup password is set, when the last backup was written, and
    /// whether a paused backup can be resumed.</summary>
    private void UpdateBackup()
    {
        var backup = _app.Backup;
        var hasPassword = backup?.HasPassword == true;
        BackupPasswordState.Text = hasPassword
            ? "A backup password is set. Enter a new one to change it."
            : "No backup password is set, so there is no automatic backup.";
        BackupNowButton.IsEnabled = hasPassword;
        LastBackupText.Text = backup?.BackupFileTime() is { } time
            ? "Last backup: " + time.ToLocalTime().ToString("g")
            : "No backup written yet.";
        ResumePanel.Visibility = _app.CanResumeBackup ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Choose the data folder" };
        if (dlg.ShowDialog(this) != true) return;
        var folder = dlg.FolderName;
        if (string.Equals(Path.TrimEndingDirectorySeparator(folder), Path.TrimEndingDirectorySeparator(DataFolderBox.Text), StringComparison.OrdinalIgnoreCase))
            return;

        var target = AppDataPaths.ForSettings(new AppSettings { DataFolder = folder });
        var copy = _app.IsSessionWritable;
        if (File.Exists(target.Connections))
        {
            var choice = DataFolderChoiceDialog.Ask(this, folder, _app.IsSessionWritable);
            if (choice == DataFolderChoiceDialog.Choice.Cancel) return;
            copy = choice == DataFolderChoiceDialog.Choice.Replace;
        }
        if (copy && !CopyDataTo(target)) return;
        if (!_app.SwitchDataFolderAndRestart(folder))
        {
            MessageBox.Show(this, "The data folder was not changed: settings.json could not be saved, or connections are still waiting to be saved to the current folder.",
                "Data folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The restart runs once this dialog has closed.
        Close();
    }

    /// <summary>Copies this PC's connections, saved passwords and known hosts into the new data
    /// folder, replacing what it holds. False, with the reason shown, when that failed.</summary>
    private bool CopyDataTo(AppDataPaths target)
    {
        if (_app.Paths is not { } from) return false;
        try
        {
            Directory.CreateDirectory(target.DataRoot);
            foreach (var (source, destination) in new[]
                     { (from.Connections, target.Connections), (from.Vault, target.Vault), (from.KnownHosts, target.KnownHosts) })
            {
                if (File.Exists(source)) File.Copy(source, destination, overwrite: true);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            AppLog.Write("copying the data to the new folder failed: " + ex.GetType().Name);
            MessageBox.Show(this, "This PC's data could not be copied to that folder, so the data folder was not changed.\n\n" + ex.Message,
                "Data folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private void SetBackupPassword_Click(object sender, RoutedEventArgs e)
    {
        var password = BackupPasswordBox.Password;
        if (password.Length == 0) { ShowBackupError("Enter a password first."); return; }
        var error = _app.SetBackupPassword(password);
        BackupPasswordBox.Clear();
        ShowBackupError(error);
        UpdateBackup();
    }

    private void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        _app.Backup?.BackupNow();
        UpdateBackup();
    }

    private void ResumeBackup_Click(object sender, RoutedEventArgs e)
    {
        _app.ClearBackupResumeNeeded();
        UpdateBackup();
    }

    private void ShowBackupError(string? error)
    {
        BackupError.Text = error ?? "";
        BackupError.Visibility = error is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Turning sync off removes the Windows Terminal folder from the tree, so that is
    /// confirmed first, with the number of connections it holds.</summary>
    private void WtSync_Click(object sender, RoutedEventArgs e)
    {
        var on = WtSyncBox.IsChecked == true;
        if (!on && _app.WtFolderConnectionCount() is { } count)
        {
            var what = count == 1 ? "1 connection" : $"{count} connections";
            var answer = MessageBox.Show(this,
                $"Turning sync off removes the Windows Terminal folder and the {what} in it from the connection tree. Turn it off?",
                "Windows Terminal sync", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes)
            {
                WtSyncBox.IsChecked = true;
                return;
            }
        }
        _app.SetWtSync(on);
    }

    private void ApplyFont_Click(object sender, RoutedEventArgs e)
    {
        if (!FontPicker.TryGetFont(out var font, out var error))
        {
            FontError.Text = error;
            FontPicker.FocusSize();
            return;
        }
        FontError.Text = "";
        _app.SetTerminalFontDefault(font?.Family, font?.Size);
    }
}
