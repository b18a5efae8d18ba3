/*
 * Tests the queue of owner notices and the heartbeat ping against an in-process HTTP handler that
 * records what reaches it. Each test gets a freshly migrated SQLite file and its own handler. Both
 * are created in InitializeAsync and disposed before the folder is deleted. Notices are queued in
 * the database and sent by NotificationSender.DispatchAsync, which returns how many it delivered.
 * The manual clock decides when a failed notice is due again.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Notifications;
using Torlefen.Platform;
using Torlefen.Stubs;
using Torlefen.Trading;

namespace Torlefen.Tests.Notifications;

/// <summary>The owner's notices and the heartbeat, against the Telegram and heartbeat stand-in.</summary>
public sealed class NotificationTests : IAsyncLifetime
{
    private const string Token = "123456789:stand-in-token-abcdefghijklmnopq";
    private readonly string _folder = Directory.CreateTempSubdirectory("torlefen-notify-").FullName;
    private readonly ManualClock _clock = new(new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.Zero));
    private Database _db = null!;
    private InProcessStandIn _standIn = null!;

    public async Task InitializeAsync()
    {
        _db = Database.Open(new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = Path.Combine(_folder, "torlefen.db") });
        await Migrations.MigrateAsync(_db, _clock);
        // The handler reads the same manual clock, so the moments it records match those the tests
        // assert on.
        _standIn = StandIn.Start(() => _clock.UtcNow);
    }

    public async Task DisposeAsync()
    {
        await _standIn.DisposeAsync();
        await _db.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// The lookup always returns the given token with chat id 4242; passing another token lets a
    /// test make the send fail.
    /// </summary>
    private NotificationSender Sender(HttpClient http, string token = Token) =>
        new(_db, _clock, http, _ => Task.FromResult<(string, string)?>((token, "4242")), NullLogger.Instance);

    [Fact]
    public async Task A_notice_from_the_diary_reaches_the_chat_once_and_is_marked_sent()
    {
        await _db.WriteAsync(s => Diary.NotifyAsync(s, _clock, "riavvio", "Il bot è ripartito."));
        using var http = new HttpClient(_standIn.Handler);
        var sender = Sender(http);

        // The first dispatch delivers the notice; the second finds nothing due, so the notice is
        // not sent twice.
        Assert.Equal(1, await sender.DispatchAsync(CancellationToken.None));
        Assert.Equal(0, await sender.DispatchAsync(CancellationToken.None));
        var sent = Assert.Single(_standIn.State.Telegram.Sent);
        Assert.Equal(("4242", "Il bot è ripartito."), (sent.ChatId, sent.Text));
        // After the delivery all three counts are zero, the time field holds the clock's current
        // moment and the last field is null.
        Assert.Equal(new NotificationSummary(0, 0, 0, _clock.UtcNow, null), await sender.SummaryAsync(CancellationToken.None));
    }

    [Fact]
    public async Task A_transient_failure_is_tried_again_later_and_a_permanent_one_is_given_up()
    {
        await _db.WriteAsync(s => NotificationSender.EnqueueAsync(s, _clock, "a", "primo"));
        // Telegram does not answer in time: the notice stays in the queue for another try.
        using (var slow = new HttpClient(_standIn.Handler) { Timeout = TimeSpan.FromTicks(1) })
            Assert.Equal(0, await Sender(slow).DispatchAsync(CancellationToken.None));
        using var http = new HttpClient(_standIn.Handler);
        var sender = Sender(http);
        // A timeout counts as transient: the notice is moved to retrying and its error is kept.
        var waiting = await sender.SummaryAsync(CancellationToken.None);
        Assert.Equal((0, 1, 0), (waiting.Pending, waiting.Retrying, waiting.GaveUp));
        Assert.NotNull(waiting.LastError);

        // Before FirstRetry has passed, the notice is not tried again.
        Assert.Equal(0, await sender.DispatchAsync(CancellationToken.None));
        // Moving the clock forward by exactly FirstRetry makes the notice due, and the next
        // dispatch delivers it.
        _clock.Set(_clock.UtcNow + NotificationSender.FirstRetry);
        Assert.Equal(1, await sender.DispatchAsync(CancellationToken.None));

        // A token Telegram refuses would fail the same way every time: given up at the first try.
        await _db.WriteAsync(s => NotificationSender.EnqueueAsync(s, _clock, "b", "secondo"));
        // The send with the token bad fails. The summary that follows shows 401 in the error and
        // the notice given up, with none left retrying.
        Assert.Equal(0, await Sender(http, "bad").DispatchAsync(CancellationToken.None));
        var summary = await sender.SummaryAsync(CancellationToken.None);
        Assert.Equal((0, 0, 1), (summary.Pending, summary.Retrying, summary.GaveUp));
        Assert.Contains("401", summary.LastError);
        // Only the first notice ever reached the chat.
        Assert.Equal("primo", Assert.Single(_standIn.State.Telegram.Sent).Text);
    }

    [Fact]
    public async Task A_heartbeat_reaches_the_watch_service_and_an_address_that_is_not_http_is_refused()
    {
        using var http = new HttpClient(_standIn.Handler);
        var heartbeat = new Heartbeat(http, _clock, _ => Task.FromResult<Uri?>(new Uri("https://hc-ping.com/0f1e2d3c")),
            NullLogger.Instance);

        // BeatAsync returns true when the ping succeeds and records the clock's moment as LastOk.
        Assert.True(await heartbeat.BeatAsync(CancellationToken.None));
        Assert.Equal(_clock.UtcNow, heartbeat.LastOk);
        // The handler records the path of the configured address.
        Assert.Equal("/0f1e2d3c", Assert.Single(_standIn.State.Pings).Path);
        // Check gives null for an accepted address. It gives a non-null result for a non-http
        // scheme and for an address with no scheme at all.
        Assert.Null(Heartbeat.Check("https://hc-ping.com/0f1e2d3c"));
        Assert.NotNull(Heartbeat.Check("ftp://hc-ping.com/0f1e2d3c"));
        Assert.NotNull(Heartbeat.Check("hc-ping.com/0f1e2d3c"));
    }
}
