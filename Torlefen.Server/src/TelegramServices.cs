using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Notifications;
using Torlefen.Platform;

namespace Torlefen.Server;

/// <summary>A bot token and the chat it writes to.</summary>
internal sealed record TelegramSettings(string Token, string ChatId);

/// <summary>
/// The owner's line to the outside: Telegram's bot and chat, the queue of notices sent through
/// them, and the heartbeat to the external watch.
/// </summary>
internal sealed class TelegramServices
{
    public const string TokenName = "TELEGRAM_BOT_TOKEN";
    public const string ChatName = "TELEGRAM_CHAT_ID";
    public const string HeartbeatName = "HEARTBEAT_URL";

    private readonly SecretStore _secrets;

    public TelegramServices(Database db, SecretStore secrets, IClock clock, StartupConfig config,
        HttpMessageHandler? handler, ILogger logger)
    {
        _secrets = secrets;
        Http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // An address set at start-up wins over the one saved from the settings page.
        ConfiguredHeartbeat = config.HeartbeatUrl is { } url && Heartbeat.Check(url) is null ? new Uri(url) : null;
        Heartbeat = new Heartbeat(Http, clock, HeartbeatAddressAsync, logger);
        Sender = new NotificationSender(db, clock, Http, async ct =>
            await ReadAsync(ct).ConfigureAwait(false) is { } telegram ? (telegram.Token, telegram.ChatId) : null,
            logger);
    }

    public HttpClient Http { get; }

    /// <summary>The heartbeat address given at start-up (TORLEFEN_HEARTBEAT_URL); null when none.</summary>
    public Uri? ConfiguredHeartbeat { get; }

    public Heartbeat Heartbeat { get; }

    public NotificationSender Sender { get; }

    /// <summary>The saved bot and chat; null while either is missing.</summary>
    public async Task<TelegramSettings?> ReadAsync(CancellationToken cancellationToken)
    {
        var token = await _secrets.RevealAsync(TokenName, cancellationToken).ConfigureAwait(false);
        var chat = await _secrets.RevealAsync(ChatName, cancellationToken).ConfigureAwait(false);
        return token is null || chat is null ? null : new TelegramSettings(token, chat);
    }

    /// <summary>Sends a test message: null when it went through, else Telegram's reason.</summary>
    public async Task<string?> TestAsync(TelegramSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            await new TelegramClient(Http, settings.Token).SendAsync(settings.ChatId,
                "Torlefen: messaggio di prova. Da qui ti scrivo avvisi e riepiloghi.", cancellationToken)
                .ConfigureAwait(false);
            return null;
        }
        catch (TelegramException ex)
        {
            return Redactor.Redact(ex.Message);
        }
    }

    /// <summary>The heartbeat, every minute.</summary>
    public ScheduledJob HeartbeatJob() => new("segnale-di-vita", "Segnale di vita al servizio di controllo",
        Schedule.Every(TimeSpan.FromMinutes(1)), ct => Heartbeat.BeatAsync(ct))
    { MaxLateness = TimeSpan.FromMinutes(1) };

    private async Task<Uri?> HeartbeatAddressAsync(CancellationToken cancellationToken) =>
        ConfiguredHeartbeat ?? (await _secrets.RevealAsync(HeartbeatName, cancellationToken).ConfigureAwait(false) is { } saved
            && Heartbeat.Check(saved) is null ? new Uri(saved) : null);
}
