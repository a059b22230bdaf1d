/*
 * Ties the update check to the main window for the app's lifetime. Construction first decides and
 * shows the what's-new banner, then builds the update source and checker and starts checking. The
 * checker's status callback is posted to the window's dispatcher at background priority, and
 * StatusChanged is raised there unless the controller has been disposed. ApplyAfterExit passes any
 * staged version to the update source, to be applied once the process exits.
 */
using System.Windows.Threading;
using DirtyTS.Core.Updates;
using DirtyTS.Diagnostics;
using DirtyTS.Views;

namespace DirtyTS.Updates;

/// <summary>
/// Owns the appcast check for the app's lifetime and relays its status to the main
/// window. Marshals the checker's background callback onto the UI thread so the window
/// never has to think about threads.
/// </summary>
internal sealed class UpdateController : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly VelopackUpdateSource _source;
    private readonly UpdateChecker _checker;
    private bool _disposed;

    public UpdateController(App app, MainWindow window)
    {
        _dispatcher = window.Dispatcher;
        // Runs before the checker exists, so the banner decision depends only on the stored and
        // current versions.
        ShowBannerIfUpdated(app, window);
        _source = new VelopackUpdateSource(AppLog.Write);
        _checker = new UpdateChecker(_source, TimeProvider.System,
            _ => _dispatcher.BeginInvoke(DispatcherPriority.Background, RaiseStatusChanged),
            AppLog.Write);
        // The checker is still started when not installed, so Status still reports a state.
        if (!_source.IsInstalled) AppLog.Write("updates off: not installed");
        _checker.Start();
    }

    /// <summary>The last known update state; the footer renders it.</summary>
    public UpdateStatus Status => _checker.Status;

    /// <summary>Raised on the UI thread whenever <see cref="Status"/> changes.</summary>
    public event Action? StatusChanged;

    public Task CheckNowAsync() => _checker.CheckNowAsync();

    private void RaiseStatusChanged()
    {
        // Queued callbacks can still run after Dispose, so this guard keeps listeners from hearing
        // about a torn-down checker.
        if (!_disposed) StatusChanged?.Invoke();
    }

    /// <summary>
    /// "What's new" banner: shown only when the version changed and the new version
    /// could be recorded in the settings.
    /// </summary>
    private static void ShowBannerIfUpdated(App app, MainWindow window)
    {
        var current = AppVersion.Current;
        var seen = app.Settings.LastSeenVersion;
        var (banner, record) = UpdateBanner.Decide(current, seen);
        // When the recorded version equals the stored one, nothing is saved and no banner is
        // shown.
        if (string.Equals(record, seen, StringComparison.Ordinal)) return;
        app.Settings.LastSeenVersion = record;
        // Saved before the banner check. If saving fails, the banner stays hidden even when the
        // version changed.
        bool saved = app.SaveSettings();
        if (banner && saved)
        {
            AppLog.Write($"updated from {seen} to {current}");
            window.SetUpdateBanner(current);
        }
    }

    public void Dispose()
    {
        // The flag makes Dispose idempotent and also silences any status posts still queued.
        if (_disposed) return;
        _disposed = true;
        _checker.Dispose();
    }

    /// <summary>
    /// Waits for this process to exit, then applies the staged version.
    /// Best-effort: a downloaded update still applies on the next normal start if
    /// this hand-off never happens.
    /// </summary>
    public void ApplyAfterExit() => _source.ApplyAfterExit();
}
