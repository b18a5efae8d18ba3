using System.Globalization;
using System.Text;
using Torlefen.Core;
using Torlefen.Notifications;

namespace Torlefen.Server;

/// <summary>
/// The chat's answers, read as the pages read them (the accounts view over the ledger, the risk
/// view, the diary), and its commands given as the pages' bot commands, signed "telegram". Money,
/// limits and keys are not changed from here.
/// </summary>
internal sealed class TelegramDesk(TorlefenHost host) : ITelegramDesk
{
    private const string By = "telegram";
    private const string NotReady = "Il motore non è pronto: riprova tra poco.";

    public async Task<string> StatusAsync(CancellationToken cancellationToken)
    {
        if (host.Services is not { } services) return NotReady;
        var zone = host.Config.TimeZone;
        var shell = await new ShellData(host, host.Clock).SnapshotAsync(cancellationToken).ConfigureAwait(false);
        var accounts = await AccountsView.LoadAsync(services, host.Clock, zone, cancellationToken).ConfigureAwait(false);
        var risk = await RiskView.LoadAsync(services, host.Clock, zone, cancellationToken).ConfigureAwait(false);
        var text = new StringBuilder()
            .Append(shell.BotLabel).Append(", ").Append(Format.LongDateTime(host.Clock.UtcNow, zone)).AppendLine(".")
            .Append("Posizioni aperte: ").Append(accounts.Positions.Count)
            .Append(", valore ").Append(Format.Money(accounts.Positions.Sum(p => p.ValueEur), "EUR"))
            .Append(", risultato aperto ").Append(Format.Money(accounts.OpenResultEur, "EUR", sign: true)).AppendLine(".")
            .Append("Calo dal massimo: ").Append(Format.Percent(risk.Risk.Measures.Drawdown * 100))
            .Append(" (limite ").Append(Format.Percent(-risk.Limits.DrawdownStop * 100)).Append(").");
        if (risk.Tripped.Count > 0)
            text.AppendLine().Append("Un limite di rischio è scattato: niente nuovi ingressi finché non riattivi il bot dalla pagina Rischio.");
        return text.ToString();
    }

    public async Task<string> PositionsAsync(CancellationToken cancellationToken)
    {
        if (host.Services is not { } services) return NotReady;
        var accounts = await AccountsView.LoadAsync(services, host.Clock, host.Config.TimeZone, cancellationToken)
            .ConfigureAwait(false);
        if (accounts.Positions.Count == 0) return "Nessuna posizione aperta.";
        var text = new StringBuilder();
        foreach (var p in accounts.Positions)
        {
            var symbol = Format.CurrencySymbol(p.Currency);
            text.Append(p.Symbol).Append(": ").Append(Format.Quantity(p.Quantity))
                .Append(" a ").Append(Format.Price(p.Average)).Append(' ').Append(symbol)
                .Append(", ora ").Append(Format.Price(p.Last)).Append(" (").Append(Format.Percent(p.Percent)).Append("), ")
                .AppendLine(p.Stop is { } stop ? "stop a " + Format.Price(stop) + " " + symbol : "nessuno stop");
        }
        return text.ToString().TrimEnd();
    }

    public async Task<string> TodayAsync(CancellationToken cancellationToken)
    {
        if (host.Services is not { } services) return NotReady;
        var zone = host.Config.TimeZone;
        var now = TimeZoneInfo.ConvertTime(host.Clock.UtcNow, zone);
        var midnight = new DateTimeOffset(now.Date, zone.GetUtcOffset(now.Date));
        var rows = await services.Db.ReadAsync(s => s.QueryAsync(
            "SELECT occurred_at, message FROM journal WHERE occurred_at >= @from ORDER BY occurred_at",
            r => (At: r.Moment("occurred_at"), Message: r.Text("message")), ("from", midnight)), cancellationToken)
            .ConfigureAwait(false);
        if (rows.Count == 0) return "Oggi il diario è ancora vuoto.";
        var text = new StringBuilder("Oggi:");
        foreach (var (at, message) in rows)
            text.AppendLine().Append(TimeZoneInfo.ConvertTime(at, zone).ToString("HH:mm", CultureInfo.InvariantCulture))
                .Append(' ').Append(message);
        return text.ToString();
    }

    public Task<string> PauseAsync(CancellationToken cancellationToken) => CommandAsync("pausa", cancellationToken);

    public Task<string> ResumeAsync(CancellationToken cancellationToken) => CommandAsync("riprendi", cancellationToken);

    public Task<string> StopAllAsync(CancellationToken cancellationToken) => CommandAsync("ferma", cancellationToken);

    /// <summary>The pages' bot command: the new state in words, or the reason it was refused.</summary>
    private async Task<string> CommandAsync(string command, CancellationToken cancellationToken)
    {
        if (host.Services is null) return NotReady;
        var (allowed, message) = await Endpoints.BotCommandAsync(host, command, By, cancellationToken).ConfigureAwait(false);
        if (!allowed) return message;
        return message switch
        {
            "paused" => "Bot in pausa: niente nuovi acquisti, stop e uscite proseguono.",
            "active" => "Bot ripartito.",
            _ => "«Ferma tutto» fatto: annullo gli ordini in attesa e non apro posizioni. Gli stop restano. Si riparte solo dall'interfaccia.",
        };
    }
}
