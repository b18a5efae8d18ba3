/*
 * Runs the server in Docker mode with a Telegram bot token and chat id. Its Telegram HTTP traffic
 * goes to an in-process StandIn, whose TelegramChat records the messages sent and lets the test
 * write incoming ones. InitializeAsync starts both and waits for Ready, and DisposeAsync stops the
 * app before the StandIn. Tests write a command, poll until a new message appears, and read the
 * bot's state from the settings store.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Torlefen.Core;
using Torlefen.Server;
using Torlefen.Stubs;

namespace Torlefen.Tests.Telegram;

/// <summary>The chat with the bot and the periodic status, through the server against the Telegram stand-in.</summary>
public sealed class TelegramChatTests : IAsyncLifetime
{
    private const string Chat = "4242";
    private readonly string _folder = Directory.CreateTempSubdirectory("torlefen-telegram-").FullName;
    /// <summary>
    /// Starts a few minutes before the hour, so the hourly status is not due until the clock is set
    /// past it.
    /// </summary>
    private readonly ManualClock _clock = new(new DateTimeOffset(2026, 12, 15, 10, 58, 0, TimeSpan.Zero));
    /// <summary>
    /// Both are assigned in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private InProcessStandIn _stand = null!;
    private WebApplication _app = null!;

    private TorlefenHost Host => _app.Services.GetRequiredService<TorlefenHost>();

    private TelegramChat Telegram => _stand.State.Telegram;

    public async Task InitializeAsync()
    {
        _stand = StandIn.Start(() => _clock.UtcNow);
        _app = ServerApp.Build(["--platform", "docker", "--data-dir", _folder, "--urls", "http://127.0.0.1:0"],
            new ServerOverrides
            {
                Environment = new Dictionary<string, string>
                {
                    ["TORLEFEN_DB_ENGINE"] = "sqlite",
                    ["TORLEFEN_ADMIN_PASSWORD"] = "una-password-lunga",
                    ["TORLEFEN_SECRET_KEY"] = new string('k', 40),
                    ["TELEGRAM_BOT_TOKEN"] = "123456:" + new string('a', 35),
                    ["TELEGRAM_CHAT_ID"] = Chat,
                },
                Clock = _clock,
                PasswordIterations = 1000,
                TelegramHttp = _stand.Handler,
                MarketData = false,
                Trading = false,
            });
        await _app.StartAsync();
        await Host.WaitForAsync(HostMode.Ready, TimeSpan.FromSeconds(30));
    }

    public async Task DisposeAsync()
    {
        // The app stops before the StandIn it talks to. The SQLite pools are then cleared so the
        // folder can be deleted.
        await _app.StopAsync();
        await _app.DisposeAsync();
        await _stand.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task StatoAnswersTheConfiguredChatAloneAndPausaPausesTheBot()
    {
        // Another chat's command is not obeyed and not answered.
        Telegram.Write("999", "/pausa", _clock.UtcNow);

        // The /stato reply still reports the bot as active, so the /pausa from chat 999 changed
        // nothing.
        Assert.StartsWith("Bot attivo", await AskAsync("/stato"));
        // Nothing at all was sent to the other chat.
        Assert.DoesNotContain(Telegram.Sent, m => m.ChatId == "999");
        Assert.StartsWith("Bot in pausa", await AskAsync("/pausa"));
        Assert.Equal("paused", await BotStateAsync());
    }

    [Fact]
    public async Task FermaActsOnlyAfterItsConfirmation()
    {
        // /ferma only asks for /conferma. The next command, /stato, cancels the request, so the
        // state stays active.
        Assert.Contains("/conferma", await AskAsync("/ferma"));
        Assert.StartsWith("«Ferma tutto» annullato.", await AskAsync("/stato"));
        Assert.Equal("active", await BotStateAsync());

        // This time /conferma follows directly, and the bot stops.
        await AskAsync("/ferma");
        Assert.StartsWith("«Ferma tutto» fatto", await AskAsync("/conferma"));
        Assert.Equal("stopped", await BotStateAsync());
    }

    [Fact]
    public async Task TheHourlyStatusGoesOutWhenTheClockPassesTheHour()
    {
        var services = Host.Services!;
        // Setting the status to hourly schedules the stato-telegram job; nothing is sent until it
        // falls due.
        await services.Settings.SetAsync(SettingsStore.TelegramStatus.Key, "hourly", "test");
        await UntilAsync(() => services.Scheduler.Upcoming(50).Any(u => u.Name == "stato-telegram"));
        Assert.Empty(Telegram.Sent);

        _clock.Set(new DateTimeOffset(2026, 12, 15, 11, 0, 1, TimeSpan.Zero));
        // The notice queue looks every few seconds of the clock.
        await UntilAsync(() =>
        {
            // Each poll moves the clock six seconds further, so time keeps passing for the queue
            // while the test waits.
            _clock.Advance(TimeSpan.FromSeconds(6));
            // The status is recognised by a phrase it contains, and it must go to the configured
            // chat.
            return Telegram.Sent.Any(m => m.ChatId == Chat && m.Text.Contains("Calo dal massimo", StringComparison.Ordinal));
        });
    }

    /// <summary>Writes to the bot from the configured chat and returns its answer.</summary>
    private async Task<string> AskAsync(string text)
    {
        // The count is taken before writing, so any message sent after the write counts as the
        // answer, however fast it arrives.
        var before = Telegram.Sent.Count;
        Telegram.Write(Chat, text, _clock.UtcNow);
        await UntilAsync(() => Telegram.Sent.Count > before);
        // The last message is taken as the answer, and its chat is checked.
        var answer = Telegram.Sent.Last();
        Assert.Equal(Chat, answer.ChatId);
        return answer.Text;
    }

    private async Task<string?> BotStateAsync() =>
        (await Host.Services!.Settings.GetAsync(SettingsStore.BotState.Key)).Value;

    /// <summary>
    /// Here the deadline cancels Task.Delay, so a timeout ends in a TaskCanceledException rather
    /// than a failed assertion.
    /// </summary>
    private static async Task UntilAsync(Func<bool> done)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (!done()) await Task.Delay(50, deadline.Token);
    }
}
