/*
 * Saves the workspace layout once changes settle. Changed restarts a two-second debounce, and when
 * it fires, the UI thread captures the state, stamps it with a sequence number and passes the
 * write to a background action. SaveFinal closes the instance, stops the timer and writes at once
 * on the calling thread. Write runs under a lock and drops any write whose number is older than
 * the last one written, so a late background write cannot overwrite the final save. Every failure
 * is caught and logged with the exception type name only.
 */
using DirtyTS.Core.Util;

namespace DirtyTS.Core.Workspace;

public sealed class WorkspaceAutosave : IDisposable
{
    private readonly Func<WorkspaceState> _capture;
    private readonly WorkspaceStore _store;
    private readonly bool _canSave;
    private readonly Action<Action> _postToUi;
    private readonly Action<Action> _runBackground;
    private readonly Action<string> _log;
    private readonly Debouncer _debounce;
    private volatile bool _enabled, _closed;
    private long _seq, _written;
    private readonly object _fileGate = new();

    public WorkspaceAutosave(Func<WorkspaceState> capture, WorkspaceStore store, bool canSave,
        TimeProvider time, Action<Action> postToUi, Action<Action> runBackground, Action<string> log)
    {
        _capture = capture; _store = store; _canSave = canSave;
        _postToUi = postToUi; _runBackground = runBackground; _log = log;
        _debounce = new Debouncer(TimeSpan.FromSeconds(2), time, OnTick);
    }

    public void Enable() => _enabled = true;
    /// <summary>
    /// Changes are ignored until Enable is called, after SaveFinal has closed the instance, and
    /// whenever saving is not allowed.
    /// </summary>
    public void Changed() { if (_enabled && !_closed && _canSave) _debounce.Trigger(); }

    private void OnTick()
    {
        try
        {
            _postToUi(() =>
            {
                try
                {
                    // This is checked again here because SaveFinal may run between the timer tick
                    // and this UI callback.
                    if (_closed) return;
                    var state = _capture();
                    var seq = ++_seq;
                    _runBackground(() => Write(state, seq));
                }
                catch (Exception ex) { Log("workspace capture failed: " + ex.GetType().Name); }
            });
        }
        catch (Exception ex) { Log("workspace save scheduling failed: " + ex.GetType().Name); }
    }

    public void SaveFinal()
    {
        if (_closed) return;
        _closed = true;
        _debounce.Dispose();
        if (!_enabled || !_canSave) return;
        try { var state = _capture(); var seq = ++_seq; Write(state, seq); }
        catch (Exception ex) { Log("workspace final save failed: " + ex.GetType().Name); }
    }

    private void Write(WorkspaceState state, long seq)
    {
        try
        {
            lock (_fileGate)
            {
                // For example, if the final save with number 5 is written first, a pending
                // background write with number 4 returns here.
                if (seq < _written) return;
                _written = seq;
                _store.Save(state);
            }
        }
        catch (Exception ex) { Log("workspace save failed: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Logging errors are swallowed so they can never escape the catch blocks that call this.
    /// </summary>
    private void Log(string m) { try { _log(m); } catch { } }
    public void Dispose() => _debounce.Dispose();
}
