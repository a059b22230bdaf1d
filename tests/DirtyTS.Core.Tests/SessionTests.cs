/*
 * Exercises the session layer with fakes: SessionController runs over FakeTransport and
 * FakeTimeProvider, so reconnect countdowns and idle rest fire only when the test advances time,
 * and each state is asserted right after the call that causes it. The DuplexStream tests give
 * StreamPump a blocking in-memory stream, to check that data moves both ways and that the pump
 * reports its end exactly once. The last test checks LocalLaunch's fallbacks and restart keys,
 * using injected lookups in place of the real environment and file system.
 */
using DirtyTS.Core.Local;
using DirtyTS.Core.Serial;
using DirtyTS.Core.Sessions;
using Microsoft.Extensions.Time.Testing;

namespace DirtyTS.Core.Tests;

public class SessionTests
{
    /// <summary>A transport that connects at once, or throws what it is told to.</summary>
    private sealed class FakeTransport : ISessionTransport
    {
        /// <summary>
        /// Counters of transport calls; the tests compare them to count initial connects, retries
        /// and idle disconnects.
        /// </summary>
        public int Connects, Disconnects;
        public Exception? Fail;
        public event Action<DropReason>? Dropped;
        /// <summary>
        /// The attempt is counted before Fail is checked, so failed attempts also show up in
        /// Connects.
        /// </summary>
        public Task ConnectAsync(CancellationToken ct) { Connects++; return Fail is { } f ? Task.FromException(f) : Task.CompletedTask; }
        public Task DisconnectAsync() { Disconnects++; return Task.CompletedTask; }
        /// <summary>
        /// Raises Dropped on the caller's thread; the tests read the controller's state straight
        /// after this returns.
        /// </summary>
        public void Drop(DropReason reason) => Dropped?.Invoke(reason);
    }

    /// <summary>
    /// A null idle passes no idle timeout through to the controller; only the first test sets one.
    /// </summary>
    private static (SessionController, FakeTransport, FakeTimeProvider) Make(TimeSpan? idle = null)
    {
        // Timer work runs inline when there is no context to post it to.
        SynchronizationContext.SetSynchronizationContext(null);
        var time = new FakeTimeProvider();
        var host = new FakeTransport();
        // With these arguments the tests see a first countdown of 5 seconds, a second of 10, and
        // Failed after the second failed retry.
        var policy = new ReconnectPolicy(2, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30));
        return (new SessionController(host, policy, idle, time), host, time);
    }

    [Fact]
    public async Task Shown_dropped_reconnected_after_countdown_then_rests_when_idle()
    {
        var (c, host, time) = Make(TimeSpan.FromMinutes(10));
        await c.ShowAsync();
        Assert.Equal(SessionState.Connected, c.State);

        host.Drop(DropReason.Network);
        Assert.Equal(SessionState.Reconnecting, c.State);
        Assert.Equal(time.GetUtcNow() + TimeSpan.FromSeconds(5), c.NextAttemptAt);
        // One second short of the countdown, only the connect from ShowAsync has happened.
        time.Advance(TimeSpan.FromSeconds(4));
        Assert.Equal(1, host.Connects);
        time.Advance(TimeSpan.FromSeconds(1));
        Assert.Equal((2, SessionState.Connected), (host.Connects, c.State));

        // Hidden for the idle span, the session disconnects and rests; showing it again connects a
        // third time.
        c.Hide();
        time.Advance(TimeSpan.FromMinutes(10));
        Assert.Equal((SessionState.Resting, 1), (c.State, host.Disconnects));
        await c.ShowAsync();
        Assert.Equal((3, SessionState.Connected), (host.Connects, c.State));
    }

    [Fact]
    public async Task Auth_failure_during_reconnect_is_not_retried()
    {
        var (c, host, time) = Make();
        await c.ShowAsync();
        // Fail is set after the drop, so the first retry is the attempt that meets the auth error.
        host.Drop(DropReason.Network);
        host.Fail = new SessionAuthException("Permission denied");
        time.Advance(TimeSpan.FromSeconds(5));
        Assert.Equal((SessionState.Failed, true, "Permission denied"), (c.State, c.LastFailureWasAuth, c.LastError));
        // An hour later there have still been only two connects and nothing is scheduled: an auth
        // failure ends retrying.
        time.Advance(TimeSpan.FromHours(1));
        Assert.Equal(2, host.Connects);
        Assert.Null(c.NextAttemptAt);
    }

    [Fact]
    public async Task Network_failures_retry_until_the_policy_runs_out()
    {
        var (c, host, time) = Make();
        await c.ShowAsync();
        // Set before the drop, so every retry times out: the connect from ShowAsync, then two
        // failed retries, makes 3.
        host.Fail = new TimeoutException("timed out");
        host.Drop(DropReason.Network);
        time.Advance(TimeSpan.FromSeconds(5));
        // The second countdown is twice the first.
        Assert.Equal((SessionState.Reconnecting, time.GetUtcNow() + TimeSpan.FromSeconds(10)), (c.State, c.NextAttemptAt));
        time.Advance(TimeSpan.FromSeconds(10));
        Assert.Equal((SessionState.Failed, 3, "timed out"), (c.State, host.Connects, c.LastError));
    }

    [Fact]
    public async Task Refusal_fails_and_remote_end_and_own_disconnect_are_not_reconnected()
    {
        var (c, host, _) = Make();
        // A refusal on the first connect goes straight to Failed with no countdown and is not
        // flagged as auth.
        host.Fail = new SessionRefusedException("COM3 is in use");
        await c.ShowAsync();
        Assert.Equal((SessionState.Failed, false), (c.State, c.LastFailureWasAuth));

        host.Fail = null;
        await c.RetryAsync();
        // A remote end goes straight to Failed, flagged as a remote end, without reconnecting.
        host.Drop(DropReason.RemoteEnded);
        Assert.Equal((SessionState.Failed, true), (c.State, c.LastFailureWasRemoteEnd));

        await c.RetryAsync();
        // After the controller's own disconnect, a UserRequested drop leaves it Disconnected and
        // no fourth connect happens.
        await c.DisconnectAsync();
        host.Drop(DropReason.UserRequested);
        Assert.Equal((SessionState.Disconnected, 3), (c.State, host.Connects));
    }

    /// <summary>A duplex stream: reads come from a queue (an empty array ends it), writes are
    /// collected.</summary>
    private sealed class DuplexStream : Stream
    {
        public readonly System.Collections.Concurrent.BlockingCollection<byte[]> Incoming = new();
        public readonly MemoryStream Written = new();
        public readonly ManualResetEventSlim WriteSeen = new();
        public bool Closed;
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Take blocks until a chunk arrives; once Dispose completes the collection it throws
            // instead of waiting. The count argument is ignored, so each chunk must fit in the
            // caller's buffer.
            var chunk = Incoming.Take();
            chunk.CopyTo(buffer, offset);
            // An empty chunk returns 0, which marks the end of the stream.
            return chunk.Length;
        }
        /// <summary>
        /// Writes happen on the pump's side, so they are serialised under a lock, and WriteSeen
        /// tells the test a write has landed.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) { lock (Written) Written.Write(buffer, offset, count); WriteSeen.Set(); }
        public override void Flush() { }
        // Closing releases a blocked read, as closing a port or a pipe does.
        protected override void Dispose(bool disposing) { Closed = true; Incoming.CompleteAdding(); base.Dispose(disposing); }
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    [Fact]
    public void Stream_pumped_both_ways_and_its_end_reported_once()
    {
        var stream = new DuplexStream();
        var received = new System.Collections.Concurrent.ConcurrentQueue<byte>();
        var ends = 0;
        var ended = new ManualResetEventSlim();
        var pump = new StreamPump(stream, d => { foreach (var b in d.Span) received.Enqueue(b); },
            e => { Interlocked.Increment(ref ends); ended.Set(); });
        pump.Start();

        // The test waits on WriteSeen instead of assuming Send has written by the time it returns.
        pump.Send("ls\r"u8.ToArray());
        Assert.True(stream.WriteSeen.Wait(TimeSpan.FromSeconds(5)));
        stream.Incoming.Add("out"u8.ToArray());
        stream.Incoming.Add([]);
        Assert.True(ended.Wait(TimeSpan.FromSeconds(5)));
        // Disposing after the end was already reported must not report it again, so ends stays 1.
        pump.Dispose();

        Assert.Equal("ls\r"u8.ToArray(), stream.Written.ToArray());
        Assert.Equal("out"u8.ToArray(), received.ToArray());
        Assert.Equal(1, ends);
        Assert.True(stream.Closed);
    }

    [Fact]
    public void Disposing_a_pump_blocked_in_a_read_reports_its_end()
    {
        var stream = new DuplexStream();
        // Starts as a non-null exception, so the Assert.Null below proves the end callback ran and
        // passed null.
        Exception? error = new InvalidOperationException("not called");
        var pump = new StreamPump(stream, _ => { }, e => error = e);
        pump.Start();
        // The pump is blocked in Take; closing the stream releases it, and the end is reported
        // before Dispose returns.
        pump.Dispose();
        Assert.Null(error);
        Assert.True(stream.Closed);
    }

    [Fact]
    public void Local_console_falls_back_to_ComSpec_and_the_profile_and_Enter_restarts_it()
    {
        var shell = Path.Combine(Path.GetTempPath(), "shell.exe");
        var old = Environment.GetEnvironmentVariable("ComSpec");
        Environment.SetEnvironmentVariable("ComSpec", shell);
        // A whitespace-only command line falls back to ComSpec. The variable is restored in
        // finally so later tests see the old value.
        try { Assert.Equal(shell, LocalLaunch.CommandLine(" \r\n", Environment.ExpandEnvironmentVariables, File.Exists)); }
        finally { Environment.SetEnvironmentVariable("ComSpec", old); }

        var home = Path.GetTempPath();
        var missing = Path.Combine(home, Guid.NewGuid().ToString("N"));
        // The named folder does not exist, so the starting directory falls back to the home folder
        // passed in.
        Assert.Equal(home, LocalLaunch.StartingDirectory(missing, Environment.ExpandEnvironmentVariables, home, Directory.Exists));

        Assert.True(LocalLaunch.IsRestartKey("\r"u8));
        // A second encoded form of the key press is accepted as well as a bare carriage return.
        Assert.True(LocalLaunch.IsRestartKey("\u001B[13;28;13;1;0;1_"u8));
        Assert.False(LocalLaunch.IsRestartKey("x"u8));
    }
}
