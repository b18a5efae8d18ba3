/*
 * Builds a trading account for a guard row from stored key sets, and sends guard alerts. Create
 * returns null unless the row is demo, has matching keys with enough values, and names a handled
 * broker. AlertAsync always logs the alert and also sends it over Telegram when such keys exist.
 */
using System.Net.Http;
using Torlefen.Brokers;
using Torlefen.Core;
using Torlefen.Notifications;
using Torlefen.Trading;

namespace Torlefen.Supervision;

/// <summary>
/// Solo una riga demo ottiene un broker: per un ambiente live non ne parte mai nessuno, anche se nel
/// portafoglio è quella scelta.
/// </summary>
public static class GuardBrokers
{
    public static IBrokerAccount? Create(HttpClient http, IClock clock, GuardAccount account,
        IReadOnlyList<GuardKeys> keys)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(keys);

        // The key set must match both broker and environment; any non-demo row skips the lookup
        // and yields null.
        var set = account.Environment == "demo"
            ? keys.FirstOrDefault(k => k.Service == account.Broker && k.Environment == account.Environment)
            : null;
        if (set is null)
            return null;

        // Keys are read by position; a set with too few values, or any other broker name, yields
        // null, and both accounts get TradingConsent.None.
        return account.Broker switch
        {
            "alpaca" when set.Values.Count >= 2
                => new AlpacaTrading(http, clock, new AlpacaCredentials(set.Values[0], set.Values[1]),
                    new AlpacaTradingOptions { Environment = account.Environment }, TradingConsent.None),
            "okx" when set.Values.Count >= 3
                => new OkxTrading(http, clock, new OkxCredentials(set.Values[0], set.Values[1], set.Values[2]),
                    new OkxTradingOptions { Environment = account.Environment }, TradingConsent.None),
            _ => null,
        };
    }

    /// <summary>
    /// Telegram opzionale: senza la coppia sul portafoglio l'avviso resta solo nel giornale.
    /// </summary>
    public static async Task AlertAsync(HttpClient http, Microsoft.Extensions.Logging.ILogger logger,
        IReadOnlyList<GuardKeys> keys, string text, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(keys);

        // Line endings become spaces so each alert stays on one log line, even when Telegram is
        // not sent.
        GuardLog.Alert(logger, text.ReplaceLineEndings(" "));

        var set = keys.FirstOrDefault(k => k.Service == "telegram");
        // The first value builds the client and the second is the SendAsync recipient.
        if (set is { Values.Count: >= 2 })
            await new TelegramClient(http, set.Values[0]).SendAsync(set.Values[1],
                $"Torlefen, guardia{Environment.NewLine}{text}", cancellationToken).ConfigureAwait(false);
    }
}
