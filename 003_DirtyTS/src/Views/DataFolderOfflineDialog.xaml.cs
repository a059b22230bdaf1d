/*
 * Holds start-up on a modal window until the data folder answers or the user exits. Each Retry
 * probes the folder on a worker thread and closes the window with a true result once it is found;
 * Exit closes it with false. FolderExistsWithin is a separate timed check that shows no window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DirtyTS.Diagnostics;

namespace DirtyTS.Views;

/// <summary>
/// Shown at start-up when the configured data folder can't be reached, so the user
/// can wait for it and retry instead of getting no window at all.
/// </summary>
public partial class DataFolderOfflineDialog : Window
{
    private readonly string _folder;
    private bool _closed;

    private DataFolderOfflineDialog(string folder)
    {
        InitializeComponent();
        _folder = folder;
        MessageText.Text = "Your data folder " + folder + " can't be reached.";
        Loaded += (_, _) => RetryButton.Focus();
        // Recorded so a probe that finishes after the window has closed does nothing.
        Closed += (_, _) => _closed = true;
    }

    /// <summary>
    /// Waits until <paramref name="folder"/> can be reached again. Returns true once it
    /// can, or false when the user closes the window and DirtyTS should exit.
    /// </summary>
    public static bool WaitForFolder(string folder)
    {
        return new DataFolderOfflineDialog(folder).ShowDialog() == true;
    }

    /// <summary>
    /// How long the start-up pre-check waits for the folder to answer.
    /// </summary>
    private static readonly TimeSpan StartupCheckWait = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Whether the folder answers inside <see cref="StartupCheckWait"/>.
    /// </summary>
    public static bool FolderExistsWithin(string folder)
    {
        var probe = Task.Run(() => FolderExists(folder));
        // A probe still running after three seconds counts as unreachable; it is left to finish on
        // its own, and Result is read only once it has completed.
        return probe.Wait(StartupCheckWait) && probe.Result;
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        RetryButton.IsEnabled = false;
        StillMissingText.Visibility = Visibility.Collapsed;

        bool found;
        try
        {
            // The probe can pause briefly while a network mount reconnects, so it runs off
            // the dispatcher: the window stays alive and the button stays disabled until
            // it answers, rather than looking hung.
            found = await Task.Run(() => FolderExists(_folder));
        }
        catch (Exception ex)
        {
            AppLog.Write("data folder check failed: " + AppLog.Describe(ex));
            found = false;
        }

        // The user may have exited while the probe ran; the window and its DialogResult must not
        // be touched then.
        if (_closed)
        {
            return;
        }

        if (found)
        {
            // Setting DialogResult closes the window and makes WaitForFolder return true.
            DialogResult = true;
            return;
        }

        StillMissingText.Visibility = Visibility.Visible;
        RetryButton.IsEnabled = true;
    }

    /// <summary>
    /// Whether the folder answers.
    /// </summary>
    public static bool FolderExists(string? folder)
    {
        return DirtyTS.Core.Storage.AppDataPaths.DataFolderExists(folder);
    }
}
