using System.Globalization;

namespace Torlefen.Server;

/// <summary>Le carte che spiegano quanto rischio corre il motore: i limiti con la loro barretta,
/// l'andamento del fondo e le sei prove di tenuta.</summary>
internal sealed record RiskView(string BotState, bool StopFile, bool CloseAllPending,
    string World, Torlefen.Trading.WorldRisk Risk, Torlefen.Risk.RiskLimits Limits,
    IReadOnlyList<LimitRow> Rows, IReadOnlyList<DrawdownPoint> Drawdown,
    IReadOnlyList<Torlefen.Risk.ScenarioResult> Scenarios,
    IReadOnlyList<(DateTimeOffset At, string Kind, string Item, string Detail, string Outcome)> Events,
    (DateTimeOffset Start, DateTimeOffset End, string Reason)? NextCalendarBlock,
    (DateTimeOffset Start, DateTimeOffset End, string Reason)? LastCalendarBlock,
    bool PdtGuard, bool HasPositions, IReadOnlyList<Torlefen.Trading.WorldRisk> Tripped)
{
    /// <summary>Il motore fermo a richiesta, un disgiuntore scattato in qualunque mondo o l'entrata
    /// sospesa sono l'unica cosa da leggere: il resto continua a girare senza di me.</summary>
    public bool AnyBlock => Tripped.Count > 0 || Risk.EntriesBlocked || Risk.Multiplier < 1m
        || BotState != "active";

    /// <summary>Fermo a richiesta o disgiuntore scattato: il motore non riapre da solo,
    /// e il pannello lo dice chiaro a chi lo guarda.</summary>
    public bool WaitsForRestart => BotState == "stopped" || Tripped.Count > 0;

    public static async Task<RiskView> LoadAsync(AppServices services, Core.IClock clock,
        TimeZoneInfo zone, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Without a running trading service the page builds its own engine over the same database.
        // It has no trading consent and callbacks that answer false or null, so it can still read
        // the stored risk state.
        var engine = services.Trading?.Risk ?? new Trading.RiskEngine(services.Db, clock,
            new Trading.Ledger(services.Db, clock),
            new Trading.StageBook(services.Db, clock, Trading.TradingConsent.None,
                (_, _, _) => Task.FromResult(false)), services.Settings, new Data.FxStore(services.Db, clock),
            (_, _) => Task.FromResult<Data.Instrument?>(null), (_, _) => Task.FromResult<Data.Quote?>(null));
        var limits = await Torlefen.Risk.RiskSettings.LoadAsync(services.Settings, cancellationToken)
            .ConfigureAwait(false);
        // L'ambiente dei conti decide il mondo: un solo VPS serve reale e simulato, e mostrare il
        // rischio dell'altro lascerebbe leggere capitali che non sono quelli lì davanti.
        var accounts = await AccountsView.LoadAsync(services, clock, zone, cancellationToken)
            .ConfigureAwait(false);
        // Any real account makes the page show the real world. With no accounts, or only simulated
        // ones, it falls back to simulated.
        var world = accounts.Accounts.Any(a =>
            Trading.TradingEnvironments.World(a.Environment) == "real") ? "real" : "simulated";
        var risk = await engine.WorldAsync(world, cancellationToken).ConfigureAwait(false);
        // Gli altri mondi non si passano per i conti della pagina, e un disgiuntore scattato lì
        // deve comunque comparire fra quelli che fermano ogni nuovo ingresso del motore.
        var tripped = new List<Trading.WorldRisk>();
        foreach (var w in new[] { "real", "simulated" })
        {
            // The current world is already loaded, so only the other world is read again. Both
            // worlds can end up in the tripped list.
            var other = w == world ? risk
                : await engine.WorldAsync(w, cancellationToken).ConfigureAwait(false);
            if (other.State.Tripped) tripped.Add(other);
        }
        // Il riferimento della concentrazione è quanto il motore usa quando decide un ingresso.
        var reference = await engine.ReferenceAsync(cancellationToken).ConfigureAwait(false);
        var botTag = await services.Settings.GetAsync(Core.SettingsStore.BotState.Key, cancellationToken)
            .ConfigureAwait(false);
        var bot = botTag.Value;
        var now = clock.UtcNow;
        var (index, orders) = await services.Db.ReadAsync(async s =>
        {
            var i = await s.QueryAsync(
                "SELECT taken_at, twr_index FROM equity_snapshots WHERE scope = 'total' AND world = @w"
                + " AND twr_index IS NOT NULL ORDER BY taken_at, id",
                r => new Torlefen.Risk.IndexPoint(r.Moment("taken_at"), r.Money("twr_index")),
                ("w", world)).ConfigureAwait(false);
            // The one-minute window ends at the clock's current time, and only entry and exit
            // orders count against the rate limit.
            var o = await s.QueryAsync(
                "SELECT o.account_id, COUNT(*) AS n FROM orders o"
                + " WHERE o.submitted_at >= @f AND o.purpose IN ('entry', 'exit') GROUP BY o.account_id",
                r => (Id: r.Id("account_id"), N: r.Number("n")), ("f", now - TimeSpan.FromMinutes(1))).ConfigureAwait(false);
            return (i, o);
        }, cancellationToken).ConfigureAwait(false);
        // Solo i conti di questo mondo, e il conto più attivo: il limite vale per ciascun conto.
        var shown = accounts.Accounts.Select(a => a.Id).ToHashSet();
        // The count is per account, so the busiest shown account is compared with the limit. For
        // example, 3 and 5 orders in the last minute give 5. DefaultIfEmpty keeps Max from
        // throwing when there were no orders.
        var rateCount = orders.Where(x => shown.Contains(x.Id)).Select(x => x.N).DefaultIfEmpty(0L).Max();
        // L'equity parte dai conti mostrati nella pagina: è il mondo giusto e il loro valore è
        // quello che si vede sopra, non una seconda lettura del totale che potrebbe divergere.
        var equity = accounts.TotalEur;
        var positions = accounts.Positions;
        // La posizione più grande e quanto pesa la crypto vengono dalla stessa lista di posizioni
        // che la pagina mostra del resto.
        var riskiest = positions.MaxBy(p => p.ValueEur);
        // Positions at the okx broker are the ones counted as crypto.
        var crypto = positions.Where(p => p.Broker == "okx").Sum(p => p.ValueEur);
        // Lo stop sta sul record di ogni posizione aperta dal motore: qui misuro quanto ognuna
        // metterebbe in gioco se toccasse quel prezzo; senza stop è in gioco tutto il suo valore.
        var openRisk = positions.Select(p => p.Stop is { } stop
            ? Math.Max(0m, p.ValueEur - p.Quantity * stop * MarkFraction(p))
            : p.ValueEur).ToList();
        var measures = risk.Measures;
        // Losses arrive as negative changes, so each bar is fed the negated change. A gain then
        // gives a negative ratio, which Ratio clamps to an empty bar. For example, a day change of
        // -0.015 against a 0.03 limit fills half the bar. Invested capital is measured against the
        // page equity, while the concentration rows use the engine's reference.
        var rows = new List<LimitRow>
        {
            new LimitRow("Perdita in un giorno",
                measures.DayChange >= 0 ? "nessuna" : Fraction(measures.DayChange),
                measures.DayChange >= 0
                    ? $"oggi {Fraction(measures.DayChange, sign: true)}" : null,
                Ratio(-measures.DayChange, limits.DailyLoss), Fraction(-limits.DailyLoss),
                "Niente nuovi ingressi per 24 ore", Torlefen.Risk.RiskSettings.DailyLoss.Key),
            new LimitRow("Perdita in una settimana",
                measures.WeekChange >= 0 ? "nessuna" : Fraction(measures.WeekChange),
                measures.WeekChange >= 0
                    ? $"{Fraction(measures.WeekChange, sign: true)}" : null,
                Ratio(-measures.WeekChange, limits.WeeklyLoss), Fraction(-limits.WeeklyLoss),
                "Rischio dimezzato per sette giorni", Torlefen.Risk.RiskSettings.WeeklyLoss.Key),
            new LimitRow("Calo dal massimo", Fraction(measures.Drawdown),
                Worst(index, risk.State.PeakFrom) is { } worst && worst < measures.Drawdown
                    ? $"peggiore {Fraction(worst)}" : null,
                Ratio(-measures.Drawdown, limits.DrawdownStop),
                $"{Fraction(-limits.DrawdownHalf, 0)} e {Fraction(-limits.DrawdownStop, 0)}",
                $"A {Fraction(-limits.DrawdownHalf, 0)} dimezzo il rischio. A {Fraction(-limits.DrawdownStop, 0)} fermo tutto e aspetto te",
                Torlefen.Risk.RiskSettings.DrawdownStop.Key),
            new LimitRow("Capitale investito", equity > 0 ? Fraction(accounts.InvestedEur / equity, 1) : "—",
                null, equity > 0 ? Ratio(accounts.InvestedEur / equity, limits.MaxInvested) : null,
                Fraction(limits.MaxInvested, 0), "Non compro altro: non uso mai soldi presi in prestito",
                Torlefen.Risk.RiskSettings.MaxInvested.Key),
            new LimitRow("Peso di una sola posizione",
                riskiest is null || reference <= 0 ? "—" : Fraction(riskiest.ValueEur / reference, 1),
                riskiest?.Symbol,
                riskiest is null || reference <= 0 ? 0m : Ratio(riskiest.ValueEur / reference, limits.MaxPosition),
                Fraction(limits.MaxPosition, 0), "Riduco la posizione fino alla soglia",
                Torlefen.Risk.RiskSettings.MaxPosition.Key),
            new LimitRow("Crypto sul totale", reference > 0 ? Fraction(crypto / reference, 1) : "—", null,
                reference > 0 ? Ratio(crypto / reference, limits.MaxCrypto) : null,
                Fraction(limits.MaxCrypto, 0), "Niente nuovi acquisti di crypto",
                Torlefen.Risk.RiskSettings.MaxCrypto.Key),
            new LimitRow("Rischio di una singola operazione",
                openRisk.Count == 0 || reference <= 0 ? "—" : Fraction(openRisk.Average() / reference, 2),
                openRisk.Count == 0 ? null : "in media, oggi fino allo stop",
                openRisk.Count == 0 || reference <= 0 ? 0m : Ratio(openRisk.Average() / reference, limits.MaxTradeRisk),
                Fraction(limits.MaxTradeRisk, 2), "All'acquisto rimpicciolisco l'ordine prima di inviarlo",
                Torlefen.Risk.RiskSettings.MaxTradeRisk.Key),
            new LimitRow("Ordini al minuto", rateCount.ToString(CultureInfo.InvariantCulture), null,
                Ratio(rateCount, limits.OrdersPerMinute),
                limits.OrdersPerMinute.ToString(CultureInfo.InvariantCulture),
                "Mi fermo e ti avviso: può essere un guasto", Torlefen.Risk.RiskSettings.OrdersPerMinute.Key),
            new LimitRow("Età dei prezzi", "controllata a ogni ordine", null, null,
                $"{(int)limits.MaxPriceAge.TotalSeconds} secondi",
                "Non apro posizioni finché i dati non tornano freschi", Torlefen.Risk.RiskSettings.MaxPriceAge.Key),
        };
        // Il calo si misura dall'istante in cui il massimo in vigore è stato toccato,
        // non dal massimo dell'intero storico.
        var drawdown = new List<DrawdownPoint>();
        // Starting at zero lets the first index point become the peak.
        var peak = 0m;
        // With no PeakFrom the whole history counts. Otherwise points before the current peak was
        // reached are left out.
        foreach (var p in index.Where(p => risk.State.PeakFrom is not { } from || p.At >= from))
        {
            peak = Math.Max(peak, p.Index);
            // Each point is its drop from the running peak. For example, index 1.08 under a peak
            // of 1.20 gives 1.08 / 1.20 - 1 = -0.10.
            drawdown.Add(new DrawdownPoint(p.At, peak > 0 ? p.Index / peak - 1m : 0m));
        }

        // Le prove di tenuta guardano ogni posizione con il suo stop e l'equity in euro dei conti
        // in dollari.
        var settingsForScenarios = await services.Settings.GetAsync(
            Torlefen.Risk.Scenarios.Setting.Key, cancellationToken).ConfigureAwait(false);
        // This is the euro value of the equity held in USD accounts, which the scenarios use for
        // the exchange-rate shock.
        var fxCount = accounts.Accounts.Where(x => x.Currency == "USD").Sum(x => x.Eur(x.Equity));
        // A position without a stop passes null for its stop value. The stop is converted into
        // euro with the same mark fraction as the open-risk figures.
        var scenarios = Torlefen.Risk.Scenarios.Compute(Torlefen.Risk.Scenarios.Parse(settingsForScenarios.Value),
            [.. positions.Select(x => new Torlefen.Risk.ScenarioPosition(x.Broker == "okx", x.ValueEur,
                x.Stop is { } st ? x.Quantity * st * MarkFraction(x) : null))],
            fxCount, equity);
        // Only events within 14 days either side of now are considered.
        var events = await new Data.CalendarEventStore(services.Db, clock)
            .BetweenAsync(now.AddDays(-14), now.AddDays(14), cancellationToken)
            .ConfigureAwait(false);
        // Events that produce no blocking window are dropped before sorting.
        var windows = events.Select(e => (E: e, W: Strategies.CalendarBlocks.Window(e)))
            .Where(x => x.W is not null)
            .Select(x => (Start: x.W!.Value.Item1, End: x.W.Value.Item2, x.E.Title))
            .OrderBy(x => x.Start).ToList();
        // The next window may already be running, since only its end has to be in the future. The
        // list is ordered by start, so the last ended window is the latest to start, not the
        // latest to end.
        var next = windows.FirstOrDefault(w => w.End > now);
        var last = windows.LastOrDefault(w => w.End <= now);
        // A default tuple has a null Title, which is how "no window found" becomes null here.
        return new RiskView(bot, engine.StopRequested, (await engine.BotAsync(cancellationToken)
                .ConfigureAwait(false)).CloseAll,
            world, risk, limits, rows, drawdown, scenarios,
            await engine.EventsAsync(8, cancellationToken).ConfigureAwait(false),
            next.Title is null ? null : next,
            last.Title is null ? null : last,
            await Torlefen.Risk.RiskSettings.PdtGuardAsync(services.Settings, cancellationToken)
                .ConfigureAwait(false),
            positions.Count > 0, tripped);
    }

    /// <summary>Il rapporto fra il valore in euro della posizione e quantità per ultimo prezzo:
    /// porta un prezzo della posizione nella stessa moneta del suo valore.</summary>
    internal static decimal MarkFraction(PositionRow p) => p.Last == 0 ? 0 : p.ValueEur / (p.Quantity * p.Last);

    /// <summary>
    /// The fraction is scaled to a percentage first, so 0.034 is formatted as 3.4.
    /// </summary>
    internal static string Fraction(decimal fraction, int decimals = 2, bool sign = false)
        => Core.Format.Percent(fraction * 100, decimals, sign);

    /// <summary>
    /// Null means no bar at all, used when the limit is zero or negative. The clamp keeps
    /// overshoots full: 0.045 against 0.03 gives 1.
    /// </summary>
    internal static decimal? Ratio(decimal value, decimal limit)
        => limit <= 0 ? null : Math.Clamp(value / limit, 0, 1);

    /// <summary>Il calo peggiore del periodo guardato, partendo da quando quel massimo è stato
    /// toccato: prima di allora il picco era un altro e quel calo non conta.</summary>
    private static decimal? Worst(IReadOnlyList<Torlefen.Risk.IndexPoint> index, DateTimeOffset? from)
    {
        decimal? worst = null;
        decimal peak = 0;
        foreach (var p in index.Where(p => from is null || p.At >= from))
        {
            peak = Math.Max(peak, p.Index);
            var dd = peak > 0 ? p.Index / peak - 1 : 0m;
            // Stays null when no point falls in the period, and the "peggiore" note is then left
            // out.
            worst = worst is null ? dd : Math.Min(worst.Value, dd);
        }
        return worst;
    }
}
