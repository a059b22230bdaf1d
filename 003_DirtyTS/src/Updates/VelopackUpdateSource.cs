/*
 * Implements the update source on top of Velopack. The constructor builds an update manager for a
 * fixed release feed and records whether the app runs from a packaged install; if construction
 * throws, it falls back to not installed. CheckForNewerAsync keeps the release it finds and
 * DownloadAsync downloads that release, so a check has to come first, and both throw when not
 * installed. PendingVersion and ApplyAfterExit read the staged release and log instead of throwing
 * when they fail.
 */
using DirtyTS.Core.Updates;
using Velopack;
using Velopack.Sources;
using IUpdateSource = DirtyTS.Core.Updates.IUpdateSource;

namespace DirtyTS.Updates;

/// <summary>
/// The Velopack rail. Polls the release feed for a newer version and stages it
/// through apply-on-next-start. Dormant outside a packaged install: a portable build
/// reports not installed and never touches the network for updates.
/// </summary>
internal sealed class VelopackUpdateSource : IUpdateSource
{
    /// <summary>
    /// Null when construction failed. Every use is gated by IsInstalled together with a null check.
    /// </summary>
    private readonly UpdateManager? _manager;
    private readonly Action<string> _log;

    /// <summary>
    /// Written by a check and read by a later download, which may run on another thread. Volatile
    /// makes the latest check visible to that read.
    /// </summary>
    private volatile UpdateInfo? _found;

    public VelopackUpdateSource(Action<string> log)
    {
        _log = log;
        try
        {
            _manager = new UpdateManager(new SimpleWebSource(UpdateSchedule.SourceUrl));
            IsInstalled = _manager.IsInstalled;
        }
        catch (Exception ex) // this rail is supporting — never kill the app for it
        {
            _log($"updater unavailable: {ex.GetType().Name}");
            _manager = null;
            IsInstalled = false;
        }
    }

    public bool IsInstalled { get; }

    /// <summary>The running version.</summary>
    public string CurrentVersion => AppVersion.Current;

    public async Task<string?> CheckForNewerAsync(CancellationToken ct)
    {
        // Throws InvalidOperationException when not installed, so callers are expected to check
        // IsInstalled first.
        var manager = Installed();

        // Keep the network check off the UI thread.
        UpdateInfo? info = await Task.Run(() => manager.CheckForUpdatesAsync(), ct).ConfigureAwait(false);
        // A check that finds nothing stores null, which turns a later DownloadAsync into a no-op.
        _found = info;
        // Null when no newer release exists. Otherwise this is the target full release's version
        // text.
        return info?.TargetFullRelease.Version.ToString();
    }

    public async Task DownloadAsync(CancellationToken ct)
    {
        var manager = Installed();
        var info = _found;
        // Nothing to download until a check has found a release.
        if (info is null) return;

        await Task.Run(() => manager.DownloadUpdatesAsync(info, null, ct), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The version that is staged but not yet applied, or null when there's nothing staged.
    /// </summary>
    public string? PendingVersion
    {
        get
        {
            // Returns null rather than throwing when not installed, unlike the check and download
            // methods.
            if (!IsInstalled || _manager is null) return null;
            try
            {
                return _manager.UpdatePendingRestart?.Version.ToString();
            }
            catch (Exception ex) // never let a pending-update probe take the app down
            {
                _log($"pending update check failed: {ex.GetType().Name}");
                return null;
            }
        }
    }

    public void ApplyAfterExit()
    {
        if (!IsInstalled || _manager is null) return;
        try
        {
            var pending = _manager.UpdatePendingRestart;
            if (pending is null) return;
            // Fire and forget: the helper waits for our PID to exit and swaps in the staged
            // version. Silent, no restart.
            _manager.WaitExitThenApplyUpdates(pending, silent: true, restart: false, restartArgs: null);
            _log($"update {pending.Version} will be applied after exit");
        }
        catch (Exception ex) // a failed hand-off just means the next normal start applies it
        {
            _log($"starting the update apply failed: {ex.GetType().Name} 0x{ex.HResult:X8}");
        }
    }

    /// <summary>
    /// Shared guard for the methods that need a working, installed manager.
    /// </summary>
    private UpdateManager Installed() =>
        IsInstalled && _manager is not null ? _manager : throw new InvalidOperationException("not installed");
}
