/*
 * These tests drive UpdateChecker against a scripted IUpdateSource and a FakeTimeProvider, so
 * scheduled checks fire only when a test calls Advance. The checker receives the source, the
 * clock, a publish callback that appends to _published and a log callback that appends to _log;
 * the tests read those lists to see what it reported. FakeSource counts calls to
 * CheckForNewerAsync and DownloadAsync, can fail either one, and can return an unfinished task so
 * a check stays open while more requests arrive. The final theory tests UpdateBanner.Decide on its
 * own, without a checker.
 */
using System.Net;
using DirtyTS.Core.Updates;
using Microsoft.Extensions.Time.Testing;

namespace DirtyTS.Core.Tests;

/// <summary>The update checker's schedule and the status it publishes, and the what's-new banner.</summary>
public sealed class UpdateTests
{
    private readonly FakeTimeProvider _time = new();
    private readonly List<UpdateStatus> _published = [];
    private readonly List<string> _log = [];

    /// <summary>
    /// Each call makes a new checker, but all of them share this test's clock and lists.
    /// </summary>
    private UpdateChecker Checker(FakeSource source) => new(source, _time, _published.Add, _log.Add);

    [Fact]
    public void Checks_a_minute_after_start_then_daily_and_a_download_stays_until_restart()
    {
        var source = new FakeSource { Newer = "1.5.0" };
        using var checker = Checker(source);

        checker.Start();
        checker.Start();   // a second start adds no second timer
        // At 59 s no check has run; the 60th second fires the first one, a minute after Start.
        _time.Advance(TimeSpan.FromSeconds(59));
        Assert.Equal(0, source.Checks);
        _time.Advance(TimeSpan.FromSeconds(1));

        var firstAt = _time.GetUtcNow();
        // One check found 1.5.0 and one download followed; a second timer would have doubled both
        // counts.
        Assert.Equal((1, 1), (source.Checks, source.Downloads));
        // The fourth field is the time of the last check and the fifth the time of the last
        // success; here both are the tick's time.
        Assert.Equal(new UpdateStatus(UpdateStatusKind.Downloaded, "1.0.0", "1.5.0", firstAt, firstAt), checker.Status);
        // Exactly one status was published, and it equals the current one.
        Assert.Equal(new[] { checker.Status }, _published);

        source.Newer = null;   // the next day finds nothing newer: the download still applies
        _time.Advance(UpdateSchedule.Interval);

        var secondAt = _time.GetUtcNow();
        Assert.Equal(2, source.Checks);
        // Kind and version stay Downloaded and 1.5.0, while both times move to the second check.
        Assert.Equal(new UpdateStatus(UpdateStatusKind.Downloaded, "1.0.0", "1.5.0", secondAt, secondAt), checker.Status);
    }

    [Fact]
    public async Task A_copy_the_installer_did_not_put_in_place_never_checks()
    {
        // A staged PendingVersion is set to show that even that is not reported when the copy is
        // not installed.
        var source = new FakeSource { IsInstalled = false, PendingVersion = "9.9" };
        using var checker = Checker(source);

        checker.Start();
        _time.Advance(TimeSpan.FromDays(2));
        // A manual check is refused as well, and Checks stays 0.
        await checker.CheckNowAsync();

        Assert.Equal(0, source.Checks);
        // NotInstalled carries no versions or times and is never published.
        Assert.Equal(new UpdateStatus(UpdateStatusKind.NotInstalled, "1.0.0", null, null, null), checker.Status);
        Assert.Empty(_published);
    }

    [Fact]
    public async Task A_failed_check_says_so_keeps_the_last_success_and_logs_only_the_error_kind()
    {
        var source = new FakeSource();
        using var checker = Checker(source);
        // A first check that finds nothing newer gives UpToDate.
        await checker.CheckNowAsync();
        var okAt = _time.GetUtcNow();
        Assert.Equal(new UpdateStatus(UpdateStatusKind.UpToDate, "1.0.0", null, okAt, okAt), checker.Status);

        _time.Advance(TimeSpan.FromHours(3));
        // The message contains a URL, so the log assertion can show the message text is not
        // written.
        source.CheckError = new HttpRequestException("no route to https://host/path", null, HttpStatusCode.ServiceUnavailable);
        await checker.CheckNowAsync();

        // The attempt time moves to now, while the last success stays at okAt.
        Assert.Equal(new UpdateStatus(UpdateStatusKind.CouldNotCheck, "1.0.0", null, _time.GetUtcNow(), okAt), checker.Status);
        // Only the exception type, a further field and the HTTP status code reach the log, with no
        // part of the message.
        Assert.Equal(new[] { "update check failed: HttpRequestException (Unknown, HTTP 503)" }, _log);
    }

    [Fact]
    public async Task A_version_staged_last_session_stands_when_the_next_download_fails()
    {
        // A version staged by an earlier session is pending, the source offers a newer one, and
        // downloading that one fails.
        var source = new FakeSource { PendingVersion = "1.4.0", Newer = "1.5.0", DownloadError = new IOException("disk full") };
        using var checker = Checker(source);

        await checker.CheckNowAsync();

        // The status still shows 1.4.0 as Downloaded. The check time is set, but the success time
        // stays null because the download failed.
        Assert.Equal(new UpdateStatus(UpdateStatusKind.Downloaded, "1.0.0", "1.4.0", _time.GetUtcNow(), null), checker.Status);
        // The log line names the exception type and then a hex value, not the message text.
        Assert.StartsWith("update download failed: IOException 0x", Assert.Single(_log));
    }

    [Fact]
    public async Task A_check_asked_for_while_one_runs_joins_it()
    {
        // The gate holds the check's result open so further requests arrive while it runs.
        var gate = new TaskCompletionSource<string?>();
        var source = new FakeSource { Pending = gate.Task };
        using var checker = Checker(source);

        var first = checker.CheckNowAsync();
        var second = checker.CheckNowAsync();
        checker.Start();
        _time.Advance(UpdateSchedule.FirstCheck);   // the timer's tick joins it too
        // Completing with null means nothing newer was found.
        gate.SetResult(null);
        await Task.WhenAll(first, second);

        // The second request gets the very same task as the first.
        Assert.Same(first, second);
        // One call reached the source, and one status was published for all three requests.
        Assert.Equal(1, source.Checks);
        Assert.Single(_published);
    }

    [Fact]
    public async Task Nothing_is_published_after_dispose_even_by_a_check_in_flight()
    {
        var gate = new TaskCompletionSource<string?>();
        var source = new FakeSource { Pending = gate.Task };
        var checker = Checker(source);
        // The status before any check, used to show it is never replaced.
        var before = checker.Status;

        var running = checker.CheckNowAsync();
        // Dispose runs while the check waits; a second Dispose must not throw.
        checker.Dispose();
        checker.Dispose();
        // The in-flight check now finds 2.0.0, after disposal.
        gate.SetResult("2.0.0");
        await running;
        // A check asked for after disposal does not reach the source, since Checks stays 1.
        await checker.CheckNowAsync();

        Assert.Empty(_published);
        Assert.Same(before, checker.Status);
        Assert.Equal(1, source.Checks);
    }

    [Fact]
    public async Task A_handler_that_throws_is_logged_and_the_status_still_stands()
    {
        var source = new FakeSource { Newer = "2.0.0" };
        // The publish callback throws on every call.
        using var checker = new UpdateChecker(source, _time, _ => throw new InvalidOperationException("ui gone"), _log.Add);

        await checker.CheckNowAsync();

        // The status was still set, and the failure was logged by exception type only.
        Assert.Equal(UpdateStatusKind.Downloaded, checker.Status.Kind);
        Assert.Equal(new[] { "update status handler failed: InvalidOperationException" }, _log);
    }

    [Theory]
    [InlineData("1.2.0", null, false)]             // first run
    [InlineData("1.2.0", " 1.2.0 ", false)]        // the same version
    [InlineData("1.2.0", "1.1.9", true)]
    [InlineData("1.2.0", "1.2", false)]            // missing parts count as 0: the same version
    [InlineData("1.2.0", "1.2.0-beta1", true)]     // a prerelease is older than its release
    [InlineData("1.2.0+b-1", "1.1.0", true)]       // a dash in build metadata is no prerelease
    [InlineData("1.2.0", "garbled", false)]
    public void Banner_shows_only_after_an_upgrade_and_always_records_the_running_version(string current, string? lastSeen, bool show)
    {
        // Decide returns whether to show the banner and the version to record. The record is the
        // current string exactly as passed in every row, even when lastSeen is garbled.
        Assert.Equal((show, current), UpdateBanner.Decide(current, lastSeen));
    }

    /// <summary>
    /// Reports 1.0.0 as the running version. Newer and CheckError can change during a test, while
    /// the other settings are fixed when the source is built.
    /// </summary>
    private sealed class FakeSource : IUpdateSource
    {
        public bool IsInstalled { get; init; } = true;
        public string CurrentVersion => "1.0.0";
        public string? PendingVersion { get; init; }
        public string? Newer { get; set; }
        public Exception? CheckError { get; set; }
        public Exception? DownloadError { get; init; }
        public Task<string?>? Pending { get; init; }
        public int Checks { get; private set; }
        public int Downloads { get; private set; }

        public Task<string?> CheckForNewerAsync(CancellationToken ct)
        {
            // The count goes up before any failure, so a failed check still counts.
            Checks++;
            if (CheckError is { } e) return Task.FromException<string?>(e);
            // A Pending task takes precedence over Newer, so a test finishes the check by
            // completing that task.
            return Pending ?? Task.FromResult(Newer);
        }

        public Task DownloadAsync(CancellationToken ct)
        {
            // Downloads are counted even when they fail.
            Downloads++;
            return DownloadError is { } e ? Task.FromException(e) : Task.CompletedTask;
        }
    }
}
