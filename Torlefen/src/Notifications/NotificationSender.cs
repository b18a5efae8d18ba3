using Microsoft.Extensions.Logging;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Notifications;

/// <summary>
/// The owner's notices: queued in the <c>notifications</c> table inside the caller's own
/// transaction (a notice exists only if the fact it tells of was written), then sent to the
/// configured Telegram chat by the dispatcher. A transient failure is tried again later, each wait
/// twice the one before, counted from the row's last try; Telegram's own <c>retry_after</c> holds
/// every send until it has passed. A permanent failure, or the last allowed try, ends the row as
/// failed ("non partiti") with its error kept.
/// </summary>
public sealed partial class NotificationSender
{
    /// <summary>Tries per notice before it is given up.</summary>
    public const int MaxAttempts = 6;
    /// <summary>The first wait after a transient failure; each further one doubles it.</summary>
    public static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(1);
    /// <summary>How often the dispatcher looks for due notices.</summary>
    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(5);

    readonly Database _db;
    readonly IClock _clock;
    readonly HttpClient _http;
    readonly Func<CancellationToken, Task<(string Token, string ChatId)?>> _telegram;
    readonly ILogger _logger;
    /// <summary>No send before this moment: Telegram asked to wait (<c>retry_after</c>).</summary>
    DateTimeOffset _pausedUntil;

    /// <param name="telegram">The bot token and chat, read again at every pass; null while Telegram
    /// is not configured, and the notices then wait in the queue.</param>
    public NotificationSender(Database db, IClock clock, HttpClient http,
        Func<CancellationToken, Task<(string Token, string ChatId)?>> telegram, ILogger logger)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _telegram = telegram ?? throw new ArgumentNullException(nameof(telegram));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Queue a notice in the caller's session; the dispatcher sends it.</summary>
    public static async Task EnqueueAsync(DbSession s, IClock clock, string code, string message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(clock);
        var now = clock.UtcNow;
        await s.ExecuteAsync(
            """
            INSERT INTO notifications (id, code, message, status, attempts, created_at, updated_at)
            VALUES (@id, @c, @m, @st, 0, @at, @at)
            """,
            cancellationToken,
            ("id", Ids.NewId(clock)),
            ("c", code),
            ("m", message),
            ("st", NotificationStates.Pending),
            ("at", now)).ConfigureAwait(false);
    }

    /// <summary>Send due notices until cancelled, one pass every <see cref="PollEvery"/>.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                await DispatchAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A database hiccup costs one pass; the rows stay where they were.
                LogPassFailed(_logger, exception);
            }
            await _clock.WaitUntilAsync(_clock.UtcNow + PollEvery, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One pass over the due notices, oldest first; returns how many were sent. A transient failure
    /// ends the pass, since the rest would meet the same Telegram.
    /// </summary>
    public async Task<int> DispatchAsync(CancellationToken cancellationToken)
    {
        var now = _clock.UtcNow;
        if (now < _pausedUntil || await _telegram(cancellationToken).ConfigureAwait(false) is not { } target)
            return 0;
        var pending = await _db.ReadAsync(s => s.QueryAsync(
            "SELECT id, message, attempts, updated_at FROM notifications WHERE status = @p ORDER BY created_at",
            r => (Id: r.Id("id"), Message: r.Text("message"), Attempts: (int)r.Number("attempts"), TriedAt: r.Moment("updated_at")),
            ("p", NotificationStates.Pending)), cancellationToken).ConfigureAwait(false);
        // A row tried n times waits FirstRetry × 2^(n-1) from its last try.
        var due = pending.Where(r => r.Attempts == 0 || r.TriedAt + FirstRetry * Math.Pow(2, r.Attempts - 1) <= now);

        var client = new TelegramClient(_http, target.Token);
        var sent = 0;
        foreach (var row in due)
        {
            try
            {
                await client.SendAsync(target.ChatId, row.Message, cancellationToken).ConfigureAwait(false);
            }
            catch (TelegramException exception)
            {
                var attempts = row.Attempts + 1;
                var giveUp = !exception.Transient || attempts >= MaxAttempts;
                var at = _clock.UtcNow;
                if (exception.RetryAfter is { } wait) _pausedUntil = at + wait;
                await _db.WriteAsync(s => s.ExecuteAsync(
                    "UPDATE notifications SET status = @st, attempts = @n, last_error = @e, updated_at = @at WHERE id = @id",
                    cancellationToken,
                    ("st", giveUp ? NotificationStates.Failed : NotificationStates.Pending),
                    ("n", attempts),
                    ("e", exception.Message),
                    ("at", at),
                    ("id", row.Id)), cancellationToken).ConfigureAwait(false);
                LogSendFailed(_logger, exception.Message, attempts, giveUp);
                if (giveUp)
                    continue;
                break;
            }
            var sentAt = _clock.UtcNow;
            await _db.WriteAsync(s => s.ExecuteAsync(
                "UPDATE notifications SET status = @st, attempts = attempts + 1, sent_at = @at, updated_at = @at WHERE id = @id",
                cancellationToken,
                ("st", NotificationStates.Sent), ("at", sentAt), ("id", row.Id)), cancellationToken).ConfigureAwait(false);
            sent++;
        }
        return sent;
    }

    /// <summary>The queue as the settings and system pages show it.</summary>
    public Task<NotificationSummary> SummaryAsync(CancellationToken cancellationToken) =>
        _db.ReadAsync(async s =>
        {
            var pending = await s.CountAsync("SELECT COUNT(*) FROM notifications WHERE status = @p AND attempts = 0",
                ("p", NotificationStates.Pending)).ConfigureAwait(false);
            var retrying = await s.CountAsync("SELECT COUNT(*) FROM notifications WHERE status = @p AND attempts > 0",
                ("p", NotificationStates.Pending)).ConfigureAwait(false);
            var gaveUp = await s.CountAsync("SELECT COUNT(*) FROM notifications WHERE status = @f",
                ("f", NotificationStates.Failed)).ConfigureAwait(false);
            var lastSent = await s.FirstOrDefaultAsync(
                "SELECT sent_at FROM notifications WHERE sent_at IS NOT NULL ORDER BY sent_at DESC LIMIT 1",
                r => (DateTimeOffset?)r.Moment("sent_at")).ConfigureAwait(false);
            // The error of a notice still undelivered: once everything left, nothing is wrong.
            var lastError = await s.FirstOrDefaultAsync(
                "SELECT last_error FROM notifications WHERE status <> @st AND last_error IS NOT NULL ORDER BY updated_at DESC LIMIT 1",
                r => r.Text("last_error"), ("st", NotificationStates.Sent)).ConfigureAwait(false);
            return new NotificationSummary((int)pending, (int)retrying, (int)gaveUp, lastSent, lastError);
        }, cancellationToken);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Notification not sent (attempt {Attempts}, given up: {GaveUp}): {Error}")]
    static partial void LogSendFailed(ILogger logger, string error, int attempts, bool gaveUp);

    [LoggerMessage(Level = LogLevel.Error, Message = "Notification pass failed")]
    static partial void LogPassFailed(ILogger logger, Exception exception);
}
