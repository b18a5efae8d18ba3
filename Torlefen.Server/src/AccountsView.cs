/*
 * Builds the read model for the accounts page. It loads accounts, instruments, trades, open orders
 * and residues inside one database read, then keeps only one world, real or simulated, and
 * converts position values and results into euros with the latest stored EUR/USD rate. LoadAsync
 * drives the whole path: it takes equities and positions from the ledger and each account's state
 * from the reconciler, works out the US market session, and turns open orders into pending rows.
 * The finished record sums its euro totals on demand and can export its positions as a
 * semicolon-separated sheet with comma decimals.
 */
using System.Globalization;
using System.Text;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Trading;

namespace Torlefen.Server;

/// <summary>Gli account e i loro insiemi nel mondo scelto, già tradotti in euro e pronti per la vista.</summary>
internal sealed record AccountsView(IReadOnlyList<AccountCard> Accounts, IReadOnlyList<PositionRow> Positions,
    IReadOnlyList<PendingRow> Pending, int PendingOthers, bool AlpacaStops,
    IReadOnlyList<ResidueRow> Residues, IReadOnlyList<StrategySlice> Slices,
    decimal? UsdRate, DateOnly? RateDay, decimal? FxEffect, bool MarketOpen, DateTimeOffset MarketNext)
{
    public bool HasAccounts => Accounts.Count > 0;
    public decimal TotalEur => Accounts.Sum(a => a.Eur(a.Equity));
    public decimal CashEur => Accounts.Sum(a => a.Eur(a.Cash));
    public decimal InvestedEur => Accounts.Sum(a => a.InvestedEur);
    public decimal ResultEur => Accounts.Sum(a => a.Eur(a.Result));
    /// <summary>
    /// Unlike the other totals, this one sums the position rows, whose euro results were already
    /// rounded to cents in LoadAsync, not the account cards.
    /// </summary>
    public decimal OpenResultEur => Positions.Sum(p => p.ResultEur);

    /// <summary>Legge account, posizioni, ordini aperti e residui del mondo scelto e li traduce in euro.</summary>
    public static async Task<AccountsView> LoadAsync(AppServices services, IClock clock, TimeZoneInfo zone, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Without wired trading services, a new Ledger and Reconciler are built over the same
        // database and clock, so the view still loads.
        var ledger = services.Trading?.Ledger ?? new Ledger(services.Db, clock);
        var reconciler = services.Trading?.Reconciler ?? new Reconciler(services.Db, clock, ledger);
        var configuredRate = await new FxStore(services.Db, clock).LatestAsync("EUR", "USD", cancellationToken).ConfigureAwait(false);
        // With no stored rate, usdRate becomes 0. Rebase treats 0 as "do not convert", so dollar
        // amounts then pass through unchanged.
        var usdRate = configuredRate?.Rate ?? 0m;

        // All five queries run in a single read callback. Instruments come back keyed by id, and
        // ToDictionary would throw if two rows shared an id.
        var summary = await services.Db.ReadAsync(async s =>
        {
            var a = await s.QueryAsync("SELECT id, name, broker, environment, base_currency FROM accounts ORDER BY broker DESC, created_at",
                r => (Id: r.Id("id"), Name: r.Text("name"), Broker: r.Text("broker"), Environment: r.Text("environment"), Currency: r.Text("base_currency"))).ConfigureAwait(false);
            var i = await s.QueryAsync("SELECT id, symbol, name, quote_currency FROM instruments",
                r => (Id: r.Id("id"), Symbol: r.Text("symbol"), Name: r.TextOrNull("name"), Quote: r.TextOrNull("quote_currency"))).ConfigureAwait(false);
            var trades = await s.QueryAsync("SELECT account_id, realized, fees FROM trades",
                r => (Account: r.Id("account_id"), Realized: r.Money("realized"), Fees: r.Money("fees"))).ConfigureAwait(false);
            // Only orders in created, submitted or partially_filled count as open. A missing
            // purpose reads as "entry", a missing filled quantity as 0, a missing time in force as
            // "day", and a null step stays null.
            var orders = await s.QueryAsync("SELECT account_id, instrument_id, side, order_type, purpose, quantity, filled_quantity, limit_price, stop_price, time_in_force, step, created_at, updated_at FROM orders WHERE status IN ('created', 'submitted', 'partially_filled') ORDER BY created_at, id",
                r => new OpenOrder(r.Id("account_id"), r.Id("instrument_id"), r.Text("side"), r.Text("order_type"),
                    r.TextOrNull("purpose") ?? "entry", r.Money("quantity"), r.MoneyOrNull("filled_quantity") ?? 0m, r.MoneyOrNull("limit_price"),
                    r.MoneyOrNull("stop_price"), r.TextOrNull("time_in_force") ?? "day", r.IsNull("step") ? null : (int)r.Number("step"),
                    r.Moment("created_at"), r.Moment("updated_at"))).ConfigureAwait(false);
            var residues = await s.QueryAsync("SELECT account_id, instrument_id, quantity, value, currency, created_at FROM residues ORDER BY created_at DESC",
                r => (Account: r.Id("account_id"), Instrument: r.Id("instrument_id"), Quantity: r.Money("quantity"),
                    Value: r.Money("value"), Currency: r.Text("currency"), Recorded: r.Moment("created_at"))).ConfigureAwait(false);
            return (a, i.ToDictionary(x => x.Id), trades, orders, residues);
        }, cancellationToken).ConfigureAwait(false);
        var all = summary.a;
        var instruments = summary.Item2;
        var trades = summary.trades;
        var orders = summary.orders;

        // Il mondo reale se c'è almeno un account reale, altrimenti quello simulato: i due non vanno mai sommati.
        var world = all.Any(a => TradingEnvironments.World(a.Environment) == "real") ? "real" : "simulated";
        all = [.. all.Where(a => TradingEnvironments.World(a.Environment) == world)];
        // The ids of the chosen world filter the ledger's equities and positions, which cover
        // every account. This also guarantees that the later lookups by account id find a match.
        var shown = all.Select(a => a.Id).ToHashSet();
        var equities = (await ledger.EquitiesAsync(cancellationToken).ConfigureAwait(false)).Where(e => shown.Contains(e.AccountId)).ToList();
        var balances = (await ledger.PositionsAsync(cancellationToken: cancellationToken).ConfigureAwait(false)).Where(p => shown.Contains(p.AccountId)).ToList();

        // Il cambio con cui tradurre in euro, per account: l'ultimo EUR/USD per i conti in dollari, 1 per gli altri.
        var rates = all.ToDictionary(a => a.Id, a => a.Currency == "USD" ? usdRate : 1m);
        // Divides by the rate only when it is positive and not 1. For example, 110 with a rate of
        // 1.10 gives 100, while a rate of 0 or 1 leaves 110.
        static decimal Rebase(decimal rate, decimal amount) => rate > 0 && rate != 1 ? amount / rate : amount;
        var currencies = all.ToDictionary(a => a.Id, a => a.Currency);
        // Each position's value is rounded to cents first. Item1 keeps that rounded value in the
        // account's currency for the card's invested total, and Item2 is the euro row. Rows are
        // sorted by euro value, largest first.
        var rows = balances.Select(p =>
        {
            // An unknown instrument yields a default tuple, so the symbol shows as "?", the name
            // as empty, and the currency falls back to the account's base currency.
            var instrument = instruments.GetValueOrDefault(p.InstrumentId);
            var rounded = Math.Round(p.Value, 2, MidpointRounding.AwayFromZero);
            return (rounded, new PositionRow(p.AccountId,
                all.First(a => a.Id == p.AccountId).Broker, instrument.Symbol ?? "?", instrument.Name ?? "", p.Strategy,
                p.Quantity, p.AveragePrice, p.LastPrice ?? p.AveragePrice, p.StopPrice, instrument.Quote ?? currencies[p.AccountId],
                p.OpenedAt, Math.Round(Rebase(rates[p.AccountId], rounded), 2, MidpointRounding.AwayFromZero),
                Math.Round(Rebase(rates[p.AccountId], p.Unrealized), 2, MidpointRounding.AwayFromZero)));
        }).OrderByDescending(r => r.Item2.ValueEur).ToList();

        var accounts = new List<AccountCard>();
        foreach (var a in all)
        {
            // Cash and flows come from the ledger equities. Invested amounts come from the rounded
            // rows, in both the account currency and euros. Realized results and fees are summed
            // over all of the account's trades. The reconciler is awaited once per account, one
            // after another.
            var own = equities.Where(e => e.AccountId == a.Id).ToList();
            var ownPositions = balances.Where(p => p.AccountId == a.Id).ToList();
            var ownRows = rows.Where(r => r.Item2.AccountId == a.Id).ToList();
            var state = await reconciler.StateAsync(a.Id, cancellationToken).ConfigureAwait(false);
            var realized = trades.Where(t => t.Account == a.Id).Sum(t => t.Realized);
            var fees = trades.Where(t => t.Account == a.Id).Sum(t => t.Fees);
            accounts.Add(new AccountCard(a.Id, a.Name, a.Broker, a.Environment, a.Currency,
                own.Sum(e => e.Cash), ownRows.Sum(r => r.Item1), ownRows.Sum(r => r.Item2.ValueEur),
                ownPositions.Select(p => p.InstrumentId).Distinct().Count(), realized, ownPositions.Sum(p => p.Unrealized), fees,
                own.Sum(e => e.Flows), state, rates[a.Id]));
        }
        var byId = accounts.ToDictionary(c => c.Id);
        var calendar = services.MarketData?.UsCalendar;
        var market = MarketState(calendar, clock.UtcNow);
        // Orders are filtered to the shown accounts before PendingRows, because that method
        // indexes the card dictionary by account id.
        var prepended = PendingRows(orders.Where(o => shown.Contains(o.Account)).ToList(), byId, instruments.ToDictionary(i => i.Key, i => i.Value.Symbol),
            balances, market.Open, market.Next, clock.UtcNow, zone);

        // The rate reported to the view stays null when nothing is stored, unlike usdRate, which
        // became 0.
        var rate = configuredRate?.Rate;
        // Reads the fx_effect of the latest total snapshot for this world. The query is skipped,
        // leaving null, when no account is shown.
        decimal? fxEffect = accounts.Count == 0 ? null
            : await services.Db.ReadAsync(s => s.FirstOrDefaultAsync("SELECT fx_effect FROM equity_snapshots WHERE scope = 'total' AND world = @w ORDER BY taken_at DESC LIMIT 1",
                r => r.MoneyOrNull("fx_effect"), ("w", world)), cancellationToken).ConfigureAwait(false);
        var residues = summary.residues.Where(r => shown.Contains(r.Account)).Select(r => new ResidueRow(byId[r.Account].Short,
            instruments.GetValueOrDefault(r.Instrument).Symbol ?? "?", r.Quantity, r.Value, r.Currency, r.Recorded)).ToList();

        // One slice per base strategy, coloured by a CSS variable with underscores turned into
        // hyphens: "a_b" becomes "var(--s-a-b)". Rows whose strategy is not in the base list fall
        // into no slice.
        var slices = StrategyNames.Base.Select(b => new StrategySlice(StrategyNames.Label(b.Item1, true), "var(--s-" + b.Item1.Replace('_', '-') + ")",
            rows.Where(r => r.Item2.Strategy == b.Item1).Sum(r => r.Item2.ValueEur))).ToList();

        return new AccountsView([.. accounts], [.. rows.Select(r => r.Item2)], prepended.Pending, prepended.Others, prepended.Alpaca,
            residues, slices, rate, configuredRate?.Date, fxEffect, market.Open, market.Next);
    }

    private sealed record OpenOrder(
        Guid Account, Guid Instrument, string Side, string Kind, string Purpose, decimal Quantity, decimal Filled,
        decimal? Limit, decimal? Stop, string Tif, int? Step, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);

    /// <summary>Le richieste aperte: prima gli ordini, poi gli stop degli altri broker, infine il riepilogo degli stop Alpaca.</summary>
    private static (List<PendingRow> Pending, int Others, bool Alpaca) PendingRows(
        List<OpenOrder> orders, Dictionary<Guid, AccountCard> accounts, Dictionary<Guid, string> symbols,
        IReadOnlyList<LedgerPosition> positions, bool marketOpen, DateTimeOffset marketNext, DateTimeOffset now, TimeZoneInfo zone)
    {
        var pending = new List<PendingRow>();
        var others = 0;
        // Every order not marked as a stop gets its own row and adds one to the others count.
        var nonStopOrders = orders.Where(o => o.Purpose != "stop").ToList();
        foreach (var o in nonStopOrders)
        {
            others++;
            var account = accounts[o.Account];
            var buy = o.Side == "buy";
            // A limit order with a step shows its step plus one, capped at 4: step 0 reads "Passo
            // 1 di 4", and step 5 reads "Passo 4 di 4".
            var kind = o is { Kind: "limit", Step: { } step }
                ? $"Passo {Math.Min(step + 1, 4)} di 4, dalle {Local(o.CreatedAt, zone)}"
                : "In corso dalle " + Local(o.CreatedAt, zone);
            // The quantity shown is what remains unfilled. An order with no limit price is
            // labelled "a mercato".
            pending.Add(new PendingRow($"{(buy ? "Compra" : "Vendi")} {Format.Quantity(o.Quantity - o.Filled)}",
                symbols.GetValueOrDefault(o.Instrument) ?? "?", account.Short, o.Limit is { } lp ? Format.Money(lp, account.Currency, false, 2) : "a mercato", kind, false));
        }

        // Gli stop degli altri broker, uno per riga, dal più grande per valore.
        var stops = orders.Where(o => o.Purpose == "stop").ToList();
        // Sorted by remaining quantity times stop price; a null stop sorts as 0. For example, 3
        // remaining at 50 ranks as 150.
        foreach (var o in stops.Where(o => accounts[o.Account].Broker != "alpaca").OrderByDescending(o => (o.Quantity - o.Filled) * o.Stop ?? 0m))
        {
            var account = accounts[o.Account];
            var at = TimeZoneInfo.ConvertTime(o.UpdatedAt, zone);
            // "Updated today" appears only when the last update falls on today's local date and
            // came after creation; otherwise the creation day is shown.
            var kind = at.Date == TimeZoneInfo.ConvertTime(now, zone).Date && o.UpdatedAt > o.CreatedAt
                ? "Attivo, aggiornato oggi alle " + at.ToString("HH:mm", CultureInfo.InvariantCulture)
                : "Attivo dal " + DayMonth(TimeZoneInfo.ConvertTime(o.CreatedAt, zone));
            pending.Add(new PendingRow("Vendi " + Format.Quantity(o.Quantity - o.Filled), symbols.GetValueOrDefault(o.Instrument) ?? "?",
                account.Short, o.Stop is { } sp ? Format.Money(sp, account.Currency, false, StopDecimals(sp)) : "", kind, false));
        }
        // Alpaca stops get no row each; they collapse into at most two summary rows.
        var alpaca = stops.Where(o => accounts[o.Account].Broker == "alpaca").ToList();
        var alpacaPositions = positions.Where(p => accounts[p.AccountId].Broker == "alpaca").ToList();
        var permanents = alpaca.Count(o => o.Tif == "gtc");
        // Daily stops are counted from Alpaca positions with a fractional quantity, not from
        // orders: 2.5 shares counts, 3 does not.
        var dailies = alpacaPositions.Count(p => p.Quantity != decimal.Truncate(p.Quantity));
        if (permanents > 0)
            pending.Add(new PendingRow(permanents == 1 ? "1 stop permanente" : $"{permanents} stop permanenti", "sulle azioni intere", "Alpaca",
                "vedi tabella sopra", permanents == 1 ? "Attivo" : "Attivi", false));
        if (dailies > 0)
        {
            var opening = Local(marketNext, zone);
            pending.Add(new PendingRow(dailies == 1 ? "1 stop giornaliero" : $"{dailies} stop giornalieri", "sulle frazioni di azione", "Alpaca",
                "vedi tabella sopra", marketOpen ? $"Attivi fino alla chiusura delle {opening}" : $"In coda per l'apertura delle {opening}", !marketOpen));
        }
        // The third value tells the view that at least one Alpaca summary row was added.
        return (pending, others, permanents > 0 || dailies > 0);
    }

    /// <summary>Se il mercato azionario è aperto e il prossimo cambio: dal calendario salvato, altrimenti dagli orari ordinari.</summary>
    public static (bool Open, DateTimeOffset Next) MarketState(IMarketCalendar? calendar, DateTimeOffset now)
    {
        var ny = TimeZoneInfo.ConvertTime(now, Zones.NewYork);
        // The first pass uses the stored calendar and yields nothing when there is none. The
        // second pass falls back to regular hours.
        foreach (var stored in new[] { true, false })
        {
            // Scans New York dates from yesterday to eight days ahead. Sessions that already ended
            // are skipped. The first session containing now returns open with its close; the first
            // one opening later returns closed with its open.
            for (var offset = -1; offset <= 8; offset++)
            {
                var day = DateOnly.FromDateTime(ny.DateTime).AddDays(offset);
                var session = stored ? calendar?.SessionOn(day) : Regular(day);
                if (session is null) continue;
                if (now >= session.OpenUtc && now < session.CloseUtc) return (true, session.CloseUtc);
                if (session.OpenUtc > now) return (false, session.OpenUtc);
            }
        }
        // Reached only if neither pass finds a current or future session in the window; it then
        // reports closed with now as the next change.
        return (false, now);
    }

    /// <summary>Apertura e chiusura ordinarie di una data, in orario di New York; <c>null</c> nei fine settimana.</summary>
    private static MarketSession? Regular(DateOnly day)
    {
        DateTimeOffset At(int hour, int minute)
        {
            var nyLocal = day.ToDateTime(new TimeOnly(hour, minute));
            // The New York offset is taken at that local moment, so the UTC result follows
            // daylight saving.
            return new DateTimeOffset(nyLocal, Zones.NewYork.GetUtcOffset(nyLocal)).ToUniversalTime();
        }
        // Only weekends return null; holidays count as regular days here.
        return day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday ? null : new MarketSession(day, At(9, 30), At(16, 0));
    }

    /// <summary>L'ora nel fuso scelto, per le didascalie.</summary>
    private static string Local(DateTimeOffset moment, TimeZoneInfo zone) => TimeZoneInfo.ConvertTime(moment, zone).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Un prezzo abbastanza preciso per tutti gli stop: quelli interi dalle migliaia in su senza decimali, gli altri in centesimi.</summary>
    public static int StopDecimals(decimal stop) => stop >= 1000 && stop == decimal.Truncate(stop) ? 0 : 2;

    /// <summary>Giorno e mese di un orario locale, senza l'anno: «29 maggio».</summary>
    public static string DayMonth(DateTimeOffset local)
    {
        var text = Format.LongDate(DateOnly.FromDateTime(local.DateTime));
        // Keeps the text before the last space, dropping the final word of the long date.
        return text[..text.LastIndexOf(' ')];
    }

    /// <summary>Il foglio CSV delle posizioni, eventualmente di un solo broker.</summary>
    public string Csv(string? broker)
    {
        // Dividing by one with 28 decimal places strips trailing zeros, so 2.500 prints as "2,5"
        // once the dot becomes a comma.
        string Number(decimal value) => (value / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture).Replace('.', ',');
        // Semicolons and newlines in free text would split columns or rows, so they are replaced.
        static string Clean(string value) => value.Replace(';', ',').Replace('\n', ' ');
        var csv = new StringBuilder("strumento;nome;conto;strategia;quantita;prezzo_medio;prezzo_ora;valuta;valore_eur;risultato_eur;stop;aperta_il\n");
        // A null broker exports every position.
        foreach (var p in Positions.Where(p => broker is null || p.Broker == broker))
            csv.Append(string.Join(';', Clean(p.Symbol), Clean(p.Name), p.Broker, p.Strategy,
                Number(p.Quantity), Number(p.Average), Number(p.Last), p.Currency, Number(Math.Round(p.ValueEur, 2)), Number(Math.Round(p.ResultEur, 2)),
                p.Stop is { } st ? Number(st) : "",
                p.OpenedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))).Append('\n');
        return csv.ToString();
    }
}
