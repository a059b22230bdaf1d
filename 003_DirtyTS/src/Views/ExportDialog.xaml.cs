/*
 * Collects a path, the include options and a confirmed file password, then writes an encrypted
 * backup of the view model's document. Validation and the overwrite question run on the UI thread,
 * and the payload is captured there from the document and vault. StartWrite then completes,
 * encrypts and writes it on a worker thread. While that runs, SetBusy disables the form and
 * OnClosing keeps the window open, and a result message is shown before the dialog closes with
 * true.
 */
using System.Windows;
using System.Windows.Input;
using DirtyTS.Diagnostics;
using DirtyTS.Core.Backup;
using DirtyTS.Core.Ssh;
using DirtyTS.Core.Storage;
using DirtyTS.ViewModels;
using Microsoft.Win32;

namespace DirtyTS.Views;

/// <summary>
/// Takes the encrypted backup from the tree: a file password, what to include, and a
/// path. Builds the payload on the UI thread and does the encryption and the file
/// write off it, so the dialog doesn't freeze while it saves.
/// </summary>
public partial class ExportDialog : Window
{
    private readonly ConnectionTreeViewModel _vm;
    /// <summary>
    /// The full path the save dialog already asked about overwriting, so Export doesn't ask a
    /// second time for the same file.
    /// </summary>
    private string? _overwriteConfirmed;
    /// <summary>
    /// True while an export is running; it blocks a second Export and closing the window.
    /// </summary>
    private bool _busy;

    public ExportDialog(ConnectionTreeViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // The default target is the Documents folder with a file name built from today's date.
        PathBox.Text = Path.Combine(docs, DtsxFile.DefaultExportFileName(DateOnly.FromDateTime(DateTime.Now)));
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export Connections",
            Filter = "DirtyTS file (*.dtsx)|*.dtsx",
            DefaultExt = ".dtsx",
            AddExtension = true,
            OverwritePrompt = true,
        };

        // Seed the dialog with whatever the field holds: its directory, and its file
        // name. FileName takes only the name plus extension, not the whole path.
        try
        {
            var typed = PathBox.Text.Trim();
            if (typed.Length > 0)
            {
                dialog.FileName = Path.GetFileName(typed);
                var dir = Path.GetDirectoryName(typed);
                if (!string.IsNullOrEmpty(dir))
                {
                    dialog.InitialDirectory = dir;
                }
            }
        }
        catch (ArgumentException)
        {
            // Unusable as a location: the dialog opens at its own default.
        }

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        PathBox.Text = dialog.FileName;
        // The save dialog prompts on overwrite itself, so its choice is recorded as already
        // confirmed.
        _overwriteConfirmed = dialog.FileName;
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // Re-entry guard: an export already under way is not started again.
        if (_busy)
        {
            return;
        }

        ShowError(null);
        string target;
        try
        {
            var typed = PathBox.Text.Trim();
            if (typed.Length == 0)
            {
                ShowError("Choose where to save the file.");
                return;
            }
            // A name without an extension gets .dtsx, so "backup" becomes "backup.dtsx" while
            // "backup.txt" stays as typed.
            if (Path.GetExtension(typed).Length == 0)
            {
                typed += ".dtsx";
            }
            target = Path.GetFullPath(typed);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            ShowError("That isn't a valid file path.");
            return;
        }

        if (PasswordBox.Password.Length == 0)
        {
            ShowError("Enter a file password.");
            return;
        }
        if (PasswordBox.Password != ConfirmBox.Password)
        {
            ShowError("The passwords don't match.");
            return;
        }

        SetBusy(true);
        try
        {
            // Decide whether the target exists off the dispatcher: a File.Exists on an
            // unreachable network share can block for a long time, and the button would
            // sit pressed but doing nothing.
            if (!string.Equals(target, _overwriteConfirmed, StringComparison.OrdinalIgnoreCase))
            {
                // Reached only when the target isn't the path the save dialog confirmed, compared
                // ignoring case; a check that throws counts as no existing file.
                bool exists;
                try
                {
                    exists = await Task.Run(() => File.Exists(target) || Directory.Exists(target));
                }
                catch (Exception)
                {
                    exists = false;
                }
                if (exists)
                {
                    // No is the default button, so pressing Enter keeps the existing file;
                    // returning here still runs the finally that clears the busy state.
                    var replace = MessageBox.Show(this,
                        target + "\n\nalready exists. Replace it?", "Export Connections", MessageBoxButton.YesNo,
                        MessageBoxImage.Warning, MessageBoxResult.No);
                    if (replace != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }
            }

            var options = new DtsxExportOptions(PasswordsBox.IsChecked == true, KeysBox.IsChecked == true);
            // Captured on the UI thread because it reads the document and vault; each key path
            // goes through KeyPaths.Resolve with the data root.
            var payload = DtsxPayloadBuilder.Capture(_vm.Document, _vm.Vault, options,
                p => KeyPaths.Resolve(p, _vm.DataRoot));

            var missing = await StartWrite(payload, _vm.KnownHosts, target);

            var summary = DtsxFile.ExportSummary(payload, missing);
            AppLog.Write($"export: passwords {(options.IncludePasswords ? "yes" : "no")}, " +
                $"key files {payload.KeyFiles?.Count ?? 0}, missing {missing.Count}");

            // Busy must be cleared before DialogResult is set, or OnClosing would cancel the
            // close; it also drops the wait cursor before the summary box.
            SetBusy(false);
            PasswordBox.Clear();
            ConfirmBox.Clear();
            MessageBox.Show(this, summary + "\n\nSaved to:\n" + target, "Export Connections",
                MessageBoxButton.OK, missing.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the exception type is logged; its message is shown to the user.
            AppLog.Write("export failed: " + ex.GetType().Name);
            ShowError("The file could not be written: " + ex.Message);
        }
        catch (Exception ex)
        {
            AppLog.Write("export failed: " + ex.GetType().Name);
            ShowError("The export failed (" + ex.GetType().Name + "). No file was written.");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Completes, encrypts and writes off the UI thread, so the window doesn't look hung
    /// while a slow disk or network share takes its time. It is handed finished data and
    /// touches no main-owned state.
    /// </summary>
    private Task<IReadOnlyList<string>> StartWrite(DtsxPayload payload,
        KnownHostsStore? knownHosts, string target)
    {
        // Read here on the UI thread, since the password control can't be touched from the worker.
        var password = PasswordBox.Password;
        return Task.Run(() =>
        {
            // Without a known-hosts store, the payload is completed with an empty set of host
            // entries.
            var entries = knownHosts?.Entries() ?? new Dictionary<string, KnownHostEntry>();
            var missing = DtsxPayloadBuilder.Complete(payload, entries, ReadKeyFile);
            var envelope = DtsxEnvelope.Encrypt(payload.Serialize(), password);
            DtsxFile.Write(target, envelope);
            // The list holds what Complete reported missing; a non-empty list turns the summary
            // into a warning.
            return missing;
        });
    }

    /// <summary>
    /// Reads a key file for <see cref="DtsxPayloadBuilder.Complete"/>. Runs off the
    /// dispatcher, and a key that can't be read is the same case as one the user
    /// deleted, so every IO failure collapses to null rather than killing the export.
    /// </summary>
    private static byte[]? ReadKeyFile(string path)
    {
        try
        {
            // Only IO and access failures become null; other exceptions still end the export.
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        FormPanel.IsEnabled = !busy;
        ExportButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        BusyText.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // The override applies across the whole app, and null restores normal cursors.
        Mouse.OverrideCursor = busy ? Cursors.Wait : null;
    }

    private void ShowError(string? message)
    {
        ErrorText.Text = message ?? "";
        ErrorText.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // A write already running can't be stopped, so the window stays open until it ends.
        if (_busy)
        {
            // Cancel is disabled while busy, but the title bar close and Alt+F4 still reach here.
            e.Cancel = true;
        }
        base.OnClosing(e);
    }
}
