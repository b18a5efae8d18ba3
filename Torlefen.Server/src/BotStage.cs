using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Notifications;

namespace Torlefen.Server;

/// <summary>
/// The chat with the bot: a long poll of <c>getUpdates</c> that answers the configured chat alone
/// through the desk (/stato, /posizioni, /oggi, /pausa, /riprendi, /ferma with its confirmation,
/// /aiuto), and the periodic status that <c>telegram.status</c> asks for, sent through the notice
/// queue.
/// </summary>
internal sealed partial class BotStage(TelegramServices telegram, ITelegramDesk desk, Database db,
    SettingsStore settings, IClock clock, EventBus bus, TimeZoneInfo zone, ILogger logger)
{
    /// <summary>How long Telegram holds each poll open on a quiet chat.</summary>
    public const int WaitSeconds = 30;
    public const string StatusJobName = "stato-telegram";
    /// <summary>The wait before polling again after a failure, or while Telegram is not configured.</summary>
    public static readonly TimeSpan Idle = TimeSpan.FromMinutes(1);

    private const string Help = """
        Comandi:
        /stato - il bot, le posizioni aperte e il calo dal massimo
        /posizioni - le posizioni aperte con i loro stop
        /oggi - cosa è successo oggi
        /pausa - niente nuovi acquisti; stop e uscite proseguono
        /riprendi - toglie la pausa
        /ferma - ferma tutto e annulla gli ordini in attesa (chiede conferma)
        /aiuto - questo elenco
        Soldi veri, limiti e chiavi non si cambiano da Telegram.
        """;

    private bool _stopAsked;

    /// <summary>Polls and answers until cancelled; the token and chat are read again at each poll.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        long offset = 0;
        while (true)
        {
            try
            {
                if (await telegram.ReadAsync(cancellationToken).ConfigureAwait(false) is not { } chat)
                {
                    await clock.WaitUntilAsync(clock.UtcNow + Idle, cancellationToken).ConfigureAwait(false);
                    continue;
                }
                var client = new TelegramClient(telegram.Http, chat.Token);
                foreach (var update in await client.GetUpdatesAsync(offset, WaitSeconds, cancellationToken).ConfigureAwait(false))
                {
                    offset = update.UpdateId + 1;
                    // Other chats get no answer at all.
                    if (update.ChatId != chat.ChatId || update.Text is null) continue;
                    await client.SendAsync(chat.ChatId, await AnswerAsync(update.Text, cancellationToken).ConfigureAwait(false),
                        cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                LogPollFailed(logger, Redactor.Redact(ex.Message));
                var wait = ex is TelegramException { RetryAfter: { } after } ? after : Idle;
                await clock.WaitUntilAsync(clock.UtcNow + wait, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>The answer to one message of the configured chat.</summary>
    private async Task<string> AnswerAsync(string text, CancellationToken cancellationToken)
    {
        // "/stato@nome_bot" is how a group names the bot.
        var command = text.Trim().Split(' ', '@')[0].ToLowerInvariant();
        var asked = _stopAsked;
        _stopAsked = false;
        if (asked && command == "/conferma") return await desk.StopAllAsync(cancellationToken).ConfigureAwait(false);
        var answer = command switch
        {
            "/stato" => await desk.StatusAsync(cancellationToken).ConfigureAwait(false),
            "/posizioni" => await desk.PositionsAsync(cancellationToken).ConfigureAwait(false),
            "/oggi" => await desk.TodayAsync(cancellationToken).ConfigureAwait(false),
            "/pausa" => await desk.PauseAsync(cancellationToken).ConfigureAwait(false),
            "/riprendi" => await desk.ResumeAsync(cancellationToken).ConfigureAwait(false),
            "/ferma" => Ask(),
            _ => Help,
        };
        return asked ? "«Ferma tutto» annullato.\n" + answer : answer;
    }

    private string Ask()
    {
        _stopAsked = true;
        return "Fermo tutto? Annullo gli ordini in attesa e non apro posizioni; gli stop restano e si riparte solo dall'interfaccia. "
            + "Rispondi /conferma per procedere; qualunque altro messaggio annulla.";
    }

    /// <summary>
    /// Registers the periodic status as <c>telegram.status</c> says, and again at each change of
    /// it, until cancelled. Under "never" a job registered before stays and sends nothing. The
    /// subscription is taken before the first wait, so no change made after the call is lost.
    /// </summary>
    public async Task FollowStatusAsync(Func<ScheduledJob, CancellationToken, Task> add, CancellationToken cancellationToken)
    {
        using var changes = bus.Subscribe<SettingChanged>();
        if ((await settings.GetAsync(SettingsStore.TelegramStatus.Key, cancellationToken).ConfigureAwait(false)).Value is { } every
            && every != "never")
            await add(StatusJob(every), cancellationToken).ConfigureAwait(false);
        await foreach (var change in changes.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            if (change.Key == SettingsStore.TelegramStatus.Key && change.Value != "never")
                await add(StatusJob(change.Value), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Every hour, or every evening at 20:00 in the configured zone.</summary>
    private ScheduledJob StatusJob(string every) => new(StatusJobName, SettingsStore.TelegramStatus.Label,
        every == "daily" ? Schedule.Daily(new TimeOnly(20, 0), zone) : Schedule.Every(TimeSpan.FromHours(1)),
        SendStatusAsync);

    private async Task SendStatusAsync(CancellationToken cancellationToken)
    {
        if ((await settings.GetAsync(SettingsStore.TelegramStatus.Key, cancellationToken).ConfigureAwait(false)).Value == "never")
            return;
        var status = await desk.StatusAsync(cancellationToken).ConfigureAwait(false);
        await db.WriteAsync(s => NotificationSender.EnqueueAsync(s, clock, "telegram_status", status, cancellationToken),
            cancellationToken).ConfigureAwait(false);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Telegram chat could not be read or answered: {Reason}")]
    private static partial void LogPollFailed(ILogger logger, string reason);
}
