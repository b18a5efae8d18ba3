/*
 * Vets every order before it goes out and watches each world's index between orders. GateAsync
 * sends non-protective orders through DecideAsync. DecideAsync runs the refusal checks in a fixed
 * order and then sizes a buy from exposure, reference equity, free cash and the order rules, and
 * GateAsync writes the outcome to the decision log. CheckAsync runs each cycle: it steps the
 * monitor for "simulated" and "real", saves the new state, records alerts and cancels orders when
 * a switch trips. It also stops the bot on an order burst or a STOP file and advances any pending
 * close-all. The risk_state rows keyed by world and by BotRow, the bot-state setting and the STOP
 * file are shared by the gate, the cycle, CloseAllAsync and RestartAsync.
 */
using System.Text.Json;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Risk;

namespace Torlefen.Trading;

/// <summary>
/// Custode del rischio. Due compiti, due momenti: prima di un ordine dice
/// quanto si può davvero comprare, dopo ogni lettura dell'indice dice se i
/// limiti sono passati o no. Ogni acquisto passa per un buco obbligato:
/// prezzo verificato adesso, patrimonio calcolato adesso, limiti letti
/// adesso, e poi la regola decide la quantità.
/// </summary>
public sealed class RiskEngine
{
    /// <summary>
    /// Key under which the bot-wide close-all state is stored in risk_state, in the same table as
    /// the "simulated" and "real" monitor rows, through the same LoadAsync/SaveAsync pair.
    /// </summary>
    public const string BotRow = "bot";
    /// <summary>
    /// Refusal reason used in two places: selling a position opened on the same New York day, and
    /// an entry when PdtRoomAsync reports no room left.
    /// </summary>
    public const string PdtReason = "pdt_guard";
    public const string UnknownInstrument = "unknown_instrument";
    /// <summary>
    /// Un conto in USD va pesato nel patrimonio di riferimento
    /// convertito, non alla pari: senza cambio non si decide.
    /// </summary>
    public const string NoRate = "no_fx_rate";

    /// <summary>
    /// Cap used by PdtRoomAsync: the room is 3 minus the window's day trades, the instruments
    /// bought today and the working buys.
    /// </summary>
    public const int PdtMaxDayTrades = 3;
    /// <summary>
    /// Snake-case options used for every state stored in risk_state; RecordAsync serializes event
    /// data with default options instead, so property names differ between the two tables.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Le finestre del limite sui day trade si contano al calendario
    /// di New York.
    /// </summary>
    private static readonly TimeZoneInfo NewYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

    /// <summary>
    /// Database used for the decision log, executions, fills, snapshots and the risk_state and
    /// risk_events tables.
    /// </summary>
    private readonly Database _db;
    private readonly IClock _clock;
    private readonly Ledger _ledger;
    private readonly StageBook _stages;
    private readonly SettingsStore _settings;
    private readonly FxStore _fx;
    /// <summary>
    /// Instrument lookup by id; a null result means the instrument is unknown and makes DecideAsync
    /// refuse and ContinueCloseAllAsync skip the position.
    /// </summary>
    private readonly Func<Guid, CancellationToken, Task<Instrument?>> _instruments;
    /// <summary>
    /// Quote lookup by symbol; a null quote passes null time and mid to the technical check in
    /// DecideAsync.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<Quote?>> _quotes;

    public RiskEngine(Database db, IClock clock, Ledger ledger, StageBook stages,
        SettingsStore settings, FxStore fx,
        Func<Guid, CancellationToken, Task<Instrument?>> instruments,
        Func<string, CancellationToken, Task<Quote?>> quotes)
    {
        // Stores the collaborators as given; nothing is validated here.
        _db = db;
        _clock = clock;
        _ledger = ledger;
        _stages = stages;
        _settings = settings;
        _fx = fx;
        _instruments = instruments;
        _quotes = quotes;
    }

    /// <summary>
    /// File <c>STOP</c>: lo comanda il file, non la memoria del
    /// processo. Il gate lo guarda a ogni richiesta.
    /// </summary>
    public string? StopFile { get; init; }

    /// <summary>
    /// Scarto dell'orologio rispetto all'ora del broker, per broker.
    /// </summary>
    public Func<string, TimeSpan?>? ClockSkew { get; init; }

    /// <summary>
    /// Checks the file on every read, so creating or deleting it takes effect on the next gate or
    /// cycle without a restart; a null StopFile turns the check off.
    /// </summary>
    public bool StopRequested => StopFile is not null && File.Exists(StopFile);

    /// <summary>
    /// La difesa di ogni ordine: gli ordini di protezione passano sempre,
    /// il resto passa per la regola e la decisione resta nel registro.
    /// </summary>
    public async Task<GateResult> GateAsync(TradeIntent intent, AccountContext account, CancellationToken cancellationToken)
    {
        // Both arguments are required; null throws before anything is read or logged.
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(account);
        // Protective orders skip every check, even a stopped bot or a tripped switch, and are not
        // logged. This is how the sells issued by ContinueCloseAllAsync still go out after
        // StopAllAsync has set the bot to "stopped".
        if (intent.Purpose is OrderPurpose.Protective)
        {
            return GateResult.Pass(intent.Quantity);
        }

        // DecideAsync returns the data gathered up to the point where it stopped, so an early
        // refusal still logs what was known.
        var (result, data) = await DecideAsync(intent, account, cancellationToken).ConfigureAwait(false);
        // Example: asked 10 and allowed 6 with no refusal gives "reduced". A sell clipped to the
        // holding also counts as "reduced", because its refusal stays null.
        var outcome = result.Refusal is not null ? "refused" : result.Quantity < intent.Quantity ? "reduced" : "passed";
        // Nel registro la decisione nomina lo strumento: l'UUID da solo
        // non dice a nessuno dove si è fermata.
        var instrument = await _instruments(intent.InstrumentId, cancellationToken).ConfigureAwait(false);
        // Added after DecideAsync so every path, including early refusals, records the asked and
        // allowed quantities.
        data["asked"] = intent.Quantity;
        data["allowed"] = result.Quantity;
        // The decision is written in its own database write, with the reasons and the collected
        // data and the clock time of the gate.
        await _db.WriteAsync(s => DecisionLog.WriteAsync(s, _clock, new DecisionRow(intent.DecisionId, intent.Strategy,
            account.AccountId, instrument?.Symbol, "risk", outcome, result.Reasons, data, _clock.UtcNow), cancellationToken), cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Il calcolo senza registro.
    /// </summary>
    private async Task<(GateResult Result, Dictionary<string, object?> Data)> DecideAsync(
        TradeIntent intent, AccountContext account, CancellationToken cancellationToken)
    {
        // Ordinal keys; this dictionary becomes the data column of the decision row.
        var data = new Dictionary<string, object?>(StringComparer.Ordinal);
        var now = _clock.UtcNow;
        // "stopped" blocks every non-protective order, sells included. "paused" is only checked
        // later, so it blocks only entries.
        var botState = (await _settings.GetAsync(SettingsStore.BotState.Key, cancellationToken).ConfigureAwait(false)).Value;
        if (botState == "stopped" || StopRequested)
        {
            return (GateResult.Refuse("bot_stopped"), data);
        }
        // The stage may be null for a strategy with no stage row; WorldOf then treats a non-live
        // account as simulated.
        var state = await _stages.GetAsync(intent.Strategy, cancellationToken).ConfigureAwait(false);
        var world = WorldOf(account, state);
        data["world"] = world;
        var risk = await WorldAsync(world, cancellationToken).ConfigureAwait(false);
        // A tripped switch refuses sells too; only protective orders get past it.
        if (risk.State.Tripped)
        {
            return (GateResult.Refuse("switch_tripped"), data);
        }

        var instrument = await _instruments(intent.InstrumentId, cancellationToken).ConfigureAwait(false);
        if (instrument is null)
        {
            return (GateResult.Refuse(UnknownInstrument), data);
        }

        // The position is per account, instrument and strategy, so a holding of another strategy
        // on the same instrument does not count as owned.
        var position = await _ledger.PositionAsync(account.AccountId, intent.InstrumentId, intent.Strategy, cancellationToken).ConfigureAwait(false);
        var owned = position?.Quantity ?? 0m;
        data["held"] = owned;
        var limits = await RiskSettings.LoadAsync(_settings, cancellationToken).ConfigureAwait(false);
        // The day-trade guard applies only to the "alpaca" broker. The && short-circuits, so the
        // setting is not read for other brokers.
        var pdtGuard = account.Broker == "alpaca"
            && await RiskSettings.PdtGuardAsync(_settings, cancellationToken).ConfigureAwait(false);

        if (intent.Side == OrderSide.Sell)
        {
            // A sell with nothing held is refused. The reason says whether this account holds the
            // instrument under some strategy at all (any position row on it) or not.
            if (owned <= 0m)
            {
                var positions = await _ledger.PositionsAsync(account.AccountId, cancellationToken).ConfigureAwait(false);
                return (GateResult.Refuse(positions.Any(p => p.InstrumentId == intent.InstrumentId)
                    ? "owned_by_other_strategy" : "not_owned_by_bot"), data);
            }
            // Una posizione aperta oggi e venduta oggi sarebbe un day trade.
            if (pdtGuard && intent.Strategy == "equity_meanrev" && NewYorkDay(position!.OpenedAt) == NewYorkDay(now))
            {
                return (GateResult.Refuse(PdtReason), data);
            }
            // An oversized sell is clipped, not refused. Example: holding 5, asking 8 gives 5
            // allowed with reason no_short_selling.
            return intent.Quantity > owned
                ? (new GateResult(owned, null, ["no_short_selling"]), data)
                : (GateResult.Pass(intent.Quantity), data);
        }

        // A buy whose purpose is not Entry, such as an exit-side buy, has nothing to cover and is
        // refused with the same reason.
        if (intent.Purpose != OrderPurpose.Entry)
        {
            return (GateResult.Refuse("no_short_selling"), data);
        }
        // Placed after the sell branch, so a paused bot can still reduce positions but cannot open
        // new ones.
        if (botState == "paused")
        {
            return (GateResult.Refuse("bot_paused"), data);
        }
        // Strategies in the observation stage never buy through the gate.
        if (state?.Stage == "observation")
        {
            return (GateResult.Refuse("observation"), data);
        }
        // Posizione o acquisto in corso di un'altra strategia sullo
        // stesso strumento.
        var carried = (await _ledger.PositionsAsync(account.AccountId, cancellationToken).ConfigureAwait(false))
            .Any(p => p.InstrumentId == intent.InstrumentId && p.Strategy != intent.Strategy && p.Quantity > 0m)
            || await _db.ReadAsync(s => s.CountAsync(
                "SELECT COUNT(*) FROM executions WHERE account_id = @a AND instrument_id = @i AND strategy <> @s AND side = 'buy' AND status = @w",
                ("a", account.AccountId), ("i", intent.InstrumentId), ("s", intent.Strategy), ("w", "working")),
                cancellationToken).ConfigureAwait(false) > 0;
        // One strategy per instrument per account: a positive position or a working buy of another
        // strategy on the same instrument blocks this entry.
        if (carried)
        {
            return (GateResult.Refuse("owned_by_other_strategy"), data);
        }
        // The daily-loss block comes from the monitor state read by WorldAsync at the same moment.
        if (RiskMonitor.EntriesBlocked(risk.State, now))
        {
            return (GateResult.Refuse("daily_loss_block"), data);
        }

        // Quoted by symbol, not id, so the instrument must be resolved first.
        var quote = await _quotes(instrument.Symbol, cancellationToken).ConfigureAwait(false);
        // The technical check gets the quote's time and mid, this broker's clock skew when a skew
        // source is set, and the limits; any non-null result is used as the refusal reason.
        var technical = Torlefen.Risk.RiskRules.TechnicalRefusal(now, quote?.At, quote?.Mid, null,
            ClockSkew?.Invoke(account.Broker), limits);
        if (technical is not null)
        {
            return (GateResult.Refuse(technical), data);
        }
        // PDT room is counted only for entries and only after the cheaper checks have passed; zero
        // or negative room refuses.
        if (pdtGuard)
        {
            if (await PdtRoomAsync(account.AccountId, cancellationToken).ConfigureAwait(false) <= 0)
            {
                return (GateResult.Refuse(PdtReason), data);
            }
        }

        // Patrimonio e prezzo restano nella valuta del conto, la base è in
        // euro: senza cambio non si decide.
        var rate = account.Currency == "EUR"
            ? 1m
            : await UsdRateAsync(cancellationToken).ConfigureAwait(false);
        // Catches both a missing rate and a non-positive one. EUR accounts use 1, any other
        // currency needs the latest EUR/USD rate.
        if (rate is not > 0m)
        {
            return (GateResult.Refuse(NoRate), data);
        }
        // Exposure and reference come out in EUR, because Convert divides USD values by the rate.
        // Multiplying by the rate below puts them in the account's currency, the same as the
        // price. Example: reference 10,000 EUR at 1.10 becomes 11,000.
        var exposure = await ExposureAsync(cancellationToken).ConfigureAwait(false);
        var reference = await ReferenceAsync(cancellationToken).ConfigureAwait(false);
        // Only a live account in the reduced stage scales the reference and the crypto value, by
        // StrategyStages.ReducedShare; every other case uses 1.
        var lot = state?.Stage == "reduced" && account.Environment == "live"
            ? StrategyStages.ReducedShare : 1m;
        // L'ask è il prezzo reale di ogni acquisto, col mid come fallback.
        var price = quote!.Ask > 0m ? quote.Ask : quote.Mid;
        // Equity and invested cover only this strategy's world. The stop comes from the intent, or
        // else from the existing position, and may be null.
        var request = new PurchaseRequest
        {
            Price = price,
            Held = owned,
            Wanted = intent.Quantity,
            Stop = intent.StopLevel ?? position?.StopPrice,
            Multiplier = risk.Multiplier,
            WorldEquity = exposure.Equity(world) * rate.Value,
            WorldInvested = exposure.Invested(world) * rate.Value,
            Reference = reference * rate.Value * lot,
            IsCrypto = instrument.IsCrypto,
            CryptoValue = exposure.Crypto * rate.Value * lot,
        };
        // The sizing inputs go into the log data so a reduced or refused buy can be traced
        // afterwards.
        data["price"] = price;
        data["multiplier"] = risk.Multiplier;
        data["reference"] = request.Reference;
        data["world_equity"] = request.WorldEquity;
        // The order rules give the quantity and its reasons; the free-cash cap below can only
        // lower it further.
        var size = RiskRules.SizePurchase(request, limits);
        var quantity = size.Quantity;
        var reasons = size.Reasons.ToList();
        // Gli acquisti ancora vivi trattengono il denaro libero: due lanci
        // ravvicinati non devono leggere entrambi il disponibile pieno.
        var funds = (await _ledger.EquitiesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(e => e.AccountId == account.AccountId && e.Strategy == intent.Strategy);
        var cash = funds?.Cash ?? 0m;
        // Each working buy of this strategy counts its unfilled quantity times its reference
        // price; a null reference price counts as 0.
        var working = await _db.ReadAsync(s => s.QueryAsync(
            "SELECT quantity, filled, reference_price FROM executions WHERE account_id = @a AND strategy = @s AND side = 'buy' AND status = @w",
            r => (r.Money("quantity") - r.Money("filled")) * (r.MoneyOrNull("reference_price") ?? 0m),
            ("a", account.AccountId), ("s", intent.Strategy), ("w", "working")),
            cancellationToken).ConfigureAwait(false);
        // Both reserved and new buys are padded by the allowed price gap, so a fill above the
        // quote still fits in the cash.
        var maxGap = 1m + limits.MaxPriceGap;
        // Example: cash 1,000, one working buy with 4 left at 50 is 200, gap 0.02 reserves 204, so
        // 796 is available. Values of zero or less are dropped before the sum.
        var available = cash - working.Where(v => v > 0m).Sum() * maxGap;
        data["cash"] = cash;
        data["reserved"] = cash - available;
        // Example continued: price 20 and quantity 50 need 1,020 > 796, so the quantity becomes
        // 796 / 20.4 ≈ 39.02, with no rounding here. Math.Max keeps it at 0 when the reserve
        // exceeds the cash.
        if (quantity * price * maxGap > available)
        {
            quantity = Math.Max(0m, available / (price * maxGap));
            reasons.Add("no_leverage");
        }
        // The result never exceeds what was asked, whatever the rules returned.
        quantity = Math.Min(quantity, intent.Quantity);
        // A zero quantity becomes a refusal. The reason is the last one added, or "risk_reduction"
        // when the rules gave none, and the reasons list is never empty.
        if (quantity <= 0)
        {
            var why = reasons.Count > 0 ? reasons[^1] : "risk_reduction";
            return (new GateResult(0, why, reasons.Count > 0 ? reasons : [why]), data);
        }

        // A positive quantity passes with no refusal; it may still be below the asked one, with
        // the reasons explaining the cut.
        return (new GateResult(quantity, null, reasons), data);
    }

    /// <summary>
    /// Il mondo di una strategia: un account vivo è sempre reale, il
    /// gemello sul proprio conto anche; il resto è simulato.
    /// </summary>
    public static string WorldOf(AccountContext account, StrategyStage? stage)
    {
        // Throws on a null account; a null stage is allowed.
        ArgumentNullException.ThrowIfNull(account);
        // Example: a paper account whose stage has a twin on that same account is real; a paper
        // account with a null stage is simulated; any live account is real.
        return account.Environment == "live"
            ? "real"
            : stage is { HasTwin: true } && stage.AccountId == account.AccountId ? "real" : "simulated";
    }

    /// <summary>
    /// La lettura del mondo: lo stato del monitor, le misure sulla serie,
    /// il moltiplicatore e il blocco degli ingressi.
    /// </summary>
    public async Task<WorldRisk> WorldAsync(string world, CancellationToken cancellationToken)
    {
        // A missing state reads as Initial with no PeakFrom, unlike CheckAsync, which starts the
        // peak now. Nothing is saved here: this is a read for the gate.
        var state = await LoadAsync<RiskMonitorState>(world, cancellationToken).ConfigureAwait(false) ?? RiskMonitorState.Initial;
        var limits = await RiskSettings.LoadAsync(_settings, cancellationToken).ConfigureAwait(false);
        var now = _clock.UtcNow;
        // The measures come from the last 8 days of the index, against the stored peak and the
        // time it was taken.
        var measures = RiskMeasures.From(
            await SeriesAsync(world, cancellationToken).ConfigureAwait(false), now, state.PeakFrom, state.Peak);
        return new WorldRisk(world, state, measures, RiskMonitor.Multiplier(state, measures, now, limits),
            RiskMonitor.EntriesBlocked(state, now));
    }

    /// <summary>
    /// Un giro di controllo: aggiorna la lettura, registra gli allarmi
    /// e ferma tutto se l'interruttore è appena saltato, se gli ordini
    /// al minuto superano il limite o se c'è il file STOP.
    /// </summary>
    public async Task<IReadOnlyList<RiskAlert>> CheckAsync(IReadOnlyCollection<OrderManager> managers, CancellationToken cancellationToken)
    {
        // Throws on a null collection before any state is read.
        ArgumentNullException.ThrowIfNull(managers);
        var alerts = new List<RiskAlert>();
        var now = _clock.UtcNow;
        var limits = await RiskSettings.LoadAsync(_settings, cancellationToken).ConfigureAwait(false);
        // Each world is stepped on its own; a trip in one does not touch the other.
        foreach (var world in new[] { "simulated", "real" })
        {
            // A world with no saved state starts with its peak taken from now.
            var state = await LoadAsync<RiskMonitorState>(world, cancellationToken).ConfigureAwait(false)
                ?? RiskMonitorState.Initial with { PeakFrom = now };
            var series = await SeriesAsync(world, cancellationToken).ConfigureAwait(false);
            // A world with no index points is skipped entirely: no state saved, no alerts, no
            // cancellation.
            if (series.Count == 0)
            {
                continue;
            }
            var measures = RiskMeasures.From(series, now, state.PeakFrom, state.Peak);
            // The step returns the next state and its alerts; the state is saved before the alerts
            // are recorded.
            var reading = RiskMonitor.Step(state, measures, now, limits);
            await SaveAsync(world, reading.State, cancellationToken).ConfigureAwait(false);
            foreach (var alert in reading.Alerts)
            {
                // Each alert is stored with its value and threshold as event data.
                await RecordAsync(world, alert.Kind, alert.Severity, alert.Message, new { alert.Value, alert.Threshold }, cancellationToken).ConfigureAwait(false);
            }
            // Orders are cancelled only on the change from not-tripped to tripped, so a switch
            // that stays tripped does not cancel again every cycle.
            if (reading.State.Tripped && !state.Tripped)
            {
                // L'interruttore si è appena ribaltato: si annullano gli
                // ordini aperti delle strategie di questo mondo.
                await CancelAsync(managers, world, "switch_tripped", cancellationToken).ConfigureAwait(false);
            }
            alerts.AddRange(reading.Alerts);
        }

        // Il freno sui piazzamenti: troppi ordini in un minuto su un conto
        // possono essere un guasto.
        var since = now - TimeSpan.FromMinutes(1);
        // Only entry and exit orders in the last minute count per account, so protective sells
        // from a close-all cannot set off this brake.
        var counts = await _db.ReadAsync(s => s.QueryAsync(
            "SELECT account_id, COUNT(*) AS n FROM orders WHERE submitted_at >= @f AND purpose IN ('entry', 'exit') GROUP BY account_id",
            r => (account: r.Id("account_id"), n: r.Number("n")), ("f", since)), cancellationToken).ConfigureAwait(false);
        // If no account reaches the limit, the default tuple has n = 0 and the check below is
        // false. Example: with a limit of 10, an account with 12 orders stops the bot.
        var worst = counts.FirstOrDefault(x => x.n >= limits.OrdersPerMinute);
        if (worst.n > 0)
        {
            var message = $"{worst.n} ordini inviati in un minuto su un conto, oltre il limite di {limits.OrdersPerMinute}: fermo il bot, può essere un guasto.";
            // The bot is stopped as "automatico", and the alert is also returned to the caller.
            await StopAllAsync(managers, "automatico", "orders_per_minute", message, cancellationToken).ConfigureAwait(false);
            alerts.Add(new RiskAlert("orders_per_minute", "critical", message, worst.n, limits.OrdersPerMinute));
        }

        // Il file STOP si guarda a ogni giro, non solo nel gate.
        if (StopRequested && (await _settings.GetAsync(SettingsStore.BotState.Key, cancellationToken).ConfigureAwait(false)).Value != "stopped")
        {
            // Done only when the bot is not already stopped, so a STOP file left in place does not
            // repeat the stop and its event every cycle.
            await StopAllAsync(managers, "file STOP", "stop_file",
                "Ho trovato il file STOP nella cartella dei dati: fermo tutto. Per ripartire toglilo e conferma dall'interfaccia.",
                cancellationToken).ConfigureAwait(false);
        }

        // Runs on every cycle, even with the bot stopped, so queued sells go out once their
        // markets open.
        await ContinueCloseAllAsync(managers, cancellationToken).ConfigureAwait(false);
        return alerts;
    }

    /// <summary>
    /// Il freno: niente ordini nuovi, quelli aperti annullati.
    /// Il bot resta fermo finché non si riparte (<see cref="RestartAsync"/>).
    /// </summary>
    public async Task StopAllAsync(IReadOnlyCollection<OrderManager> managers, string by, string reason, string message, CancellationToken cancellationToken)
    {
        // The setting is written first, so any gate running from now on refuses. Then the event is
        // recorded, then each manager cancels its working orders with no strategy filter.
        ArgumentNullException.ThrowIfNull(managers);
        await _settings.SetAsync(SettingsStore.BotState.Key, "stopped", by, cancellationToken).ConfigureAwait(false);
        await RecordAsync(null, reason, "high", message, new { by }, cancellationToken).ConfigureAwait(false);
        foreach (var manager in managers)
        {
            await manager.CancelWorkingAsync(reason, null, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ferma il bot e vende a mercato ogni posizione: ciò che è su un
    /// mercato chiuso parte all'apertura.
    /// </summary>
    public async Task CloseAllAsync(IReadOnlyCollection<OrderManager> managers, string by, CancellationToken cancellationToken)
    {
        // The stop comes first, so only protective orders can go out once the close-all starts.
        await StopAllAsync(managers, by, "close_all",
            "Fermo tutto e vendo a mercato ogni posizione del bot: ciò che è su un mercato chiuso parte all'apertura e intanto tiene il suo stop.",
            cancellationToken).ConfigureAwait(false);
        // The close-all flag is stored under BotRow so later cycles keep pushing it through
        // ContinueCloseAllAsync.
        await SaveAsync(BotRow, new BotRiskState { CloseAll = true, CloseAllSince = _clock.UtcNow }, cancellationToken).ConfigureAwait(false);
        // A first pass right away instead of waiting for the next cycle.
        await ContinueCloseAllAsync(managers, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Manda avanti la chiusura in attesa (chiamato a ogni ciclo):
    /// chi è su un mercato chiuso resta in coda, il resto riceve la
    /// vendita. Quando coda e posizioni sono vuote il bot torna al normale.
    /// </summary>
    public async Task<int> ContinueCloseAllAsync(IReadOnlyCollection<OrderManager> managers, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(managers);
        // No saved row or a cleared flag means there is nothing to do, and the result is 0.
        var state = await LoadAsync<BotRiskState>(BotRow, cancellationToken).ConfigureAwait(false);
        if (state is null || !state.CloseAll)
        {
            return 0;
        }
        var waiting = 0;
        foreach (var manager in managers)
        {
            // Each manager handles the positions of its own account, across all strategies.
            var positions = await _ledger.PositionsAsync(manager.Account.AccountId, cancellationToken).ConfigureAwait(false);
            foreach (var position in positions)
            {
                var instrument = await _instruments(position.InstrumentId, cancellationToken).ConfigureAwait(false);
                if (instrument is null)
                {
                    continue;
                }
                // A manager with no MarketOpen check is treated as open. A closed market keeps the
                // position in the queue and counts it as waiting.
                if (manager.MarketOpen is not null && !await manager.MarketOpen(instrument, cancellationToken).ConfigureAwait(false))
                {
                    waiting++;
                    continue;
                }
                // A working sell for the same account, instrument and strategy means one is
                // already out; skipping keeps repeated cycles from stacking sells.
                var pending = await _db.ReadAsync(s => s.CountAsync(
                    "SELECT COUNT(*) FROM executions WHERE account_id = @a AND instrument_id = @i AND strategy = @s AND status = @w AND side = 'sell'",
                    ("a", position.AccountId), ("i", position.InstrumentId), ("s", position.Strategy), ("w", "working")),
                    cancellationToken).ConfigureAwait(false);
                if (pending == 0)
                {
                    // Sells the whole holding as Protective, so it passes the gate even though the
                    // bot is stopped.
                    await manager.SubmitAsync(new TradeIntent(position.InstrumentId, position.Strategy,
                        OrderSide.Sell, position.Quantity, OrderPurpose.Protective, Ids.NewId(_clock)), cancellationToken).ConfigureAwait(false);
                }
            }
        }
        // The flag is cleared only when nothing is waiting and the ledger holds no positions in
        // any account. Sells still working keep positions open, so the flag survives until they
        // fill. The bot stays "stopped" either way.
        if (waiting == 0 && (await _ledger.PositionsAsync(null, cancellationToken).ConfigureAwait(false)).Count == 0)
        {
            await SaveAsync(BotRow, new BotRiskState(), cancellationToken).ConfigureAwait(false);
        }
        // The number of positions left waiting for a market to open in this pass.
        return waiting;
    }

    /// <summary>
    /// Si riparte dal patrimonio di adesso, non da quello del picco di
    /// prima dell'interruzione. Il file STOP va tolto prima; il bot
    /// fermo torna attivo.
    /// </summary>
    public async Task RestartAsync(string by, CancellationToken cancellationToken)
    {
        // Throws while the STOP file exists, before any state is changed.
        if (StopRequested)
        {
            throw new InvalidOperationException("Il file STOP è ancora nella cartella dei dati: toglilo prima di ripartire.");
        }
        var now = _clock.UtcNow;
        foreach (var world in new[] { "simulated", "real" })
        {
            // Only tripped worlds are reset, with the peak taken from the equity of now; the other
            // worlds are left as they are.
            var state = await LoadAsync<RiskMonitorState>(world, cancellationToken).ConfigureAwait(false);
            if (state is not null && state.Tripped)
            {
                await SaveAsync(world, RiskMonitor.Restart(state, now), cancellationToken).ConfigureAwait(false);
                await RecordAsync(world, "restart", "info",
                    "Ripartenza confermata: il massimo di riferimento riparte dal patrimonio di adesso.",
                    new { by }, cancellationToken).ConfigureAwait(false);
            }
        }
        // Clearing the bot row also drops any pending close-all.
        await SaveAsync(BotRow, new BotRiskState(), cancellationToken).ConfigureAwait(false);
        // Only "stopped" goes back to "active"; a paused bot stays paused.
        if ((await _settings.GetAsync(SettingsStore.BotState.Key, cancellationToken).ConfigureAwait(false)).Value == "stopped")
        {
            await _settings.SetAsync(SettingsStore.BotState.Key, "active", by, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// True if either world's saved monitor state is tripped; a world never saved counts as not
    /// tripped.
    /// </summary>
    public async Task<bool> AnyTrippedAsync(CancellationToken cancellationToken)
    {
        foreach (var world in new[] { "simulated", "real" })
        {
            var state = await LoadAsync<RiskMonitorState>(world, cancellationToken).ConfigureAwait(false);
            if (state is not null && state.Tripped)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Patrimonio e investito, mondo per mondo, convertiti in EUR, più
    /// il valore delle posizioni crypto. I gemelli non si contano.
    /// </summary>
    public async Task<RiskExposure> ExposureAsync(CancellationToken cancellationToken)
    {
        // With no rate, USD rows count as 0 through Convert instead of failing.
        var rate = await UsdRateAsync(cancellationToken).ConfigureAwait(false);
        var accounts = await AccountsAsync(cancellationToken).ConfigureAwait(false);
        var twins = await TwinsAsync(cancellationToken).ConfigureAwait(false);
        var simEquity = 0m;
        var simInvested = 0m;
        var realEquity = 0m;
        var realInvested = 0m;
        foreach (var row in await _ledger.EquitiesAsync(cancellationToken).ConfigureAwait(false))
        {
            // Twin pairs, and rows whose account is missing from the accounts table, add nothing.
            if (twins.Contains((row.AccountId, row.Strategy)) || !accounts.TryGetValue(row.AccountId, out var who))
            {
                continue;
            }
            // Here only the environment decides the world, since twins, which WorldOf counts as
            // real, have already been skipped.
            if (who.Environment == "live")
            {
                realEquity += Convert(row.AccountId, row.Equity, rate, accounts);
                realInvested += Convert(row.AccountId, row.Invested, rate, accounts);
            }
            else
            {
                simEquity += Convert(row.AccountId, row.Equity, rate, accounts);
                simInvested += Convert(row.AccountId, row.Invested, rate, accounts);
            }
        }
        // Crypto value is summed over all worlds, twins excluded, in EUR.
        var crypto = 0m;
        var positions = await _ledger.PositionsAsync(null, cancellationToken).ConfigureAwait(false);
        foreach (var row in positions)
        {
            if (twins.Contains((row.AccountId, row.Strategy)))
            {
                continue;
            }
            var instrument = await _instruments(row.InstrumentId, cancellationToken).ConfigureAwait(false);
            if (instrument is not null && instrument.IsCrypto)
            {
                crypto += Convert(row.AccountId, row.Value, rate, accounts);
            }
        }
        // Returned in EUR; DecideAsync converts it back to the account's currency.
        return new RiskExposure(simEquity, simInvested, realEquity, realInvested, crypto);
    }

    /// <summary>
    /// Patrimonio di riferimento: i risultati riassegnati di ogni
    /// strategia, il patrimonio del conto che tiene i suoi ordini al netto
    /// della base già riassegnata (moltiplicato per quattro a stadio
    /// ridotto), più il patrimonio delle righe non contate.
    /// </summary>
    public async Task<decimal> ReferenceAsync(CancellationToken cancellationToken)
    {
        // The same rate and account map as ExposureAsync, so a missing rate counts USD values as 0
        // here too.
        var rate = await UsdRateAsync(cancellationToken).ConfigureAwait(false);
        var accounts = await AccountsAsync(cancellationToken).ConfigureAwait(false);
        var all = await _stages.AllAsync(cancellationToken).ConfigureAwait(false);
        var counted = new HashSet<(Guid Account, string Strategy)>();
        var total = 0m;
        var equities = await _ledger.EquitiesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var stage in all)
        {
            // The results already carried over to the strategy are added account by account,
            // converted to EUR.
            var carried = await CarriedAsync(stage.Strategy, cancellationToken).ConfigureAwait(false);
            total += carried.Carried.Sum(c => Convert(c.Key, c.Value, rate, accounts));
            // The equity comes from the account that holds the strategy's orders, or from its own
            // account in the observation stage; otherwise no equity is added for this stage.
            var account = stage.OrdersAccount
                ?? (stage.Stage == "observation" ? stage.AccountId : null);
            if (account is Guid id)
            {
                var row = equities.FirstOrDefault(e => e.AccountId == id && e.Strategy == stage.Strategy);
                if (row is not null)
                {
                    // Example: equity 2,600 against a carried baseline of 2,500 adds 100, or 400
                    // in the reduced stage.
                    var lot = stage.Stage == "reduced" ? 4m : 1m;
                    total += Convert(id, row.Equity - carried.Baseline(id), rate, accounts) * lot;
                    // Marked so the full equity of this row is not added again below.
                    counted.Add((id, stage.Strategy));
                }
            }
            // Twin and live accounts of the stage are marked even when nothing was added for them,
            // so their rows never count in the final sum.
            if (stage.AccountId is Guid twin)
            {
                counted.Add((twin, stage.Strategy));
            }
            if (stage.LiveAccountId is Guid live)
            {
                counted.Add((live, stage.Strategy));
            }
        }
        // Every row no stage claimed counts at its full equity.
        total += equities.Where(e => !counted.Contains((e.AccountId, e.Strategy))).Sum(e => Convert(e.AccountId, e.Equity, rate, accounts));
        return total;
    }

    /// <summary>
    /// Lo stato del bot, vuoto se non è mai stato salvato.
    /// </summary>
    public async Task<BotRiskState> BotAsync(CancellationToken cancellationToken)
        => await LoadAsync<BotRiskState>(BotRow, cancellationToken).ConfigureAwait(false) ?? new BotRiskState();

    /// <summary>
    /// Le ultime righe del diario del rischio.
    /// </summary>
    public Task<List<(DateTimeOffset At, string Kind, string Severity, string Message, string? World)>> EventsAsync(
        int limit, CancellationToken cancellationToken)
        => _db.ReadAsync(s => s.QueryAsync(
            "SELECT occurred_at, kind, severity, message, world FROM risk_events ORDER BY occurred_at DESC, id DESC LIMIT @n",
            r => (r.Moment("occurred_at"), r.Text("kind"), r.Text("severity"), r.Text("message"), r.TextOrNull("world")),
            ("n", limit)), cancellationToken);

    /// <summary>
    /// Quanti ingressi restano nella finestra dei 5 giorni di mercato:
    /// il tetto meno i day trade della finestra, gli strumenti comprati
    /// oggi e gli acquisti ancora in corso.
    /// </summary>
    public async Task<int> PdtRoomAsync(Guid accountId, CancellationToken cancellationToken)
    {
        // Fills from the last 8 calendar days, leaving out fills that reverse another fill.
        var now = _clock.UtcNow;
        var fills = await _db.ReadAsync(s => s.QueryAsync(
            "SELECT instrument_id, side, executed_at FROM fills WHERE account_id = @a AND executed_at >= @f AND reverses_id IS NULL",
            r => (Instrument: r.Id("instrument_id"), Side: r.Text("side"), At: r.Moment("executed_at")),
            ("a", accountId), ("f", now - TimeSpan.FromDays(8))), cancellationToken).ConfigureAwait(false);
        var today = NewYorkDay(now);
        var start = today;
        // Walks back to the fourth weekday before today, so the window is today plus four prior
        // weekdays; exchange holidays are not skipped. Example: from a Wednesday the start is the
        // previous Thursday.
        for (var counted = 1; counted < 5;)
        {
            start = start.AddDays(-1);
            if (start.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
            {
                counted++;
            }
        }
        // A day trade is an instrument with both a buy and a sell fill on the same New York day;
        // several round trips on one instrument that day count once.
        var dayTrades = fills
            .Where(f => NewYorkDay(f.At) >= start)
            .GroupBy(f => (f.Instrument, NewYorkDay(f.At)))
            .Count(g => g.Any(f => f.Side == "buy") && g.Any(f => f.Side == "sell"));
        // Distinct instruments bought today; one bought and sold today counts here and in the day
        // trades.
        var openedToday = fills
            .Where(f => f.Side == "buy" && NewYorkDay(f.At) == today)
            .Select(f => f.Instrument).Distinct().Count();
        // Un acquisto piazzato ma non ancora riempito occupa comunque
        // un posto.
        var opening = await _db.ReadAsync(s => s.CountAsync(
            "SELECT COUNT(*) FROM executions WHERE account_id = @a AND side = 'buy' AND status = @w",
            ("a", accountId), ("w", "working")), cancellationToken).ConfigureAwait(false);
        // Can go below zero. Example: 1 day trade, 1 instrument opened today and 0 working buys
        // leave 3 − 1 − 1 − 0 = 1.
        return PdtMaxDayTrades - dayTrades - openedToday - (int)opening;
    }

    /// <summary>
    /// Converts to New York local time, daylight saving included, and keeps only the date.
    /// </summary>
    private static DateOnly NewYorkDay(DateTimeOffset at)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, NewYork).DateTime);

    /// <summary>
    /// Loads the stages once, then each manager cancels only the working orders of strategies whose
    /// world matches; a strategy with no stage is simulated unless its account is live.
    /// </summary>
    private async Task CancelAsync(
        IReadOnlyCollection<OrderManager> managers, string world, string reason, CancellationToken cancellationToken)
    {
        var all = await _stages.AllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var manager in managers)
        {
            await manager.CancelWorkingAsync(reason,
                strategy => WorldOf(manager.Account, all.FirstOrDefault(s => s.Strategy == strategy)) == world,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// La serie dell'indice del mondo negli ultimi 8 giorni.
    /// </summary>
    private Task<List<IndexPoint>> SeriesAsync(string world, CancellationToken cancellationToken)
    {
        // Only the total scope with a non-null index, in time order with id breaking ties.
        var since = _clock.UtcNow - TimeSpan.FromDays(8);
        return _db.ReadAsync(s => s.QueryAsync(
            "SELECT taken_at, twr_index FROM equity_snapshots WHERE scope = 'total' AND world = @w AND taken_at >= @f AND twr_index IS NOT NULL ORDER BY taken_at, id",
            r => new IndexPoint(r.Moment("taken_at"), r.Money("twr_index")), ("w", world), ("f", since)),
            cancellationToken);
    }

    /// <summary>
    /// Maps each account id to its environment and base currency.
    /// </summary>
    private async Task<Dictionary<Guid, (string Environment, string Currency)>> AccountsAsync(
        CancellationToken cancellationToken)
        => (await _db.ReadAsync(s => s.QueryAsync("SELECT id, environment, base_currency FROM accounts",
                r => (Account: r.Id("id"), Kind: r.Text("environment"), Currency: r.Text("base_currency")),
                Array.Empty<(string, object)>()), cancellationToken).ConfigureAwait(false))
            .ToDictionary(a => a.Account, a => (a.Kind, a.Currency));

    /// <summary>
    /// Le coppie conto-strategia dei gemelli, che non si contano due volte.
    /// </summary>
    private async Task<HashSet<(Guid Account, string Strategy)>> TwinsAsync(CancellationToken cancellationToken)
    {
        // Only stages with a twin and a set account id give a pair.
        var twins = new HashSet<(Guid Account, string Strategy)>();
        foreach (var stage in (await _stages.AllAsync(cancellationToken).ConfigureAwait(false)).Where(s => s.HasTwin && s.AccountId is not null))
        {
            twins.Add((stage.AccountId!.Value, stage.Strategy));
        }
        return twins;
    }

    /// <summary>
    /// Quanto di ogni conto è già stato riassegnato alla strategia.
    /// </summary>
    private async Task<CarriedResults> CarriedAsync(string strategy, CancellationToken cancellationToken)
        => CarriedResults.Parse(await _db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT state FROM strategy_state WHERE strategy = @s", r => r.TextOrNull("state"), ("s", strategy)),
            cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// The latest EUR to USD rate, or null when none is stored.
    /// </summary>
    private async Task<decimal?> UsdRateAsync(CancellationToken cancellationToken)
        => (await _fx.LatestAsync("EUR", "USD", cancellationToken).ConfigureAwait(false))?.Rate;

    /// <summary>
    /// Only USD accounts are converted, by dividing: 110 USD at 1.10 is 100 EUR. With no positive
    /// rate they count 0; unknown accounts and other currencies pass through unchanged.
    /// </summary>
    private static decimal Convert(Guid account, decimal value, decimal? rate, Dictionary<Guid, (string Environment, string Currency)> accounts)
        => accounts.TryGetValue(account, out var a) && a.Currency == "USD"
            ? rate is > 0m ? value / rate.Value : 0m
            : value;

    /// <summary>
    /// One row per key, shared by the world monitor states and BotRow; a missing row gives null.
    /// </summary>
    private async Task<T?> LoadAsync<T>(string world, CancellationToken cancellationToken) where T : class
    {
        var raw = await _db.ReadAsync(s => s.FirstOrDefaultAsync("SELECT state FROM risk_state WHERE world = @w",
            r => r.Text("state"), ("w", world)), cancellationToken).ConfigureAwait(false);
        return raw is null ? null : JsonSerializer.Deserialize<T>(raw, Json);
    }

    /// <summary>
    /// Update first, then insert if no row matched, both inside one database write.
    /// </summary>
    private Task SaveAsync<T>(string world, T state, CancellationToken cancellationToken)
        => _db.WriteAsync(async s =>
        {
            var json = new DbJson(JsonSerializer.Serialize(state, Json));
            var now = _clock.UtcNow;
            var updated = await s.ExecuteAsync(
                "UPDATE risk_state SET state = @j, updated_at = @t WHERE world = @w",
                cancellationToken, ("j", json), ("t", now), ("w", world)).ConfigureAwait(false);
            if (updated == 0)
            {
                await s.ExecuteAsync(
                    "INSERT INTO risk_state (id, world, state, created_at, updated_at) VALUES (@id, @w, @j, @t, @t)",
                    cancellationToken, ("id", Ids.NewId(_clock)), ("w", world), ("j", json), ("t", now)).ConfigureAwait(false);
            }
        }, cancellationToken);

    /// <summary>
    /// The event row and the diary entry share one write: info events go to the diary, any other
    /// severity is sent as a notification.
    /// </summary>
    private Task RecordAsync(string? world, string kind, string severity, string message, object? data, CancellationToken cancellationToken)
        => _db.WriteAsync(async s =>
        {
            var at = _clock.UtcNow;
            // Event data uses default serializer options, unlike the snake-case Json of the
            // risk_state rows.
            await s.ExecuteAsync(
                "INSERT INTO risk_events (id, occurred_at, kind, severity, message, data, created_at, world) VALUES (@id, @t, @k, @sev, @m, @d, @t, @w)",
                cancellationToken, ("id", Ids.NewId(_clock)), ("t", at), ("k", kind), ("sev", severity), ("m", message), ("d", data is null ? null : new DbJson(JsonSerializer.Serialize(data, null as JsonSerializerOptions))), ("w", world)).ConfigureAwait(false);
            if (severity == "info")
            {
                await Diary.WriteAsync(s, _clock, "Sistema", kind, message, data, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await Diary.NotifyAsync(s, _clock, kind, message, cancellationToken).ConfigureAwait(false);
            }
        }, cancellationToken);
}
