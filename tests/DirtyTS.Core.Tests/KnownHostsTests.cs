/*
 * Checks KnownHostsStore against a real known_hosts.json in a per-test temp folder. It covers
 * trusting, finding, checking and forgetting keys across two stores on one file, and recovering
 * from a damaged file with a kept copy and a one-time warning. It also covers re-reading after the
 * file's write time moves, refusing writes when read-only, and merging imported hosts without
 * overwriting existing ones. The Changed counter shows the event fires only when something was
 * actually written.
 */
using DirtyTS.Core.Ssh;

namespace DirtyTS.Core.Tests;

/// <summary>Trusted SSH host keys kept in known_hosts.json through <see cref="KnownHostsStore"/>.</summary>
public sealed class KnownHostsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dts-kh-" + Guid.NewGuid().ToString("N"));
    private readonly string _path;

    public KnownHostsTests()
    {
        Directory.CreateDirectory(_dir);
        _path = Path.Combine(_dir, "known_hosts.json");
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void Trusted_key_is_saved_found_by_a_new_store_and_forgotten()
    {
        var store = new KnownHostsStore(_path);
        var changes = 0;
        store.Changed += () => changes++;

        store.Trust("Srv.Example", 2222, "ssh-ed25519", "SHA256:abc");

        // A second store on the same file stands for the next session.
        var next = new KnownHostsStore(_path);
        // The lookup ignores the host's case but not the port, so port 22 finds nothing.
        Assert.Equal(new KnownHostEntry("ssh-ed25519", "SHA256:abc"), next.Find("srv.example", 2222));
        Assert.Null(next.Find("srv.example", 22));
        Assert.Equal(HostKeyCheck.Match, next.Check("SRV.example", 2222, "ssh-ed25519", "SHA256:abc"));
        // The same host and port with another key type counts as a mismatch, not as unknown.
        Assert.Equal(HostKeyCheck.Mismatch, next.Check("srv.example", 2222, "ssh-rsa", "SHA256:abc"));
        Assert.Equal(HostKeyCheck.Unknown, next.Check("other", 2222, "ssh-ed25519", "SHA256:abc"));
        Assert.Null(next.TakeLoadWarning());

        Assert.True(next.Forget("srv.example", 2222));
        // Forgetting through next also hides the entry from store, which was loaded earlier.
        Assert.Null(store.Find("srv.example", 2222));
        Assert.False(store.Forget("srv.example", 2222));
        // The subscriber is on store only, so next's successful Forget is not counted either; the
        // one change is the Trust.
        Assert.Equal(1, changes);   // the failed Forget raised nothing
    }

    [Fact]
    public void Damaged_file_reads_empty_once_warns_with_a_kept_copy_and_is_replaced_by_the_next_trust()
    {
        const string damaged = "{ \"a:22\": { not json";
        File.WriteAllText(_path, damaged);
        var store = new KnownHostsStore(_path);

        // Probe makes the store load the damaged bytes and record the warning.
        store.Probe();
        var warning = store.TakeLoadWarning();

        Assert.NotNull(warning);
        var marker = "saved to:\n";
        var at = warning!.IndexOf(marker, StringComparison.Ordinal);
        Assert.True(at >= 0, warning);
        // The copy's path is the line that follows the marker in the warning.
        var copy = warning[(at + marker.Length)..].Split('\n')[0];
        Assert.Equal(damaged, File.ReadAllText(copy));
        Assert.Empty(store.Entries());
        // The same bytes are not read again, so no second warning.
        store.Probe();
        Assert.Null(store.TakeLoadWarning());

        // Trusting after the damaged load writes a fresh file holding just the new entry, as the
        // next store confirms.
        store.Trust("h", 22, "ssh-rsa", "SHA256:x");

        var next = new KnownHostsStore(_path);
        Assert.Equal(new[] { "h:22" }, next.Entries().Keys);
        Assert.Null(next.TakeLoadWarning());
    }

    [Fact]
    public void Damaged_file_is_read_again_once_it_has_changed_on_disk()
    {
        File.WriteAllText(_path, "garbage");
        var store = new KnownHostsStore(_path);
        store.Probe();
        Assert.NotNull(store.TakeLoadWarning());

        // Another process writes a good file; its write time moves on.
        File.Delete(_path);
        new KnownHostsStore(_path).Trust("h", 22, "ssh-rsa", "SHA256:x");
        // The write time is pushed five minutes ahead so it surely differs from the one seen when
        // "garbage" was read.
        File.SetLastWriteTimeUtc(_path, DateTime.UtcNow.AddMinutes(5));

        // The earlier store reads the file again because its write time changed, and finds the new
        // host.
        Assert.NotNull(store.Find("h", 22));
    }

    [Fact]
    public void Read_only_store_refuses_writes_and_raises_nothing()
    {
        var store = new KnownHostsStore(_path, readOnly: true);
        var changes = 0;
        store.Changed += () => changes++;

        // Trust throws, so no file appears, no Changed is raised and nothing stays in memory.
        Assert.Throws<IOException>(() => store.Trust("h", 22, "ssh-rsa", "SHA256:x"));

        Assert.False(File.Exists(_path));
        Assert.Equal(0, changes);
        Assert.Null(store.Find("h", 22));
    }

    [Fact]
    public void Merge_adds_only_missing_hosts_reports_conflicts_and_remove_takes_any_case()
    {
        var store = new KnownHostsStore(_path);
        store.Trust("a", 22, "ssh-rsa", "SHA256:old");
        var changes = 0;
        store.Changed += () => changes++;

        // The keys arrive in upper case. "A:22" clashes with the trusted a:22 while "B:22" is new,
        // and both come back lower-cased below.
        var (added, changed) = store.MergeMissing(new Dictionary<string, KnownHostEntry>
        {
            ["A:22"] = new("ssh-rsa", "SHA256:new"),
            ["B:22"] = new("ssh-ed25519", "SHA256:b"),
        });

        Assert.Equal(new[] { "b:22" }, added);
        Assert.Equal(new[] { "a:22" }, changed);
        Assert.Equal("SHA256:old", store.Find("a", 22)!.Fingerprint);   // never overwritten
        Assert.NotNull(new KnownHostsStore(_path).Find("b", 22));
        // One write for the one added host, so one event, and a fresh store already sees b.
        Assert.Equal(1, changes);

        // Only conflicts: nothing written, no event.
        store.MergeMissing(new Dictionary<string, KnownHostEntry> { ["a:22"] = new("ssh-rsa", "SHA256:other") });
        Assert.Equal(1, changes);

        // Remove matches keys in any case and ignores the unknown "zzz:1"; the single real removal
        // raises one event.
        store.Remove(["B:22", "zzz:1"]);
        Assert.Null(store.Find("b", 22));
        Assert.NotNull(store.Find("a", 22));
        Assert.Equal(2, changes);
    }
}
