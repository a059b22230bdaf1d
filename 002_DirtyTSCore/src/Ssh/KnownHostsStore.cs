/*
 * Keeps trusted SSH host key fingerprints in a JSON file keyed by lower-cased host and port. Every
 * call reads the file afresh under a single lock and, after a change, writes it back whole. A file
 * that cannot be parsed reads as empty and leaves one warning for TakeLoadWarning, and it is not
 * parsed again until its last-write time changes. Writes are refused when the store is read-only,
 * and the Changed event fires after the lock is released and only when a write actually happened.
 */
using DirtyTS.Core.Storage;

namespace DirtyTS.Core.Ssh;

/// <summary>
/// SHA-256 host key fingerprints this app has been shown and the user has trusted — kept
/// separate from any SSH tool's own <c>known_hosts</c>.
/// </summary>
public sealed class KnownHostsStore
{
    private string _path;
    private bool _readOnly;
    private readonly object _gate = new();

    public KnownHostsStore(string? path, bool readOnly = false)
    {
        _path = path;
        _readOnly = readOnly;
    }

    /// <summary>True when writes are refused this session.</summary>
    public bool IsReadOnly => _readOnly;

    /// <summary>Raised after <see cref="Trust"/>, <see cref="Forget"/>, or
    /// <see cref="MergeMissing"/> actually change the stored entries — so an open sessions
    /// window can re-check whether a newly-trusted host is one of its servers.</summary>
    public event Action? Changed;

    private void Write(Dictionary<string, KnownHostEntry> all)
    {
        if (_readOnly)
            throw new IOException("known_hosts.json is read-only this session (the data folder could not be reached at startup).");
        AtomicJsonFile.Save(_path, all);
    }

    /// <summary>
    /// Example: host "Srv" on port 2222 gives "srv:2222"; host case is folded here, so dictionary
    /// lookups can stay ordinal.
    /// </summary>
    private static string Key(string host, int port) => $"{host.ToLowerInvariant()}:{port}";

    // Last-write time of a file that could not be read; while the bytes on disk are unchanged it is not read again.
    private DateTime? _corruptWriteTimeSeen;

    private Dictionary<string, KnownHostEntry> Read()
    {
        // Re-reading a file already found unreadable waits until the bytes on disk have changed.
        DateTime? writeTime;
        // If the file was seen as corrupt and its last-write time has not changed, this returns
        // empty without parsing and without a new warning. A null recorded time never matches
        // here, so a file whose time could not be read is parsed again on each call.
        if (_corruptWriteTimeSeen is { } seen && (writeTime = SafeWriteTime()) == seen)
            return new(StringComparer.Ordinal);

        var result = AtomicJsonFile.Load(_path, () => new Dictionary<string, KnownHostEntry>());
        if (result.Status == LoadStatus.Corrupt)
        {
            // Empty this time. Record which bytes we saw, and leave a warning for TakeLoadWarning.
            _corruptWriteTimeSeen = SafeWriteTime();
            _pendingWarning = "The trusted SSH host keys file (known_hosts.json) could not be read, so every server will ask to be trusted again."
                + (result.BackupPath is not null ? $" A copy of the damaged file was saved to:\n{result.BackupPath}" : "")
                + (result.Error is not null ? $"\n({result.Error})" : "");
            return new(StringComparer.Ordinal);
        }
        _corruptWriteTimeSeen = null;
        // Copying into a new ordinal dictionary gives each caller its own map to change before
        // Write.
        return new(result.Value, StringComparer.Ordinal);
    }

    private DateTime? SafeWriteTime()
    {
        // A missing file, or an I/O or access error, gives null, which Read treats as having no
        // recorded time.
        try { return File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    // Read fell back to empty this session, recorded so the user is told.
    private string? _pendingWarning;

    /// <summary>
    /// Reads the file once, so that any load warning is ready to be taken before anything else asks.
    /// </summary>
    public void Probe() { lock (_gate) Read(); }

    public string? TakeLoadWarning()
    {
        lock (_gate) { var w = _pendingWarning; _pendingWarning = null; return w; }
    }

    public HostKeyCheck Check(string host, int port, string keyType, string sha256Fingerprint)
    {
        // Find takes the lock and reads the file again, so a check reflects what is on disk at
        // that moment.
        var entry = Find(host, port);
        if (entry is null) return HostKeyCheck.Unknown;
        // A changed fingerprint OR a changed key algorithm (e.g. previously ecdsa, now rsa) is
        // both "mismatch" — trusting one without the other would defeat the point.
        return entry.KeyType == keyType && entry.Fingerprint == sha256Fingerprint
            ? HostKeyCheck.Match : HostKeyCheck.Mismatch;
    }

    /// <summary>The currently stored trusted-host entry for this host, or <c>null</c> if this host has
    /// never been trusted (distinct from <see cref="Check"/>, which also tells you whether the presented
    /// key matches or has changed since trust was first given).</summary>
    public KnownHostEntry? Find(string host, int port)
    {
        lock (_gate)
            return Read().TryGetValue(Key(host, port), out var e) ? e : null;
    }

    public void Trust(string host, int port, string keyType, string sha256Fingerprint)
    {
        lock (_gate)
        {
            var all = Read();
            all[Key(host, port)] = new(keyType, sha256Fingerprint);
            Write(all);
            // If the file was unreadable, Read returned empty, so the written file holds only this
            // entry. When Write throws because the store is read-only, neither this reset nor
            // Changed happens.
            _corruptWriteTimeSeen = null;     // the file now holds what was just written
        }
        Changed?.Invoke();
    }

    public bool Forget(string host, int port)
    {
        lock (_gate)
        {
            var all = Read();
            // A host with no entry writes nothing and raises no event.
            if (!all.Remove(Key(host, port))) return false;
            Write(all);
        }
        Changed?.Invoke();
        return true;
    }

    public IReadOnlyDictionary<string, KnownHostEntry> Entries()
    {
        lock (_gate)
            return Read();
    }

    /// <summary>
    /// Adds any key in <paramref name="incoming"/> whose host has no entry yet; never changes or
    /// removes an existing entry (every conflicting key is returned once, so the caller can
    /// report them). Keys are lower-cased, the same rule as <see cref="Check"/>/<see cref="Trust"/>.
    /// </summary>
    public (IReadOnlyList<string> Added, IReadOnlyList<string> Changed) MergeMissing(
        IReadOnlyDictionary<string, KnownHostEntry> incoming)
    {
        List<string> added;
        List<string> changed;
        lock (_gate)
        {
            var all = Read();
            added = new();
            changed = new();
            // Incoming keys are only lower-cased, so they must already be in host:port form.
            // Entries are compared by record value. The Contains check stops a key listed twice in
            // different case, such as "A:22" and "a:22", from being reported twice, and when two
            // such keys are both new, the second is treated as an existing entry.
            foreach (var (host, entry) in incoming)
            {
                var key = host.ToLowerInvariant();
                if (all.TryGetValue(key, out var existing))
                {
                    if (existing != entry && !changed.Contains(key)) changed.Add(key);
                }
                else
                {
                    all[key] = entry;
                    added.Add(key);
                }
            }
            // Nothing is written and no event fires when every host was already present, even if
            // conflicts were found.
            if (added.Count > 0)
            {
                Write(all);
                _corruptWriteTimeSeen = null;     // see Trust — a successful union clears the damage notice
            }
        }
        if (added.Count > 0) Changed?.Invoke();
        return (added, changed);
    }

    /// <summary>
    /// Drops these host keys in one read/write, not one per key. Uses the same lower-cased key
    /// scheme as <see cref="Check"/>/<see cref="MergeMissing"/> (normalised inside, so callers may pass
    /// keys in any case); absent keys are skipped, not errors.
    /// </summary>
    public void Remove(IEnumerable<string> keys)
    {
        bool changed;
        lock (_gate)
        {
            var all = Read();
            changed = false;
            foreach (var key in keys)
                changed |= all.Remove(key.ToLowerInvariant());
            if (changed) Write(all);
        }
        if (changed) Changed?.Invoke();
    }
}
