/*
 * Drives BackupScheduler with a FakeTimeProvider, so its debounce wait passes only when a test
 * calls Advance. The write delegate puts each snapshot through BackupFileWriter into a temporary
 * folder. Two semaphores let a test await, within a real-time limit, the moment a snapshot is
 * taken or a write ends, and a counter records how many writes happened. Results are checked by
 * decrypting the written file with the backup password, and through the scheduler's Status and
 * BackupStatusText.
 */
using DirtyTS.Core.Backup;
using DirtyTS.Core.Model;
using DirtyTS.Core.Storage;
using Microsoft.Extensions.Time.Testing;

namespace DirtyTS.Core.Tests;

/// <summary>The automatic backup: when it writes, what holds it back, and the file it writes.</summary>
public sealed class BackupTests : IDisposable
{
    private const string Password = "backup-pw";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dts-bak-" + Guid.NewGuid().ToString("N"));
    private readonly FakeTimeProvider _time = new();
    /// <summary>
    /// Both start at zero and are released only by the scheduler's callbacks, so a WaitAsync that
    /// times out shows that step did not happen.
    /// </summary>
    private readonly SemaphoreSlim _written = new(0), _snapshotTaken = new(0);
    private int _writes;
    /// <summary>
    /// The value WriteSnapshot returned last time, fed back into the next call; it is null before
    /// the first write.
    /// </summary>
    private string? _fingerprint;

    public BackupTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // Cleanup errors are swallowed so that a file still held open cannot fail a test that has
        // already passed.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Serializes a tree holding a single connection and pairs it with the backup password;
    /// ReadBack later returns that connection's name, which is how the tests tell snapshots apart.
    /// </summary>
    private static BackupSnapshot Snapshot(string connection) => new(new DtsxPayload
    {
        Root = new Folder { Name = "Root", Children = { new Connection { Name = connection, Host = "h" } } },
        MachineName = "pc",
    }.Serialize(), Password);

    // The scheduler as the program joins it: each write goes through BackupFileWriter into _dir.
    private BackupScheduler Scheduler(string connection = "web", Func<BackupSnapshot, Task>? write = null) =>
        new(_time, () => { _snapshotTaken.Release(); return Snapshot(connection); }, write ?? (s =>
        {
            // The fixed time keeps the call independent of the clock, and the returned fingerprint
            // is stored for the next write.
            _fingerprint = BackupFileWriter.WriteSnapshot(_dir, "pc", s, _fingerprint, new DateTime(2026, 12, 18, 9, 30, 0));
            Interlocked.Increment(ref _writes);
            _written.Release();
            return Task.CompletedTask;
        }), _ => { });

    /// <summary>
    /// Passes true first and false for the other guards, the values under which these tests expect
    /// writes to go through.
    /// </summary>
    private static void Clear(BackupScheduler s) => s.SetGuards(true, false, false, false, null, BackupPauseReason.DataDamaged);

    private string ReadBack()
    {
        // The same path the write delegate fills for machine "pc", decrypted with the password the
        // snapshots were made with.
        var bytes = File.ReadAllBytes(new AppDataPaths(_dir).BackupFile("pc"));
        Assert.Equal(DtsxReadOutcome.Ok, DtsxFile.TryRead(bytes, Password, out var payload));
        return payload!.Root.Children.Single().Name;
    }

    [Fact]
    public async Task A_request_is_debounced_then_written_as_a_dtsx_that_reads_back_with_the_backup_password()
    {
        using var scheduler = Scheduler();
        Clear(scheduler);

        scheduler.RequestBackup();
        // The second request comes 1 s before the first would have fired. After one more second, a
        // full delay has passed since the first request but only 1 s since the second, so no
        // snapshot may be taken yet.
        _time.Advance(BackupScheduler.DebounceDelay - TimeSpan.FromSeconds(1));
        scheduler.RequestBackup();                      // starts the wait again
        _time.Advance(TimeSpan.FromSeconds(1));
        // 500 ms of real time is allowed for a timer that should not fire.
        Assert.False(await _snapshotTaken.WaitAsync(500));
        Assert.Equal(BackupState.PendingChanges, scheduler.Status.State);

        // A full delay after the second request, the timer fires, takes one snapshot and writes
        // it.
        _time.Advance(BackupScheduler.DebounceDelay);
        Assert.True(await _written.WaitAsync(TimeSpan.FromSeconds(10)));
        await scheduler.FlushAsync();                   // nothing left waiting: writes nothing more

        Assert.Equal(1, _writes);
        Assert.Equal(BackupState.Ok, scheduler.Status.State);
        Assert.Equal("web", ReadBack());
    }

    [Fact]
    public async Task Nothing_is_written_while_a_guard_holds_and_the_status_says_why()
    {
        using var scheduler = Scheduler();
        scheduler.RequestBackup();                      // no password yet
        await scheduler.FlushAsync();
        Assert.Equal(BackupState.Off_NoPassword, scheduler.Status.State);
        Assert.Contains("backup password", BackupStatusText.For(scheduler.Status));

        // With the password now set, readOnly alone holds writes back, and even the shutdown flush
        // refuses the snapshot and returns false.
        scheduler.SetGuards(true, false, false, readOnly: true, null, BackupPauseReason.DataDamaged);
        _time.Advance(BackupScheduler.DebounceDelay);
        await scheduler.FlushAsync();
        Assert.False(scheduler.FlushWithSnapshot(Snapshot("late"), TimeSpan.FromSeconds(5)));
        Assert.Equal(BackupState.Paused_ReadOnly, scheduler.Status.State);
        Assert.Contains("read-only", BackupStatusText.For(scheduler.Status));

        // The third guard with a file name switches the state to data damaged at once, without a
        // flush, and the status text names that file.
        scheduler.SetGuards(true, false, true, false, "connections.json", BackupPauseReason.DataDamaged);
        Assert.Equal(BackupState.Paused_DataDamaged, scheduler.Status.State);
        Assert.Contains("connections.json", BackupStatusText.For(scheduler.Status));
        Assert.Equal(0, _writes);

        Clear(scheduler);                               // the request kept meanwhile is written now
        _time.Advance(BackupScheduler.DebounceDelay);
        Assert.True(await _written.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(1, _writes);
    }

    [Fact]
    public async Task The_flush_at_shutdown_writes_the_pending_snapshot_at_once()
    {
        var scheduler = Scheduler();
        Clear(scheduler);
        scheduler.RequestBackup();

        // The shutdown flush writes the given snapshot through the same write delegate and returns
        // true once it is written within the time limit.
        Assert.True(scheduler.FlushWithSnapshot(Snapshot("at-exit"), TimeSpan.FromSeconds(10)));
        Assert.Equal("at-exit", ReadBack());
        Assert.Equal(BackupState.Ok, scheduler.Status.State);

        _time.Advance(BackupScheduler.DebounceDelay);   // the debounced request was covered
        await scheduler.FlushAsync();
        Assert.Equal(1, _writes);
        // Disposing twice must not throw.
        scheduler.Dispose();
        scheduler.Dispose();
    }

    [Fact]
    public void The_first_guards_announce_the_status_even_when_it_has_not_changed()
    {
        var seen = new List<BackupState>();
        // The snapshot source returns null and the write does nothing; only the status callback is
        // observed.
        using var scheduler = new BackupScheduler(_time, () => null, _ => Task.CompletedTask, s => seen.Add(s.State));
        scheduler.SetGuards(false, false, false, false, null, BackupPauseReason.DataDamaged);   // no password yet
        // The same guards again leave the state unchanged, so no second announcement is made.
        scheduler.SetGuards(false, false, false, false, null, BackupPauseReason.DataDamaged);

        Assert.Equal([BackupState.Off_NoPassword], seen);   // the banner's "set a backup password", once
    }

    [Fact]
    public async Task A_failed_write_shows_as_failed_with_its_reason()
    {
        // The write throws, so the request ends in Failed and the exception's message reaches the
        // status text.
        using var scheduler = Scheduler(write: _ => throw new IOException("The disk is full."));
        Clear(scheduler);
        scheduler.RequestBackup();
        await scheduler.FlushAsync();

        Assert.Equal(BackupState.Failed, scheduler.Status.State);
        Assert.Contains("The disk is full.", BackupStatusText.For(scheduler.Status));
    }

    [Fact]
    public void A_backup_file_this_machine_did_not_write_last_is_kept_before_it_is_replaced()
    {
        var target = new AppDataPaths(_dir).BackupFile("pc");
        File.WriteAllBytes(target, [1, 2, 3]);          // e.g. restored by hand

        // With no fingerprint from an earlier write, the hand-written file is copied aside before
        // it is replaced.
        var first = BackupFileWriter.WriteSnapshot(_dir, "pc", Snapshot("a"), null, new DateTime(2026, 12, 18, 9, 0, 0));
        // Passing the first write's fingerprint marks the current file as this machine's own, so
        // no second copy is made and only two .dtsx files remain.
        BackupFileWriter.WriteSnapshot(_dir, "pc", Snapshot("b"), first, new DateTime(2026, 12, 18, 9, 5, 0));

        var files = Directory.GetFiles(_dir, "*.dtsx");
        Assert.Equal(2, files.Length);                  // the backup, and the one copy kept
        Assert.Contains(files, f => f != target && File.ReadAllBytes(f).SequenceEqual(new byte[] { 1, 2, 3 }));
        Assert.Equal("b", ReadBack());
    }
}
