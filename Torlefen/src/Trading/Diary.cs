using System.Text.Json;
using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Notifications;

namespace Torlefen.Trading;

// The diary of what the software did and why (ADRs 0030, 0032): one timestamped,
// readable line per event rather than per tick.
public static class DiaryKinds
{
    /// <summary>
    /// These Italian words are the values stored in journal.kind. Changing one leaves earlier rows
    /// under the old word.
    /// </summary>
    public const string Orders = "Ordini";
    public const string Decisions = "Decisioni";
    public const string System = "Sistema";
    public const string News = "Notizie";
    public const string Learning = "Apprendimento";

    // The closed set the screen offers for filtering, in display order.
    public static readonly IReadOnlyList<string> All = [Orders, Decisions, System, News, Learning];
}

public static class Diary
{
    // The text a person reads, e.g. 'Comprato 1 LDO/EUR a 1,223'. Callers build
    // these with Format so the amounts match what the rest of the app shows.
    public static Task WriteAsync(
        DbSession s, IClock clock, string kind, string code, string message,
        object? observations = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(clock);
        // Read once, so the same instant fills both occurred_at and created_at through the single
        // @at parameter.
        var now = clock.UtcNow;
        // A null observations writes SQL null; anything else is serialized as JSON by its runtime type.
        return s.ExecuteAsync(
            """
            INSERT INTO journal (id, occurred_at, kind, code, message, data, created_at)
            VALUES (@id, @at, @k, @c, @m, @d, @at)
            """,
            cancellationToken,
            ("id", Ids.NewId(clock)),
            ("at", now),
            ("k", kind),
            ("c", code),
            ("m", message),
            ("d", observations is null ? null : new DbJson(JsonSerializer.Serialize(observations))));
    }

    // The diary line plus a notification to the owner's configured devices. The
    // two share a code: Sistema events are the owner's to know about (ADR 0030),
    // so anything reaching the diary as a system fact is worth one push as well.
    public static async Task NotifyAsync(
        DbSession s, IClock clock, string code, string message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(clock);
        // The diary line goes first; if writing it throws, no notification is enqueued.
        await WriteAsync(s, clock, DiaryKinds.System, code, message, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        await NotificationSender.EnqueueAsync(s, clock, code, message, cancellationToken).ConfigureAwait(false);
    }
}

// How a decision is worded for a person: compressed, with the company and currency
// spelled out, none of the code's internal names.
public static class DiaryText
{
    // 'LDO-EUR' is the code; the screen says 'LDO/EUR'.
    public static string Shown(string symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Every dash is replaced, not only the first.
        return symbol.Replace('-', '/');
    }

    // The crypto part of a pair: the free-text copy names coins, and says euro/dollar
    // once rather than after every one of the four.
    public static string Coin(string symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var at = symbol.IndexOf('-', StringComparison.Ordinal);
        // Only the text before the first dash is kept. With no dash, or a dash at the start, the
        // symbol is returned whole.
        return at > 0 ? symbol[..at] : symbol;
    }

    // 'A', 'A e B', 'A, B e C'.
    public static string List(IEnumerable<string> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Materialized once because both the count and the last item are needed. No items gives an
        // empty string.
        var all = items.ToList();
        // No comma before 'e': three items give 'A, B e C'.
        return all.Count switch
        {
            0 => "",
            1 => all[0],
            _ => string.Join(", ", all.Take(all.Count - 1)) + " e " + all[^1],
        };
    }

    // A level (stop, limit, threshold), worded for a person: values of a thousand
    // or more get no decimals, smaller ones two, and those below one four.
    public static string Level(decimal value, string currency)
        => Math.Abs(value) >= 1000m
            ? Format.Money(value, currency, false, 0)
            : Format.Number(value, Math.Abs(value) >= 1m ? 2 : 4) + "\u00A0" + Format.CurrencySymbol(currency);

    // 'Comprato 1 LDO/EUR a 1,223 €: 6,33 € in 2 giorni. <reason>'.
    public static string Fill(
        OrderSide side, decimal quantity, string symbol, bool crypto,
        decimal price, string currency, string? reason = null, ClosedTrade? closed = null)
    {
        var bought = side == OrderSide.Buy;
        // Plural for anything but exactly 1, so 0,5 of a coin reads 'Comprati'. Crypto takes
        // masculine endings, other instruments feminine ones.
        var single = quantity == 1m;
        var verb = bought
            ? crypto
                ? single ? "Comprato" : "Comprati"
                : single ? "Comprata" : "Comprate"
            : crypto
                ? single ? "Venduto" : "Venduti"
                : single ? "Venduta" : "Vendute";
        // The no-break space keeps the amount and its currency symbol on one line.
        var line = $"{verb} {Format.Quantity(quantity)} {Shown(symbol)} a "
            + $"{Format.Price(price)}\u00A0{Format.CurrencySymbol(currency)}";
        if (closed is not null)
            line += $": {Format.Money(closed.Result, currency, sign: true)} {Days(closed.Days)}";
        // The reason is trimmed, and a blank one adds nothing after the closing period.
        return line + "." + (string.IsNullOrWhiteSpace(reason) ? "" : " " + reason.Trim());
    }

    // '0 giorni' never reads as a person would say it.
    public static string Days(int days)
        => days switch
        {
            > 1 => $"in {days} giorni",
            1 => "in 1 giorno",
            _ => "in giornata",
        };

    public static string StopRaised(string symbol, decimal from, decimal to, string currency)
        => $"Alzato lo stop di {Shown(symbol)} da {Level(from, currency)} a {Level(to, currency)}. "
            + "Lo stop segue il prezzo quando sale.";

    public static string StopLowered(string symbol, decimal from, decimal to, string currency)
        => $"Spostato lo stop di {Shown(symbol)} da {Level(from, currency)} a {Level(to, currency)}.";

    public static string StopsReplaced(int count)
        => count == 1
            ? "Rimesso 1 stop giornaliero sulle frazioni di azione."
            : $"Rimessi {count} stop giornalieri sulle frazioni di azione.";

    // The day's changes, which coins are still held, and how many stay out
    // because they set no new highs.
    public static string CryptoClose(DecisionSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // Coins are named through Coin, so the pair's currency is dropped from every name.
        var text = "Chiusura giornaliera crypto: " + Changes(summary, Coin) + ".";
        var kept = summary.Held.Select(Coin).ToList();
        if (kept.Count > 0)
            text += kept.Count == 1
                ? " " + kept[0] + " resta in tendenza."
                : " " + List(kept) + " restano in tendenza.";
        // 'Le altre' is used only when some coin was already named as held or bought; otherwise
        // the count stands alone. Sold, increased or reduced coins do not count here.
        if (summary.Outside > 0)
            text += summary.Outside == 1
                ? " L'altra moneta resta fuori: non ha segnato nuovi massimi."
                : $" {(kept.Count + summary.Bought.Count > 0 ? "Le altre" : "Le")} "
                    + $"{summary.Outside} monete restano fuori: nessuna ha segnato nuovi massimi.";
        return text;
    }

    public static string StockSignals(DecisionSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // Stock names go in as given, without Shown, unlike the observation wording.
        var text = summary.HasChanges
            ? "Azioni: domani " + Changes(summary, s => s) + "."
            : "Azioni: nessun nuovo acquisto.";
        if (summary.Held.Count > 0)
            text += summary.Held.Count == 1
                ? " " + summary.Held[0] + " resta aperta."
                : " " + List(summary.Held) + " restano aperte.";
        return text;
    }

    public static string Observed(string strategy, DecisionSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        var name = StrategyNames.Label(strategy);
        // The HasChanges branch relies on at least one list being non-empty, since Conditional
        // returns an empty string otherwise.
        return summary.HasChanges
            ? $"{name}, in osservazione: avrei " + Conditional(summary)
                + ". Nessun ordine: registro solo il segnale."
            : $"{name}, in osservazione: nessun cambio. Registro solo il segnale.";
    }

    // The calculation could not run on fresh data — it must never silently decline
    // to decide. The day's evaluation is skipped and says so plainly.
    public static string NoData(string strategy, string what)
        => $"{StrategyNames.Label(strategy)}: nessuna decisione oggi. Mancano {what}: non apro nuove posizioni.";

    // Catch-up after downtime (ADR 0027): a missed job is recovered once, inside
    // the recovery window, rather than replayed on top of the action that already
    // supersedes it.
    public static string Recovered(string what, DateTimeOffset due, TimeZoneInfo zone)
        => $"Recuperato un lavoro saltato: {what} (previsto alle {TimeZoneInfo.ConvertTime(due, zone):HH:mm}).";

    // A missed job is dropped, not replayed, when its action would be stale or
    // superseded once the software is back (ADR 0027).
    public static string Skipped(string what, string reason) => $"Saltato: {what}. {reason}";

    // An order the previous ended session left non-terminal is settled first,
    // because recovery must not assume the software ordered only at the moments
    // the writer was alive (ADR 0027).
    public static string RestartedOrder(bool sale, string symbol)
        => sale
            ? "Alla ripartenza ho annullato la vendita di " + Shown(symbol)
                + " rimasta aperta: la vendita già decisa riparte subito con un ordine nuovo."
            : "Alla ripartenza ho annullato l'acquisto di " + Shown(symbol)
                + " rimasto aperto: lo ripropongo con le regole del recupero.";

    // An entry whose price moved past the limit during the outage is dropped
    // rather than chased at the new price (ADR 0027).
    public static string EntryDropped(string symbol, decimal movedPercent, decimal limitPercent)
        => $"Scartato l'acquisto di {Shown(symbol)}: il prezzo si è mosso del "
            + $"{Format.Percent(movedPercent, 1, false)} dall'orario previsto, oltre il limite del "
            + $"{Format.Percent(limitPercent, 0, false)}.";

    // The line reporting how long the software was down and that missed jobs
    // were recovered under the recovery rules (ADR 0030).
    public static string Absence(TimeSpan absence)
        => "Sono stato fermo per " + Duration(absence) + ". Ho ripreso i lavori saltati con le regole del recupero.";

    // '2 giorni e 7 ore', '3 ore', '40 minuti'.
    public static string Duration(TimeSpan span)
    {
        static string Unit(int n, string one, string many) => n == 1 ? $"1 {one}" : $"{n} {many}";
        // Only the two largest units are shown, and smaller ones are truncated: 2 days, 7 hours
        // and 40 minutes reads '2 giorni e 7 ore'.
        if (span.TotalDays >= 1)
        {
            var days = (int)span.TotalDays;
            return span.Hours > 0
                ? Unit(days, "giorno", "giorni") + " e " + Unit(span.Hours, "ora", "ore")
                : Unit(days, "giorno", "giorni");
        }
        if (span.TotalHours >= 1)
        {
            var hours = (int)span.TotalHours;
            return span.Minutes > 0
                ? Unit(hours, "ora", "ore") + " e " + Unit(span.Minutes, "minuto", "minuti")
                : Unit(hours, "ora", "ore");
        }
        // Under an hour the minutes are rounded, with a floor of 1. 20 seconds, zero or a negative
        // span read '1 minuto', and 59 minutes 40 seconds rounds to '60 minuti'.
        return Unit(Math.Max(1, (int)Math.Round(span.TotalMinutes)), "minuto", "minuti");
    }

    // What already happened, in the owner's own words: buy, increase, reduce, sell.
    private static string Changes(DecisionSummary s, Func<string, string> name)
    {
        // Parts always follow the order buy, increase, reduce, sell.
        var parts = new List<string>();
        if (s.Bought.Count > 0) parts.Add("compro " + List(s.Bought.Select(name)));
        if (s.Increased.Count > 0) parts.Add("aumento " + List(s.Increased.Select(name)));
        if (s.Reduced.Count > 0) parts.Add("riduco " + List(s.Reduced.Select(name)));
        if (s.Sold.Count > 0) parts.Add("vendo " + List(s.Sold.Select(name)));
        // When every list is empty this reads 'nessun cambio', so the caller's sentence stays
        // whole.
        return parts.Count > 0 ? string.Join(", ", parts) : "nessun cambio";
    }

    // The same changes as a reported plan for an observation mode: it would
    // select these, and under an inactive account places no order (ADR 0031).
    private static string Conditional(DecisionSummary s)
    {
        var parts = new List<string>();
        if (s.Bought.Count > 0) parts.Add("comprato " + List(s.Bought.Select(Shown)));
        if (s.Increased.Count > 0) parts.Add("aumentato " + List(s.Increased.Select(Shown)));
        if (s.Reduced.Count > 0) parts.Add("ridotto " + List(s.Reduced.Select(Shown)));
        if (s.Sold.Count > 0) parts.Add("venduto " + List(s.Sold.Select(Shown)));
        return string.Join(", ", parts);
    }
}
