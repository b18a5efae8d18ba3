/*
 * Runs the live decision and order cycle. Each pass, behind one semaphore, decides the daily
 * crypto_trend strategy and, when a market calendar is given, also does the equity open and close
 * work and decides equity_momentum and equity_meanrev; it then sends every planned order whose
 * time has come. A decision loads stored bars, builds the strategy's book from the ledger (or from
 * a replayed backtest while the strategy is in observation), asks the backtest engine for intents
 * and turns them into planned_orders rows, decision-log rows and diary lines. Each unit of work is
 * claimed by a row in engine_runs under a run key, so repeated passes skip what is done.
 * ResumeAsync is called separately after a restart: it cancels working orders and plans again what
 * they still owed.
 */
using System.Globalization;
using System.Text.Json;
using Torlefen.Backtest;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Strategies;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Torlefen.Trading;

/// <summary>
/// Decides at any moment, without ever waiting in software.
///
/// Every strategy writes a decision for every session it can see, and writes
/// observations too, so that the record of what would have been done is
/// continuous whether or not orders are being sent anywhere.
///
/// The schedule itself lives in <see cref="Jobs"/>; this class decides and
/// acts, and it has one door, <see cref="PulseAsync"/>, guarded so that two
/// passes never run at the same time.
/// </summary>
public sealed partial class LiveEngine : IDisposable
{
    /// <summary>
    /// Fixed at construction. Jobs builds its schedule from the same offsets that CryptoAsync and
    /// StocksAsync check, so each timed job fires just as the matching check starts to pass.
    /// </summary>
    public LiveEngineOptions Options { get; }

    /// <summary>Whether the commercial data feed can be reached.</summary>
    public Func<bool> Ready { get; init; } = () => true;

    /// <summary>
    /// Whether the order account of a family can be used yet. Without it, deciding
    /// would plan on an empty book, so the decision waits for it instead.
    /// </summary>
    public Func<Guid, bool> AccountReady { get; init; } = _ => true;

    /// <summary>Asks for the bars the library is missing, instead of waiting for that to happen by itself.</summary>
    public Func<CancellationToken, Task>? WantData { get; init; }

    /// <summary>
    /// Every read and write of engine_runs, planned_orders, executions, accounts and
    /// equity_snapshots goes through this store. Each WriteAsync callback puts a run's claim
    /// together with the rows written after it.
    /// </summary>
    private readonly Database _db;
    /// <summary>
    /// Gives "now" for each pass and for the rows written, and is passed to Ids.NewId for every new
    /// id.
    /// </summary>
    private readonly IClock _clock;
    /// <summary>
    /// Gives positions and per-strategy cash. BookAsync and ReleaseOneAsync read it again on every
    /// call instead of keeping a copy between passes.
    /// </summary>
    private readonly Ledger _ledger;
    /// <summary>
    /// Gives each strategy's stage: observation or not, the accounts, the stage start, the capital
    /// and the qualified parameters.
    /// </summary>
    private readonly StageBook _stages;
    private readonly InstrumentCatalog _catalog;
    private readonly UniverseStore _universes;
    private readonly StoredHistory _history;
    /// <summary>
    /// Maps an account id to its order manager. A null result is read as "no manager for this
    /// account", and each caller then treats the account as having nothing to trade.
    /// </summary>
    private readonly Func<Guid, OrderManager?> _managers;
    /// <summary>
    /// Quote source by symbol. Only LoadAsync uses it, and only when it builds a provisional bar.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<Quote>> _quotes;
    /// <summary>
    /// When null, StocksAsync never runs, so the equity decisions, the open work and the close work
    /// are all left out, and Jobs adds no market-anchored jobs.
    /// </summary>
    private readonly IMarketCalendar? _calendar;
    private readonly ILogger _logger;
    /// <summary>
    /// Maps a symbol to an instrument id. Every successful history load in LoadAsync writes to it,
    /// and InstrumentIdOf reads it when a planned buy has no holding to take the id from. Entries
    /// stay for the life of the engine.
    /// </summary>
    private readonly Dictionary<string, Guid> _instrumentIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a run key to the last time WantData was called for that run, so that AskForDataAsync
    /// can space its requests.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _dataAsked = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a run key to the first pass that found the run late with data missing; the extra
    /// LateDataWait counts from there. It is kept only in memory, so a restart starts that wait
    /// again.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lateSince = new(StringComparer.Ordinal);
    /// <summary>
    /// Held for the whole of a pass. ResumeAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Used only to show the original due time in the "recovered" diary line.
    /// </summary>
    public TimeZoneInfo Zone { get; init; } = Zones.Rome;

    /// <summary>The columns of a planned order, as <see cref="ReadPlanned"/> reads them.</summary>
    private const string PlannedColumns =
        "p.id, p.decision_id, p.strategy, p.account_id, p.instrument_id, p.side, p.purpose, p.quantity, " +
        "p.exit_all, p.stop_level, p.stop_offset, p.reference_price, p.reason, p.due_at, p.valid_until";

    /// <summary>
    /// Snake-case JSON for the book snapshot and the proposal stored in engine_runs. OneStepAsync
    /// reads them back with the same options, so writer and reader must keep using this one
    /// instance.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>
    /// The exchange's local date, which picks today's session in StocksAsync.
    /// </summary>
    private static readonly TimeZoneInfo NewYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");

    /// <summary>How long a bar can still arrive after the session should have opened.</summary>
    public static readonly TimeSpan LateDataWait = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The six stores and callbacks are required and throw on null. Calendar, options and logger
    /// fall back to none, to defaults and to a logger that discards everything.
    /// </summary>
    public LiveEngine(Database db, IClock clock, Ledger ledger, StageBook stages,
        Func<Guid, OrderManager?> managers,
        Func<string, CancellationToken, Task<Quote>> quotes,
        IMarketCalendar? calendar = null, LiveEngineOptions? options = null, ILogger? logger = null)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _stages = stages ?? throw new ArgumentNullException(nameof(stages));
        _managers = managers ?? throw new ArgumentNullException(nameof(managers));
        _quotes = quotes ?? throw new ArgumentNullException(nameof(quotes));
        _calendar = calendar;
        Options = options ?? new LiveEngineOptions();
        _logger = logger ?? NullLogger.Instance;
        // The catalog, universe store and stored history are built here over the same database and
        // clock that the engine uses.
        _catalog = new InstrumentCatalog(db, clock);
        _universes = new UniverseStore(db, clock);
        _history = new StoredHistory(db, clock);
    }

    /// <summary>
    /// Everything the engine has to do, and when. The host runs these; the
    /// order decision does not depend on which runner it uses.
    /// </summary>
    public IReadOnlyList<ScheduledJob> Jobs()
    {
        // Every job calls the same PulseAsync. A timed entry only makes a pass happen at the
        // moment a step becomes due; PulseAsync works out for itself what is owed. The one-minute
        // job therefore also picks up anything a timed job missed.
        var jobs = new List<ScheduledJob>
        {
            new("motore", "Lavori dovuti del motore", Schedule.Every(TimeSpan.FromMinutes(1)), PulseAsync)
            {
                MaxLateness = TimeSpan.FromMinutes(5),
            },
            new("crypto-chiusura", "Chiusura giornaliera crypto: ricalcolo i trend",
                Schedule.Daily(Options.CryptoDecision, TimeZoneInfo.Utc), PulseAsync)
            {
                IsMove = true,
            },
        };

        // The three market-anchored jobs match the three windows in StocksAsync: orders after the
        // open, mean-reversion exits before the close and signals after the close.
        if (_calendar is not null)
        {
            jobs.Add(new("azioni-apertura", "Rimetto gli stop del giorno e mando gli ordini decisi ieri",
                Schedule.Market(MarketAnchor.Open, Options.OrdersAfterOpen, _calendar), PulseAsync) { IsMove = true });
            jobs.Add(new("azioni-uscite", "Uscite della mean reversion prima della chiusura",
                Schedule.Market(MarketAnchor.Close, -Options.ExitsBeforeClose, _calendar), PulseAsync) { IsMove = true });
            jobs.Add(new("azioni-segnali", "Wall Street ha chiuso: calcolo i segnali sulle azioni",
                Schedule.Market(MarketAnchor.Close, Options.SignalsAfterClose, _calendar), PulseAsync) { IsMove = true });
        }

        return jobs;
    }

    /// <summary>
    /// One pass of the engine. It is safe to call as often as wanted: every step
    /// knows whether it has already run.
    /// </summary>
    public async Task PulseAsync(CancellationToken cancellationToken)
    {
        // Checked before the gate. While the feed is unreachable, a pass returns at once and does
        // not wait behind a running pass.
        if (!Ready())
        {
            return;
        }

        // If cancellation comes while waiting, WaitAsync throws before the try, so the gate was
        // never taken and is not released.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // One instant for the whole pass, so the crypto, stock and release steps all judge
            // their windows against the same time.
            var now = _clock.UtcNow;
            // Decisions run before release. Orders planned in this pass with a due time of now or
            // earlier are therefore sent within the same pass.
            await CryptoAsync(now, cancellationToken).ConfigureAwait(false);
            if (_calendar is not null)
            {
                await StocksAsync(now, cancellationToken).ConfigureAwait(false);
            }
            await ReleaseAsync(now, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so an exception in any step still frees the gate for the next
            // pass.
            _gate.Release();
        }
    }

    /// <summary>
    /// Decides crypto_trend once per UTC day, on the bar of the day before. Example with
    /// CryptoDecision 00:10, CryptoDeadline 02:00 and RecoveredAfter 30 minutes: a pass at 00:12
    /// decides in full with orders due at 00:12; a pass at 03:00 is past the deadline, so only
    /// exits, and its orders are dated 00:10.
    /// </summary>
    private async Task CryptoAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        var scheduled = At(today, Options.CryptoDecision);
        // Before today's decision time nothing is attempted. The run keyed to the day before
        // yesterday is not revisited from here.
        if (now < scheduled)
        {
            return;
        }

        var deadline = At(today, Options.CryptoDeadline);
        var yesterday = today.AddDays(-1);
        // Orders are normally due at once. When the pass is more than RecoveredAfter past the
        // schedule, they carry the scheduled time instead. The same gap makes WriteDecisionAsync
        // add the "recovered" diary line, because Moment.Due is the scheduled time.
        var due = now - scheduled > Options.RecoveredAfter ? scheduled : now;
        // Late means the deadline has passed. WaitUntil and EntriesUntil are both the deadline:
        // missing bars are waited for until then, and buys planned now expire then.
        await DecideAsync(new("crypto_trend", yesterday, Key("crypto_trend", yesterday),
            scheduled, now > deadline, deadline, now, due, deadline), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the date and the time of day as a UTC instant.
    /// </summary>
    private static DateTimeOffset At(DateOnly day, TimeOnly time) =>
        new(day.ToDateTime(time), TimeSpan.Zero);

    /// <summary>
    /// One engine_runs row per strategy and decision day, for example "crypto_trend:" followed by
    /// BarStore's text for that day.
    /// </summary>
    private static string Key(string strategy, DateOnly day) => $"{strategy}:{BarStore.DayText(day)}";

    /// <summary>
    /// Three checks run one after another and can all act in one pass: open work during the
    /// session, mean-reversion exits near the close, and the overnight signals for both equity
    /// strategies.
    /// </summary>
    private async Task StocksAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        // The New York date rather than the UTC one, so that a pass in the UTC late evening still
        // finds that day's session.
        var local = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, NewYork).DateTime);
        var today = _calendar!.SessionOn(local);

        // From OrdersAfterOpen after the open until the close. OpenAsync's own run key keeps the
        // work to once per session.
        if (today is not null
            && now >= today.OpenUtc + Options.OrdersAfterOpen
            && now < today.CloseUtc)
        {
            await OpenAsync(today, cancellationToken).ConfigureAwait(false);
        }

        // Only within the last ExitsBeforeClose before the close, when the bar for the session
        // does not exist yet.
        if (today is not null
            && now >= today.CloseUtc - Options.ExitsBeforeClose
            && now < today.CloseUtc)
        {
            await MeanrevCloseAsync(today, now, cancellationToken).ConfigureAwait(false);
        }

        // Looks for the newest session that has closed, so a pass on a weekend or holiday still
        // finds the last trading day. Nothing happens until SignalsAfterClose has passed since
        // that close.
        var last = LastClosed(local, now);
        if (last is null || now < last.CloseUtc + Options.SignalsAfterClose)
        {
            return;
        }

        // The orders of this decision are aimed at the next session. If there is none within ten
        // days, nothing is decided.
        var next = NextSession(last.Date);
        if (next is null)
        {
            return;
        }

        // Late once the next session has opened. The decision then runs in exits_only mode, and
        // missing bars get only LateDataWait more.
        var late = now >= next.OpenUtc;
        foreach (var strategy in new[] { "equity_momentum", "equity_meanrev" })
        {
            // Orders are due OrdersAfterOpen into the next session. Mean-reversion buys expire
            // MeanrevEntryWindow after that open. Momentum buys stay valid until the close of the
            // week's second session.
            var due = next.OpenUtc + Options.OrdersAfterOpen;
            var window = strategy == "equity_meanrev"
                ? next.OpenUtc + Options.MeanrevEntryWindow
                : SecondSessionOfWeek(next).CloseUtc;
            // Due is the signal time after the last close, and WaitUntil is the next open, so
            // missing bars are waited for overnight until the market opens.
            var moment = new Moment(strategy, last.Date, Key(strategy, last.Date),
                last.CloseUtc + Options.SignalsAfterClose, late, next.OpenUtc, now, due, window);
            await DecideAsync(moment, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Walks from the given date back ten days (eleven dates in all) and returns the newest session
    /// whose close is at or before now. Today's session counts only once it has closed.
    /// </summary>
    private MarketSession? LastClosed(DateOnly local, DateTimeOffset now)
    {
        for (var day = local; day >= local.AddDays(-10); day = day.AddDays(-1))
        {
            var session = _calendar!.SessionOn(day);
            if (session is not null && session.CloseUtc <= now)
            {
                return session;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first session strictly after the date, looking at most ten days ahead.
    /// </summary>
    private MarketSession? NextSession(DateOnly after)
    {
        for (var day = after.AddDays(1); day <= after.AddDays(10); day = day.AddDays(1))
        {
            var session = _calendar!.SessionOn(day);
            if (session is not null)
            {
                return session;
            }
        }
        return null;
    }

    /// <summary>
    /// (DayOfWeek + 6) % 7 is 0 for Monday and 6 for Sunday, so the Monday of the session's week is
    /// found. If the session is a Monday and Tuesday trades, the result is Tuesday. If the session
    /// is a Wednesday, the week's second session lies before it, so the session itself is returned.
    /// A week with one session also returns the session itself.
    /// </summary>
    private MarketSession SecondSessionOfWeek(MarketSession session)
    {
        var monday = session.Date.AddDays(-(((int)session.Date.DayOfWeek + 6) % 7));
        // Sessions from Monday to Sunday, in date order.
        var sessions = Enumerable.Range(0, 7)
            .Select(i => _calendar!.SessionOn(monday.AddDays(i)))
            .OfType<MarketSession>()
            .ToList();

        var second = sessions.Count > 1 ? sessions[1] : session;
        return second.Date < session.Date ? session : second;
    }

    /// <summary>
    /// Once per session after the open: asks each ready Alpaca order manager to align its stops,
    /// then claims the "apertura" run under the "sistema" strategy with an empty decision id.
    /// </summary>
    private async Task OpenAsync(MarketSession session, CancellationToken cancellationToken)
    {
        var key = $"apertura:{BarStore.DayText(session.Date)}";
        if (await RunExistsAsync(key, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // The market is open now, so the stops of every ready account are aligned again.
        var replaced = 0;
        // Accounts that are not ready are left out of this alignment, and once the run is claimed
        // the session is not aligned again.
        var managers = await AlpacaManagersAsync(cancellationToken).ConfigureAwait(false);
        foreach (var manager in managers)
        {
            await manager.AlignStopsAsync(cancellationToken).ConfigureAwait(false);

            var positions = await _ledger.PositionsAsync(manager.Account.AccountId, cancellationToken).ConfigureAwait(false);
            // Counts, over all positions of the account, those with a fractional quantity. The
            // total becomes the stops_replaced diary line.
            replaced += positions.Count(p => p.Quantity > 0 && p.Quantity != decimal.Truncate(p.Quantity));
        }

        // The claim comes after the alignment. If the key is already taken, no diary line is
        // written.
        await _db.WriteAsync(async s =>
        {
            if (!await ClaimAsync(s, "sistema", key, session.Date, Guid.Empty, "open",
                    null, null, cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            if (replaced > 0)
            {
                await Diary.WriteAsync(s, _clock, "Ordini", "stops_replaced",
                    DiaryText.StopsReplaced(replaced), null, cancellationToken).ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Accounts whose broker is "alpaca", kept only when AccountReady allows them and mapped
    /// through the manager factory. Ids that have no manager are dropped.
    /// </summary>
    private async Task<IReadOnlyList<OrderManager>> AlpacaManagersAsync(CancellationToken cancellationToken)
    {
        var ids = await _db.ReadAsync(s => s.QueryAsync("SELECT id FROM accounts WHERE broker = @b",
            r => r.Id("id"), ("b", "alpaca")), cancellationToken).ConfigureAwait(false);

        var managers = new List<OrderManager>();
        managers.AddRange(ids.Where(AccountReady).Select(_managers).OfType<OrderManager>());
        return managers;
    }

    /// <summary>
    /// Shortly before the close, plans same-day sells for equity_meanrev holdings that the strategy
    /// wants closed at the close. The "chiusura:" prefix keeps this run key apart from the
    /// overnight signal run of the same day.
    /// </summary>
    private async Task MeanrevCloseAsync(MarketSession session, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var key = $"chiusura:{Key("equity_meanrev", session.Date)}";
        if (await RunExistsAsync(key, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        var stage = await _stages.GetAsync("equity_meanrev", cancellationToken).ConfigureAwait(false);
        // With no order account or no manager the run is claimed with mode "none", so later passes
        // in the window skip it.
        if (stage?.OrdersAccount is not { } accountId || _managers(accountId) is null)
        {
            await ClaimOnlyAsync("equity_meanrev", key, session.Date, cancellationToken).ConfigureAwait(false);
            return;
        }
        // Unlike the case above, a missing-but-expected account is not claimed, so a later pass in
        // the window can still act.
        if (!AccountReady(accountId))
        {
            // The account is not ready yet. Nothing is claimed, so a later pass
            // within the window decides instead.
            return;
        }

        var book = await BookAsync(accountId, "equity_meanrev", cancellationToken).ConfigureAwait(false);
        // Nothing is held, so there is nothing to exit. The run is claimed the same way, so later
        // passes skip it.
        if (book.Holdings.Count == 0)
        {
            await ClaimOnlyAsync("equity_meanrev", key, session.Date, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The bar for this session does not exist until the session closes, so the
        // midpoint of the current quote stands in for today's close.
        var data = await LoadAsync("equity_meanrev", session.Date, book, true, cancellationToken).ConfigureAwait(false);
        // With no loaded instrument nothing is claimed, and later passes in the window try again.
        // Missing symbols other than that do not stop the decision here.
        if (data.Data is null)
        {
            return;
        }

        var strategy = CreateStrategy("equity_meanrev", stage.Qualification?.Parameters);
        var options = StrategyPipeline.For("equity_meanrev", data.Data, new BacktestOptions());
        // A single decision for this session against the live book. For symbols that have no bar
        // yet, it uses the quote midpoint added by LoadAsync.
        var record = BacktestEngine.DecideOnce(strategy, data.Data, book.State, session.Date, options);
        var decisionId = Ids.NewId(_clock);

        // Only intents marked AtClose with a target weight of zero, for symbols actually held,
        // become exits. Every other intent of this decision is ignored here.
        var exits = record.Final.Where(i => i.AtClose && i.TargetWeight == 0m && book.Holdings.ContainsKey(i.Symbol)).ToList();

        await _db.WriteAsync(async s =>
        {
            // Claimed with mode "full" and the decision id but with no state or proposal, so
            // OneStepAsync never picks this run.
            if (!await ClaimAsync(s, "equity_meanrev", key, session.Date, decisionId, "full",
                    null, null, cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            foreach (var exit in exits)
            {
                // The whole held quantity is sold, with exit_all set.
                var held = book.Holdings[exit.Symbol];
                var instrument = data.Data.Instruments.FirstOrDefault(i => i.Symbol == exit.Symbol);
                // The reference is the dataset close for the session: the quote midpoint when one
                // was added, or 0 when the symbol is not in the dataset.
                var reference = instrument is null ? 0m : Close(instrument, session.Date) ?? 0m;
                var plannedId = Ids.NewId(_clock);

                await DecisionLog.WriteAsync(s, _clock, new(decisionId, "equity_meanrev", accountId, exit.Symbol,
                    "strategy", "proposed", [exit.Reason], new Dictionary<string, object?> { ["weight"] = 0m, ["at_close"] = true }, now), cancellationToken).ConfigureAwait(false);

                // Due now and valid until the session close. ReleaseAsync, later in the same pass,
                // finds it because its due_at is not after the pass's instant.
                await s.ExecuteAsync(
                    "INSERT INTO planned_orders (id, decision_id, strategy, account_id, instrument_id, side, purpose, quantity, exit_all, stop_level, stop_offset, reference_price, reason, due_at, valid_until, status, created_at, updated_at) " +
                    "VALUES (@id, @d, @s, @a, @i, @side, @p, @q, @all, NULL, NULL, @ref, @r, @due, @until, @st, @now, @now)",
                    cancellationToken,
                    ("id", plannedId), ("d", decisionId), ("s", "equity_meanrev"), ("a", accountId), ("i", held.InstrumentId),
                    ("side", Wire.Text(OrderSide.Sell)), ("p", Wire.Text(OrderPurpose.Exit)), ("q", DbValues.Money(held.Holding.Quantity)),
                    ("all", true), ("ref", reference), ("r", exit.Reason), ("due", now), ("until", session.CloseUtc), ("st", "pending"), ("now", now)).ConfigureAwait(false);

                await DecisionLog.WriteAsync(s, _clock, new(decisionId, "equity_meanrev", accountId, exit.Symbol,
                    "sizing", "passed", [], new Dictionary<string, object?>
                    {
                        ["side"] = Wire.Text(OrderSide.Sell), ["quantity"] = held.Holding.Quantity, ["close"] = reference, ["planned"] = plannedId,
                    }, now), cancellationToken).ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Decides one Moment. It skips runs already claimed and strategies with no stage, chooses the
    /// account and the book, loads data, waits or records no_data when bars are missing, runs the
    /// strategy, builds the plan and hands everything to WriteDecisionAsync, which makes the claim.
    /// </summary>
    private async Task DecideAsync(Moment m, CancellationToken cancellationToken)
    {
        if (await RunExistsAsync(m.Key, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        var stage = await _stages.GetAsync(m.Strategy, cancellationToken).ConfigureAwait(false);
        if (stage is null)
        {
            // Nothing has been decided for this family, so there is nothing to record:
            // writing a note here every few minutes would fill the journal without
            // saying anything, and the nightly pass would keep retrying it.
            return;
        }

        // In observation the stage's own account is used with an empty book. A live decision uses
        // the orders account, which must also be ready.
        var observation = stage.Stage == "observation";
        var accountId = observation ? stage.AccountId : stage.OrdersAccount;
        if (accountId is not { } account
            // Leaving without a decision leaves the run for the next pass, which is right
            // while the feed is merely unreachable, and keeps the session owed until the
            // account exists. Deciding with an empty book would waste the session:
            // everything would be planned as a buy on money that the broker has not given.
            || (!observation && !AccountReady(account)))
        {
            return;
        }

        // The empty observation book is replaced further down by the book that the replayed
        // backtest ends with.
        var book = observation ? Book.Empty : await BookAsync(account, m.Strategy, cancellationToken).ConfigureAwait(false);

        // Not provisional: decisions here use only stored bars, never quote midpoints.
        var data = await LoadAsync(m.Strategy, m.Day, book, provisional: false, cancellationToken).ConfigureAwait(false);
        if (data.Data is null || data.Missing.Count > 0)
        {
            // Bars can arrive slightly after the session should have opened. Rather than
            // writing the note straight away, wait for them and keep a clear distinction
            // between arrived late, decided anyway and still unavailable.
            var since = m.Late ? LateSince(m.Key, m.Now) : m.Due;
            // Not late: the run waits until WaitUntil, the next open for equities or the deadline
            // for crypto. Late: it waits LateDataWait from the first late pass; first seen late at
            // 09:35, it waits until 10:05. Each waiting pass may ask for data.
            if (m.Late ? m.Now < since + LateDataWait : m.Now < m.WaitUntil)
            {
                await AskForDataAsync(m.Key, m.Now, since, cancellationToken).ConfigureAwait(false);
                return;
            }
            // After the wait, having no data at all or missing the market instrument ends the run
            // as no_data. Any other missing symbol only gets a missing_bars note from Plan.
            if (data.Data is null || data.MarketMissing)
            {
                await NoDataAsync(m, stage, cancellationToken).ConfigureAwait(false);
                return;
            }

            // The instruments are there; only a non-essential asset is missing, so the decision goes ahead.
        }

        var strategy = CreateStrategy(m.Strategy, stage.Qualification?.Parameters);
        var dataset = data.Data;
        var options = StrategyPipeline.For(m.Strategy, dataset, new BacktestOptions());

        DecisionRecord record;
        if (observation)
        {
            // The replay starts on the day the strategy entered its stage, or on today if that is
            // not recorded, but never after the decision day. It runs on the stage capital, or on
            // 10000 when the capital is not positive.
            var since = stage.StageSince ?? m.Now;
            var warmupFrom = DateOnly.FromDateTime(since.UtcDateTime);
            warmupFrom = warmupFrom > m.Day ? m.Day : warmupFrom;

            var shallow = BacktestEngine.Run(strategy, dataset,
                options with { From = warmupFrom, To = m.Day, InitialCapital = stage.Capital > 0 ? stage.Capital : 10000m });
            // The replay's decision for the decision day, or an empty record when the replay has
            // none. The book becomes the holdings and cash the replay had reached by that day.
            record = shallow.Decisions.LastOrDefault(d => d.Day == m.Day)
                ?? new DecisionRecord(m.Day, [], []);
            book = Book.FromRun(shallow, dataset, m.Day);
        }
        else
        {
            // Live decisions get the strategy's equity history, ending with a mark for today at
            // the book's current equity.
            var history = await HistoryAsync(account, m.Strategy, m.Day, book.EquityAt(dataset, m.Day), cancellationToken).ConfigureAwait(false);
            record = BacktestEngine.DecideOnce(strategy, dataset, book.State, m.Day, options, history);
        }

        // Observation stays observation. A late run or an exit-only stage plans only sells.
        // Anything else is a full decision.
        var mode = observation ? "observation" : (m.Late || stage.ExitOnly ? "exits_only" : "full");
        var plan = Plan(m, mode, record, book, dataset, data.Missing, account);

        // Attached after planning; WriteDecisionAsync uses the set to refuse orders on instruments
        // that already have a working order.
        if (!observation)
        {
            // The orders still working with the broker come from the database,
            // so they are attached to the plan here.
            plan = plan with { Working = await WorkingAsync(account, m.Strategy, cancellationToken).ConfigureAwait(false) };
        }

        // Only for live decisions. It replays the previous stored decision with a separately
        // created strategy instance. It runs before this decision is claimed, so the newest stored
        // run it finds is an earlier one.
        var oneStep = observation
            ? null
            : await OneStepAsync(m.Strategy, CreateStrategy(m.Strategy, stage.Qualification?.Parameters), dataset, cancellationToken).ConfigureAwait(false);

        var specs = dataset.Instruments.ToDictionary(i => i.Symbol, i => i.Spec, StringComparer.Ordinal);
        await WriteDecisionAsync(m, stage, account, mode, record, plan, book, specs, oneStep, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the time stored for the key, or stores now on the first call and returns it.
    /// </summary>
    private DateTimeOffset LateSince(string key, DateTimeOffset now)
    {
        if (!_lateSince.TryGetValue(key, out var since))
        {
            _lateSince[key] = since = now;
        }
        return since;
    }

    /// <summary>
    /// Cadence example: with the due time at 22:00, a pass at 22:20 asks at most every five
    /// minutes; from 22:45 on, at most once an hour.
    /// </summary>
    private async Task AskForDataAsync(string key, DateTimeOffset now, DateTimeOffset due, CancellationToken cancellationToken)
    {
        // Ask every five minutes at first and hourly afterwards, so that a feed that
        // has stopped is not buried under the same request.
        var cadence = now - due < TimeSpan.FromMinutes(45) ? TimeSpan.FromMinutes(5) : TimeSpan.FromHours(1);
        if (WantData is null || (_dataAsked.TryGetValue(key, out var asked) && now - asked < cadence))
        {
            return;
        }
        // Recorded before the call, so a request that fails is spaced out in the same way as one
        // that succeeds.
        _dataAsked[key] = now;

        try
        {
            // Failures other than cancellation are logged and swallowed, so the pass carries on
            // and the decision simply waits.
            await WantData(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogDataRequestFailed(_logger, exception);
        }
    }

    /// <summary>
    /// Claims the run as no_data under a fresh decision id, so the session is not tried again.
    /// Observation gets a diary line only; a live strategy gets a notification.
    /// </summary>
    private async Task NoDataAsync(Moment m, StrategyStage stage, CancellationToken cancellationToken)
    {
        var observation = stage.Stage == "observation";

        await _db.WriteAsync(async s =>
        {
            if (!await ClaimAsync(s, m.Strategy, m.Key, m.Day, Ids.NewId(_clock), "no_data",
                    null, null, cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            var asset = m.Strategy == "crypto_trend" ? "le barre giornaliere delle crypto" : "le barre di chiusura delle azioni";
            var text = DiaryText.NoData(m.Strategy, asset);

            if (observation)
            {
                await Diary.WriteAsync(s, _clock, "Decisioni", "missing_bars",
                    text, null, cancellationToken).ConfigureAwait(false);
                return;
            }

            await Diary.NotifyAsync(s, _clock, "missing_bars", text, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns the final intents into orders, stop changes and refusal notes for one decision, and
    /// reads and writes no database. Every order is checked against the current holding of its
    /// symbol, so the plan moves the book toward the target weights.
    /// </summary>
    private PlanResult Plan(Moment m, string mode, DecisionRecord record, Book book, BacktestDataset data,
        IReadOnlySet<string> missing, Guid account)
    {
        var equity = book.EquityAt(data, m.Day);
        var orders = new List<PlannedOrder>();
        var stops = new List<(string, decimal, decimal)>();
        var notes = new List<(string, string)>();
        var entered = new List<string>();
        var added = new List<string>();
        var reduced = new List<string>();
        var exited = new List<string>();
        var kept = new List<string>();
        var changed = new HashSet<string>(StringComparer.Ordinal);

        // When a symbol appears more than once, only its last final intent counts.
        foreach (var intent in record.Final.GroupBy(i => i.Symbol, StringComparer.Ordinal).Select(g => g.Last()))
        {
            var instrument = data[intent.Symbol];
            // Unknown symbols and data-only ones such as the SPY market series are skipped without
            // any note.
            if (instrument is null || data.DataOnly.Contains(intent.Symbol))
            {
                continue;
            }
            if (missing.Contains(intent.Symbol))
            {
                notes.Add((intent.Symbol, "missing_bars"));
                continue;
            }

            book.Holdings.TryGetValue(intent.Symbol, out var held);
            var current = held?.Holding.Quantity ?? 0m;

            // The stop is rounded with OrderRules to the instrument's tick at that level.
            decimal? stop = intent.Stop is { } level
                ? OrderRules.StopPrice(level, OrderRules.TickOf(instrument.Spec, level))
                : null;
            // A stop change is recorded for any held symbol, even when the weight below is
            // skipped. The old stop is 0 when there was none.
            if (held is not null && stop is { } price && held.Holding.Stop != price)
            {
                stops.Add((intent.Symbol, held.Holding.Stop ?? 0m, price));
            }

            // A null or negative weight leaves the position as it is; it ends up among the kept
            // symbols.
            if (intent.TargetWeight is not { } target || target < 0)
            {
                continue;
            }

            // The close on the decision day, or the last one before it.
            var close = Close(instrument, m.Day);
            if (close is null or <= 0m)
            {
                notes.Add((intent.Symbol, "no_price"));
                continue;
            }

            var crypto = instrument.Spec.AssetClass == "crypto";
            var due = m.OrdersDue;

            // A zero target sells the whole holding with ExitAll, in exits_only mode too. With
            // nothing held it does nothing.
            if (target == 0m)
            {
                if (current > 0)
                {
                    orders.Add(new(held!.InstrumentId, intent.Symbol, OrderSide.Sell, OrderPurpose.Exit, current,
                        ExitAll: true, null, null, close.Value, intent.Reason, due, null, crypto));
                    exited.Add(intent.Symbol);
                    changed.Add(intent.Symbol);
                }
                continue;
            }

            // Shares needed minus shares held. Example: target 0.1, equity 10000 and close 50 give
            // 20 shares; holding 10 gives a buy of 10, holding 25 gives a sell of 5.
            var gap = target * equity / close.Value - current;
            if (gap > 0)
            {
                // exits_only refuses every buy, new entries and additions alike, with a note.
                // Reductions still go through.
                if (mode == "exits_only")
                {
                    notes.Add((intent.Symbol, "late_exits_only"));
                    continue;
                }

                // The id comes from the holding or from the cache filled by LoadAsync. If neither
                // has it, the id is Guid.Empty, and WriteDecisionAsync drops the order.
                var instrumentId = held?.InstrumentId ?? InstrumentIdOf(data, intent.Symbol);
                // Buys carry the stop, the stop offset and EntriesUntil as their validity. Sells
                // carry no validity.
                orders.Add(new(instrumentId, intent.Symbol, OrderSide.Buy, OrderPurpose.Entry, gap,
                    ExitAll: false, stop, intent.StopOffset, close.Value, intent.Reason, due, m.EntriesUntil, crypto));
                (current > 0 ? added : entered).Add(intent.Symbol);
                changed.Add(intent.Symbol);
            }
            else if (gap < 0 && current > 0)
            {
                // A reduction sells only the excess and keeps ExitAll off. A negative gap with
                // nothing held plans nothing.
                orders.Add(new(held!.InstrumentId, intent.Symbol, OrderSide.Sell, OrderPurpose.Exit, -gap,
                    ExitAll: false, null, null, close.Value, intent.Reason, due, null, crypto));
                reduced.Add(intent.Symbol);
                changed.Add(intent.Symbol);
            }
        }

        // Held symbols that got no order, including those skipped or given notes, in ordinal
        // order.
        foreach (var symbol in book.Holdings.Keys.Where(s => !changed.Contains(s)).Order(StringComparer.Ordinal))
        {
            kept.Add(symbol);
        }

        var considered = data.Tradable.Count();
        // Tradable symbols minus those kept, entered, added or reduced, never below 0. Example: 20
        // tradable, 3 kept, 2 entered, 1 added and 1 reduced give 13. Exits are not subtracted.
        var passed = Math.Max(0, considered - kept.Count - entered.Count - added.Count - reduced.Count);

        return new(orders, stops, notes.ToList(), new(entered, added, reduced, exited, kept, passed), equity);
    }

    /// <summary>
    /// A symbol never loaded in this engine's lifetime gives Guid.Empty.
    /// </summary>
    private Guid InstrumentIdOf(BacktestDataset data, string symbol) =>
        _instrumentIds.TryGetValue(symbol, out var id) ? id : Guid.Empty;

    /// <summary>
    /// CountThrough gives the number of bars up to the day. The last of those bars supplies the
    /// close, rounded with DbValues.Money. The result is null when there is no such bar.
    /// </summary>
    private static decimal? Close(BacktestInstrument instrument, DateOnly day)
    {
        var through = instrument.CountThrough(day);
        return through <= 0 ? null : DbValues.Money((decimal)instrument.Bars[through - 1].Close);
    }

    /// <summary>
    /// Instruments that have an execution in the "working" status for this account and strategy.
    /// </summary>
    private async Task<IReadOnlySet<Guid>> WorkingAsync(Guid account, string strategy, CancellationToken cancellationToken) =>
        (await _db.ReadAsync(s => s.QueryAsync(
            "SELECT instrument_id FROM executions WHERE account_id = @a AND strategy = @s AND status = @w",
            r => r.Id("instrument_id"),
            ("a", account), ("s", strategy), ("w", "working")), cancellationToken).ConfigureAwait(false)).ToHashSet();

    /// <summary>
    /// Writes a decision in one database write. The claim comes first; then supersede, the proposal
    /// and risk log, notes, the one-step result, and after that either the observation record or
    /// the planned orders and stop moves, and last the diary lines.
    /// </summary>
    private async Task WriteDecisionAsync(Moment m, StrategyStage stage, Guid account, string mode, DecisionRecord record,
        PlanResult plan, Book book, IReadOnlyDictionary<string, InstrumentSpec> specs,
        (Guid Decision, bool Same, IReadOnlyList<string> Different)? oneStep, CancellationToken cancellationToken)
    {
        var decisionId = Ids.NewId(_clock);
        var now = m.Now;
        var observation = mode == "observation";
        // Only live decisions store a book state. OneStepAsync looks only at runs with a state, so
        // observation runs never serve as its reference.
        var state = observation ? null : JsonSerializer.Serialize(book.Snapshot(), Json);
        var proposed = JsonSerializer.Serialize(record.Proposed.Select(i => new ProposedIntent(i.Symbol, i.TargetWeight, i.Stop)).ToList(), Json);
        var currency = StrategyNames.CurrencyOf(StrategyNames.BrokerOf(m.Strategy));

        await _db.WriteAsync(async s =>
        {
            // If the run key already has a row, nothing else is written. The supersede below
            // filters only by strategy, so it covers every account, and it runs for observation
            // decisions too, before the mode is checked.
            if (!await ClaimAsync(s, m.Strategy, m.Key, m.Day, decisionId, mode, state, proposed, cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            // A fresh decision supersedes orders that were decided before and are still
            // waiting: the state has moved since they were planned. The audit keeps the
            // new decision and the old orders were already recorded as planned.
            await s.ExecuteAsync(
                "UPDATE planned_orders SET status = @st, outcome = @o, updated_at = @now WHERE strategy = @s AND status = @p",
                cancellationToken, ("st", "superseded"), ("o", "superseded"), ("now", now),
                ("s", m.Strategy), ("p", "pending")).ConfigureAwait(false);

            // The proposal is what the strategy asked for, before frequency and risk
            // touched it. A flat book with nothing to take explains itself from here.
            foreach (var intent in record.Proposed)
            {
                await DecisionLog.WriteAsync(s, _clock, new(decisionId, m.Strategy, account, intent.Symbol, "strategy", "proposed",
                    [intent.Reason], new Dictionary<string, object?>
                    {
                        ["weight"] = intent.TargetWeight, ["stop"] = intent.Stop, ["stop_offset"] = intent.StopOffset,
                        ["day"] = BarStore.DayText(m.Day),
                    }, now), cancellationToken).ConfigureAwait(false);
            }

            // Shrinking an order and refusing it are the two ways risk changes a
            // decision, and both have to be on the record instead of standing for
            // the absence of a row.
            foreach (var intent in record.Final.Where(i => i.Adjustments.Count > 0))
            {
                // The weight the strategy last proposed for the symbol, or null when it proposed
                // none.
                var asked = record.Proposed.LastOrDefault(p => p.Symbol == intent.Symbol)?.TargetWeight;
                var corrective = intent.Adjustments.Where(IsCorrective).ToList();
                var risk = intent.Adjustments.Where(a => !IsCorrective(a)).ToList();
                // "allowed" is the final weight, with 0 standing in for a null weight.
                var data = new Dictionary<string, object?> { ["asked"] = asked, ["allowed"] = intent.TargetWeight ?? 0m };

                if (corrective.Count > 0)
                {
                    // A positive final weight is logged as "reduced"; a zero or null weight as
                    // "refused". The risk line below uses the same rule.
                    await DecisionLog.WriteAsync(s, _clock, new(decisionId, m.Strategy, account, intent.Symbol,
                        "correctives",
                        intent.TargetWeight > 0 ? "reduced" : "refused",
                        corrective, data, now), cancellationToken).ConfigureAwait(false);
                }

                if (risk.Count > 0)
                {
                    await DecisionLog.WriteAsync(s, _clock, new(decisionId, m.Strategy, account, intent.Symbol,
                        "risk",
                        intent.TargetWeight > 0 ? "reduced" : "refused",
                        risk, data, now), cancellationToken).ConfigureAwait(false);
                }
            }

            foreach (var (symbol, reason) in plan.Notes)
            {
                // Each note from Plan becomes an order refusal, with the note as its reason.
                await DecisionLog.WriteAsync(s, _clock, new(decisionId, m.Strategy, account, symbol,
                    "order", "refused", [reason], null, now), cancellationToken).ConfigureAwait(false);
            }

            if (oneStep is { } oneStepCheck)
            {
                // Filed under the earlier decision's id, since it judges that decision. Symbol is
                // null.
                await DecisionLog.WriteAsync(s, _clock, new(oneStepCheck.Decision, m.Strategy, account, null,
                    "one_step",
                    oneStepCheck.Same ? "same" : "different", [],
                    new Dictionary<string, object?> { ["different"] = oneStepCheck.Different }, now), cancellationToken).ConfigureAwait(false);
            }

            // Observation writes no planned orders and moves no stops. Each planned order is only
            // logged as refused with the reason "observation".
            if (observation)
            {
                foreach (var order in plan.Orders)
                {
                    await DecisionLog.WriteAsync(s, _clock, new(decisionId, m.Strategy, account, order.Symbol,
                        "order", "refused", ["observation"],
                        new Dictionary<string, object?> { ["side"] = Wire.Text(order.Side), ["quantity"] = order.Quantity }, now), cancellationToken).ConfigureAwait(false);
                }

                await Diary.WriteAsync(s, _clock, "Decisioni", "observed",
                    DiaryText.Observed(m.Strategy, plan.Summary), new { decision = decisionId }, cancellationToken).ConfigureAwait(false);
                return;
            }

            foreach (var order in plan.Orders)
            {
                // Orders with no known instrument are dropped without a log line.
                if (order.InstrumentId == Guid.Empty)
                {
                    continue;
                }

                if (plan.Working.Contains(order.InstrumentId))
                {
                    // An order for this instrument is still working with the broker; a
                    // second one would start from a position the first has not produced yet.
                    await DecisionLog.WriteAsync(s, _clock, new(decisionId, m.Strategy, account, order.Symbol,
                        "order", "refused", ["order_in_progress"], null, now), cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Each order gets its own planned id; the sizing line points to it.
                var plannedId = Ids.NewId(_clock);

                await s.ExecuteAsync(
                    "INSERT INTO planned_orders (id, decision_id, strategy, account_id, instrument_id, side, purpose, quantity, exit_all, stop_level, stop_offset, reference_price, reason, due_at, valid_until, status, created_at, updated_at) " +
                    "VALUES (@id, @d, @s, @a, @i, @side, @p, @q, @all, @stop, @off, @ref, @r, @due, @until, @st, @now, @now)",
                    cancellationToken,
                    ("id", plannedId), ("d", decisionId), ("s", m.Strategy), ("a", account), ("i", order.InstrumentId),
                    ("side", Wire.Text(order.Side)), ("p", Wire.Text(order.Purpose)), ("q", DbValues.Money(order.Quantity)),
                    ("all", order.ExitAll), ("stop", order.StopLevel), ("off", order.StopOffset),
                    ("ref", order.Reference), ("r", order.Reason), ("due", order.Due), ("until", order.ValidUntil),
                    ("st", "pending"), ("now", now)).ConfigureAwait(false);

                await DecisionLog.WriteAsync(s, _clock, new(decisionId, m.Strategy, account, order.Symbol,
                    "sizing", "passed", [], new Dictionary<string, object?>
                    {
                        ["side"] = Wire.Text(order.Side), ["quantity"] = order.Quantity, ["equity"] = plan.Equity, ["close"] = order.Reference, ["planned"] = plannedId,
                    }, now), cancellationToken).ConfigureAwait(false);
            }

            // Stop moves are written straight to the positions row of this account, instrument and
            // strategy. Symbols that are no longer held are skipped.
            foreach (var (symbol, from, to) in plan.Stops)
            {
                if (!book.Holdings.TryGetValue(symbol, out var held))
                {
                    continue;
                }

                await s.ExecuteAsync(
                    "UPDATE positions SET stop_price = @p, updated_at = @now WHERE account_id = @a AND instrument_id = @i AND strategy = @s",
                    cancellationToken, ("p", to), ("now", now), ("a", account), ("i", held.InstrumentId), ("s", m.Strategy)).ConfigureAwait(false);

                // An old stop of 0 means there was none, so the change gets no diary line.
                if (from > 0)
                {
                    var text = to > from ? DiaryText.StopRaised(symbol, from, to, currency) : DiaryText.StopLowered(symbol, from, to, currency);
                    await Diary.WriteAsync(s, _clock, "Ordini", "stop_moved", text,
                        new { decision = decisionId, symbol, from, to }, cancellationToken).ConfigureAwait(false);
                }
            }

            // The per-order lines are already there (decision→broker, filled, stop moved), so the
            // decision line carries only the decision itself.
            var summary = m.Strategy == "crypto_trend" ? DiaryText.CryptoClose(plan.Summary) : DiaryText.StockSignals(plan.Summary);
            // The late note is added only when a buy was actually refused for lateness.
            if (mode == "exits_only" && plan.Notes.Any(n => n.Item2 == "late_exits_only"))
            {
                summary += " " + ReasonCatalog.Text("late_exits_only");
            }

            // Matches the test in CryptoAsync: the pass came more than RecoveredAfter after the
            // run was due.
            if (m.Now - m.Due > Options.RecoveredAfter)
            {
                var what = m.Strategy == "crypto_trend" ? "la chiusura giornaliera crypto" : "il calcolo dei segnali sulle azioni";
                await Diary.WriteAsync(s, _clock, "Decisioni", "recovered",
                    DiaryText.Recovered(what, m.Due, Zone), new { decision = decisionId }, cancellationToken).ConfigureAwait(false);
            }

            await Diary.WriteAsync(s, _clock, "Decisioni", "decision", summary,
                new { decision = decisionId }, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// These three adjustment codes are logged as "correctives"; every other code is logged as
    /// "risk".
    /// </summary>
    private static bool IsCorrective(string code) =>
        code is "crypto_regime_below_average" or "crypto_regime_high_volatility" or "calendar_event";

    /// <summary>
    /// Replays the newest stored decision of the strategy from its saved book, and compares the
    /// fresh proposal with the one stored then. It returns that decision's id, whether the two
    /// match, and the differing symbols.
    /// </summary>
    private async Task<(Guid Decision, bool Same, IReadOnlyList<string> Different)?> OneStepAsync(string strategyName, IStrategy strategy, BacktestDataset data, CancellationToken cancellationToken)
    {
        // When no row matches, the default tuple has a null State, so the method returns null
        // below.
        var previous = await _db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT decision_day, decision_id, state, proposed FROM engine_runs WHERE strategy = @s AND state IS NOT NULL ORDER BY decision_day DESC, created_at DESC LIMIT 1",
            r => (Day: BarStore.ParseDay(r.Text("decision_day")), Id: r.Id("decision_id"), State: r.TextOrNull("state"), Proposed: r.TextOrNull("proposed")),
            ("s", strategyName)), cancellationToken).ConfigureAwait(false);

        // When no instrument has a bar on the previous decision day there is no
        // decision of the same kind to reproduce, so the step is skipped.
        if (previous.State is null || previous.Proposed is null || data.Instruments.All(i => i.IndexOf(previous.Day) < 0))
        {
            return null;
        }

        // A snapshot that deserializes to null also ends the check with no result.
        var book = JsonSerializer.Deserialize<BookSnapshot>(previous.State, Json);
        var proposed = JsonSerializer.Deserialize<List<ProposedIntent>>(previous.Proposed, Json) ?? [];
        if (book is null)
        {
            return null;
        }

        var state = book.ToState();
        // The replay passes no options and no equity history.
        var rerun = BacktestEngine.DecideOnce(strategy, data, state, previous.Day);
        var different = OneStep.Compare(state, proposed.Select(p => (p.Symbol, p.Weight)).ToList(), rerun.Proposed.Select(i => (i.Symbol, i.TargetWeight)).ToList(), data, previous.Day);
        return (previous.Id, different.Count == 0, different);
    }

    /// <summary>
    /// Sends every pending planned order whose due_at is at or before the pass's instant. The query
    /// orders them by due time and id, and the loop then reorders them in memory.
    /// </summary>
    private async Task ReleaseAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var due = await _db.ReadAsync(s => s.QueryAsync(
            $"SELECT {PlannedColumns} FROM planned_orders p WHERE p.status = @p AND p.due_at <= @now ORDER BY p.due_at, p.id",
            r => new Planned(
                r.Id("id"), r.Id("decision_id"), r.Text("strategy"), r.Id("account_id"), r.Id("instrument_id"),
                Wire.Side(r.Text("side")), Wire.Purpose(r.Text("purpose")), r.Money("quantity"), r.Bool("exit_all"),
                r.MoneyOrNull("stop_level"), r.MoneyOrNull("stop_offset"), r.Money("reference_price"),
                r.Text("reason"), r.Moment("due_at"), r.MomentOrNull("valid_until")),
            ("p", "pending"), ("now", now)), cancellationToken).ConfigureAwait(false);

        // Sales release before buys, so the cash they return is there when the buys go out.
        foreach (var order in due.OrderBy(o => o.Side == OrderSide.Buy).ThenBy(o => o.Due))
        {
            // Each order is isolated: a failure is logged with the order's id, and the loop
            // continues. Cancellation still ends the pass.
            try
            {
                await ReleaseOneAsync(order, now, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                LogReleaseFailed(_logger, exception, order.Id);
            }
        }
    }

    /// <summary>
    /// Checks run in this order: instrument in the catalog, manager, account ready, earlier sending
    /// under the same key, then, for buys only, validity, halt and quote. After that the order is
    /// submitted against the current position. Each outcome closes the instruction through
    /// CloseAsync, except for an account that is not ready.
    /// </summary>
    private async Task ReleaseOneAsync(Planned order, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var instrument = await _catalog.GetAsync(order.InstrumentId, cancellationToken).ConfigureAwait(false);
        if (instrument is null)
        {
            await CloseAsync(order, PlanStatus.Skipped, DecisionCodes.NoInstrument, null,
                $"Ordine in coda su {order.InstrumentId} saltato: lo strumento non è nel catalogo.", cancellationToken).ConfigureAwait(false);
            return;
        }

        var manager = _managers(order.AccountId);
        // Skipped rather than left pending, so it is not tried again on every pass.
        if (manager is null)
        {
            // No Alpaca account exists for this family: nothing is being traded yet.
            await CloseAsync(order, PlanStatus.Skipped, DecisionCodes.NoOrderAccount, null,
                $"Ordine in coda su {instrument.Symbol} saltato: nessun conto di Alpaca è registrato per questa famiglia.", cancellationToken).ConfigureAwait(false);
            return;
        }

        // Nothing is written, so the instruction is picked up again on the next pass.
        if (!AccountReady(order.AccountId))
        {
            // The account is not ready yet; the order stays pending for a later pass.
            return;
        }

        // An order already sent under the same reference is recognised instead of being sent twice.
        var key = ClientOrderIds.Key(order.Id);
        // An execution of this account that already carries the key made from the planned id.
        var prior = await _db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT id FROM executions WHERE account_id = @a AND order_key = @k",
            r => r.IdOrNull("id"), ("a", order.AccountId), ("k", key)), cancellationToken).ConfigureAwait(false);
        if (prior is not null)
        {
            // Closed as skipped with the "unlinked" outcome, and linked to the execution that was
            // found.
            await CloseAsync(order, PlanStatus.Skipped, PlanStatus.Unlinked, prior,
                $"L'ordine per {instrument.Symbol} era già stato inviato; riconosciuto dallo stesso riferimento.", cancellationToken).ConfigureAwait(false);
            return;
        }

        if (order.Purpose == OrderPurpose.Entry)
        {
            // Validity is checked only for entries; sells never expire here.
            if (order.ValidUntil is { } valid && now > valid)
            {
                // The session was not worked in time. Buying later, at a day's distance,
                // is a decision the strategy did not make.
                await CloseAsync(order, PlanStatus.Expired, PlanStatus.ValidityElapsed, null,
                    $"Acquisto di {instrument.Symbol} saltato: la finestra indicata dalla strategia è passata, e comprare oggi sarebbe un'altra decisione.", cancellationToken).ConfigureAwait(false);
                return;
            }
            // HaltedAsync is consulted only when the manager reports that the instrument can be
            // halted.
            if (manager.Haltable(order.InstrumentId) && await manager.HaltedAsync(order.InstrumentId, cancellationToken).ConfigureAwait(false))
            {
                await CloseAsync(order, PlanStatus.Planned, PlanStatus.Halted, null,
                    $"Acquisto di {instrument.Symbol} rinviato di un minuto: lo scambio è sospeso.", cancellationToken).ConfigureAwait(false);
                return;
            }
            // Instruments for which the manager needs a quote are closed here as carried, with
            // PlanStatus.Planned, and are not submitted in this pass.
            if (manager.NeedsQuote(order.InstrumentId))
            {
                try
                {
                    await CloseAsync(order, PlanStatus.Planned, PlanStatus.Carried, null,
                        $"Acquisto di {instrument.Symbol} in attesa del prezzo di apertura.", cancellationToken).ConfigureAwait(false);
                    return;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // A failed quote must not strand a planned order with no record of why.
                    await CloseAsync(order, PlanStatus.Skipped, PlanStatus.NoPrice, null,
                        $"Acquisto di {instrument.Symbol} saltato: il prezzo di apertura non è risultato disponibile.",
                        cancellationToken).ConfigureAwait(false);
                    return;
                }
            }
        }

        // What is held now, rather than the sums approved when the order was written:
        // an order can wait a day, and price moves or splits in between.
        var positions = await _ledger.PositionsAsync(order.AccountId, cancellationToken).ConfigureAwait(false);
        // The position of the same instrument and strategy, or null when there is none.
        var position = positions.FirstOrDefault(p => p.InstrumentId == order.InstrumentId && p.Strategy == order.Strategy);

        // TargetWeight is 0 because the quantity, the exit-all flag and the stops come from the
        // planned row itself.
        var contract = new OrderContract(
            Id: order.Id,
            Strategy: order.Strategy,
            AccountId: order.AccountId,
            Instrument: instrument,
            Side: order.Side,
            Purpose: order.Purpose,
            TargetWeight: 0m,
            Reference: order.Reference,
            StopLevel: order.StopLevel,
            StopOffset: order.StopOffset,
            Reason: order.Reason,
            DecisionId: order.DecisionId,
            Quantity: order.Quantity,
            ExitAll: order.ExitAll);

        (Guid? ExecutionId, string? Outcome) result;
        try
        {
            // The manager works out the final order from the contract together with the position
            // just read.
            result = await manager.SubmitResolvedAsync(contract, position, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A refusal by the broker, a stale clock, or a quote that could not be read is
            // a fact about that order, not a reason to stop the loop.
            await CloseAsync(order, PlanStatus.Skipped, PlanStatus.SubmitFailed, null,
                $"Ordine per {instrument.Symbol} non inviato: {ReasonCatalog.Humanize(exception.Message)}.", cancellationToken).ConfigureAwait(false);
            return;
        }

        // Submitted with the manager's outcome and execution id. No diary line is written.
        await CloseAsync(order, PlanStatus.Submitted, result.Outcome, result.ExecutionId, diary: null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Puts work back together after the process stopped: orders still on the
    /// market are cancelled and what they still owed is planned again. A sale is
    /// due at once; a buy keeps the time it was planned for.
    /// </summary>
    /// <returns>How many orders were planned again.</returns>
    public async Task<int> ResumeAsync(OrderManager manager, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manager);

        // Cancels every working order of the manager with the reason "restart" and returns the
        // cancelled executions.
        var cancelled = await manager.CancelWorkingAsync("restart", null, cancellationToken).ConfigureAwait(false);

        var again = 0;
        foreach (var execution in cancelled)
        {
            // An execution with no instruction found is skipped, and so is one with nothing left,
            // unless it is exit-all. Example: a buy of 100 with 40 filled is planned again for 60;
            // an exit-all sale fully filled is planned again with quantity 0.
            if (await InterruptedAsync(execution, cancellationToken).ConfigureAwait(false) is not { } interrupted
                || (interrupted.Order.Quantity - interrupted.Filled <= 0m && !interrupted.Order.ExitAll))
            {
                continue;
            }

            // Each instruction is handled in its own write, so one failure does not undo those
            // already written.
            var (order, filled, unlinked) = interrupted;
            var instrument = await _catalog.GetAsync(order.InstrumentId, cancellationToken).ConfigureAwait(false);
            var symbol = instrument?.Symbol ?? "?";
            var now = _clock.UtcNow;
            var sale = order.Side == OrderSide.Sell;
            await _db.WriteAsync(async s =>
            {
                // The instruction found only by its key is marked submitted and linked, but only
                // while it is still pending.
                if (unlinked)
                {
                    // The instruction found by its key is tied to the execution it
                    // produced, so it is not released a second time.
                    await s.ExecuteAsync(
                        "UPDATE planned_orders SET status = @st, execution_id = @e, updated_at = @now WHERE id = @id AND status = @p",
                        cancellationToken,
                        ("st", "submitted"), ("e", execution), ("now", now),
                        ("id", order.Id), ("p", "pending")).ConfigureAwait(false);
                }

                // A sale is due at once, for what is still owed; a buy keeps its original time.
                await s.ExecuteAsync(
                    "INSERT INTO planned_orders (id, decision_id, strategy, account_id, instrument_id, side, purpose, quantity, exit_all, stop_level, stop_offset, reference_price, reason, due_at, valid_until, status, outcome, execution_id, created_at, updated_at) " +
                    "VALUES (@id, @d, @s, @a, @i, @side, @p, @q, @x, @sl, @so, @r, @reason, @due, @until, @st, NULL, NULL, @now, @now)",
                    cancellationToken,
                    ("id", Ids.NewId(_clock)), ("d", order.DecisionId), ("s", order.Strategy), ("a", order.AccountId), ("i", order.InstrumentId),
                    ("side", Wire.Text(order.Side)), ("p", Wire.Text(order.Purpose)),
                    ("q", Math.Max(0m, order.Quantity - filled)), ("x", order.ExitAll),
                    ("sl", order.StopLevel), ("so", order.StopOffset),
                    ("r", order.Reference), ("reason", order.Reason),
                    ("due", sale ? now : order.Due), ("until", order.ValidUntil),
                    ("st", "pending"), ("now", now)).ConfigureAwait(false);

                // One diary line per instruction planned again, pointing to the old planned id and
                // to the cancelled execution.
                await Diary.WriteAsync(s, _clock, "Ordini", "restart",
                    DiaryText.RestartedOrder(sale, symbol),
                    new { planned = order.Id, execution }, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
            // Counts each instruction planned again; the count is the return value.
            again++;
        }

        return again;
    }

    /// <summary>
    /// Maps a row selected with PlannedColumns; the names and their order must match that constant.
    /// </summary>
    private static Planned ReadPlanned(DbRow r) => new(
        r.Id("id"), r.Id("decision_id"), r.Text("strategy"), r.Id("account_id"), r.Id("instrument_id"),
        Wire.Side(r.Text("side")), Wire.Purpose(r.Text("purpose")), r.Money("quantity"), r.Bool("exit_all"),
        r.MoneyOrNull("stop_level"), r.MoneyOrNull("stop_offset"), r.Money("reference_price"),
        r.Text("reason"), r.Moment("due_at"), r.MomentOrNull("valid_until"));

    /// <summary>
    /// The outstanding instruction of the execution that was cut off, resolved
    /// from whichever side of the two links it was stored on.
    /// </summary>
    private Task<Interrupted?> InterruptedAsync(Guid execution, CancellationToken cancellationToken) =>
        _db.ReadAsync(async s =>
        {
            var columns = $"SELECT {PlannedColumns} FROM planned_orders p ";

            // An execution is tied to its instruction directly, or else found among the
            // pending instructions of the same account and instrument by the key its
            // client order id was built from.
            var info = await s.FirstOrDefaultAsync(
                "SELECT account_id, instrument_id, order_key, filled FROM executions WHERE id = @e",
                r => ((Guid AccountId, Guid InstrumentId, string? OrderKey, decimal Filled)?)
                    (r.Id("account_id"), r.Id("instrument_id"), r.Text("order_key"), r.Money("filled")),
                ("e", execution)).ConfigureAwait(false);
            // No execution row, or one with no order key, gives no instruction.
            if (info is not { OrderKey: not null } found)
            {
                return null;
            }

            // Tried first: the instruction already linked to this execution, whatever its status.
            var linked = await s.FirstOrDefaultAsync(columns + "WHERE p.execution_id = @e",
                ReadPlanned, ("e", execution)).ConfigureAwait(false);
            if (linked is not null)
            {
                return new Interrupted(linked, found.Filled, Unlinked: false);
            }

            // Then the pending, unlinked instructions of the same account and instrument, matched
            // by the key made from their planned id.
            var unlinked = (await s.QueryAsync(columns + "WHERE p.account_id = @a AND p.instrument_id = @i AND p.status = @p AND p.execution_id IS NULL",
                ReadPlanned, ("a", found.AccountId), ("i", found.InstrumentId), ("p", "pending")).ConfigureAwait(false))
                .FirstOrDefault(p => ClientOrderIds.Key(p.Id) == found.OrderKey);

            return unlinked is null ? null : new Interrupted(unlinked, found.Filled, Unlinked: true);
        }, cancellationToken);

    private static string OrderWords(Planned order, string symbol) =>
        (order.Side == OrderSide.Buy ? "l'acquisto di " : "la vendita di ") + DiaryText.Shown(symbol);

    /// <summary>Closes an instruction: it is not worked again, and why is on the record.</summary>
    private Task CloseAsync(Planned order, string status, string? reason, Guid? execution, string? diary, CancellationToken cancellationToken)
    {
        // Moves an instruction out of pending, writes an "order" decision-log line under its
        // decision and, when a diary text is given, a diary line.
        return _db.WriteAsync(async s =>
        {
            var now = _clock.UtcNow;

            // Only an instruction still pending is closed from here: one already
            // resolved by another path keeps the reason it is recorded with.
            await s.ExecuteAsync(
                "UPDATE planned_orders SET status = @st, outcome = @o, execution_id = @e, updated_at = @now WHERE id = @id AND status = @p",
                cancellationToken,
                ("st", status), ("o", reason), ("e", execution), ("now", now), ("id", order.Id), ("p", "pending")).ConfigureAwait(false);

            // "passed" only for the "submitted" status; every other status is logged as "refused".
            // This line is written whether or not the update changed a row.
            await DecisionLog.WriteAsync(s, _clock, new(order.DecisionId, order.Strategy, order.AccountId, null,
                "order", status == "submitted" ? "passed" : "refused",
                reason is null ? [] : [reason],
                new Dictionary<string, object?> { ["planned"] = order.Id, ["execution"] = execution, ["side"] = Wire.Text(order.Side) }, now), cancellationToken).ConfigureAwait(false);

            if (diary is not null)
            {
                // The reason doubles as the diary code, falling back to "recovered" when there is
                // none.
                await Diary.WriteAsync(s, _clock, "Ordini", reason ?? "recovered",
                    diary, new { planned = order.Id }, cancellationToken).ConfigureAwait(false);
            }
        }, cancellationToken);
    }

    // -- state ---------------------------------------------------------------

    private async Task<Book> BookAsync(Guid account, string strategy, CancellationToken cancellationToken)
    {
        var equities = await _ledger.EquitiesAsync(cancellationToken).ConfigureAwait(false);
        var cash = equities.FirstOrDefault(e => e.AccountId == account && e.Strategy == strategy)?.Cash ?? 0m;

        var holdings = new Dictionary<string, Held>(StringComparer.Ordinal);
        var positions = await _ledger.PositionsAsync(account, cancellationToken).ConfigureAwait(false);
        foreach (var position in positions.Where(p => p.Strategy == strategy && p.Quantity > 0))
        {
            var instrument = await _catalog.GetAsync(position.InstrumentId, cancellationToken).ConfigureAwait(false);
            if (instrument is null)
            {
                continue;
            }
            holdings[instrument.Symbol] = new Held(position.InstrumentId, new Holding(position.Quantity, position.AveragePrice,
                position.StopPrice, DateOnly.FromDateTime(position.OpenedAt.UtcDateTime)));
        }

        return new Book(cash, holdings);
    }

    /// <summary>
    /// Loads the bars for the strategy's universe on the day, plus its holdings and its market
    /// instrument. It returns the dataset, or null when no symbol has any bar, along with the set
    /// of missing symbols and whether the market instrument is among them.
    /// </summary>
    private async Task<Loaded> LoadAsync(string strategy, DateOnly day, Book book, bool provisional, CancellationToken cancellationToken)
    {
        var crypto = strategy == "crypto_trend";
        var venue = crypto ? "okx" : "alpaca";

        var universe = await _universes.AsOfAsync(crypto ? "crypto_eur" : "equity_us", day, cancellationToken).ConfigureAwait(false);
        var symbols = new SortedSet<string>(universe.Select(m => m.Symbol), StringComparer.Ordinal);
        if (crypto && symbols.Count == 0)
        {
            // An empty crypto universe falls back to MarketDataService.CoreCrypto. An empty equity
            // universe has no fallback.
            symbols.UnionWith(MarketDataService.CoreCrypto);
        }
        // Holdings are always loaded, so an exit can be planned even after the symbol leaves the
        // universe.
        symbols.UnionWith(book.Holdings.Keys);

        // The market instrument takes part in the signal. For equities, when the
        // universe does not already list it, it is only data and is never traded.
        var market = crypto ? "BTC-EUR" : "SPY";
        var dataOnly = new HashSet<string>(StringComparer.Ordinal);
        // For crypto, BTC-EUR added here is not marked data-only, so it stays tradable.
        if (symbols.Add(market) && !crypto)
        {
            dataOnly.Add(market);
        }

        // Crypto loads from MarketDataService.HistoryFrom; equities load WarmupDays back from the
        // decision day.
        var from = crypto ? MarketDataService.HistoryFrom : day.AddDays(-Options.WarmupDays);
        var instruments = new List<BacktestInstrument>();
        var missing = new HashSet<string>(StringComparer.Ordinal);

        // Only instruments denominated in the currency this family decides in take
        // part: scoring a EUR trend in dollars against the same rule is scoring an
        // instrument that was never offered.
        var currency = crypto ? "EUR" : "USD";

        foreach (var symbol in symbols)
        {
            // Data-only symbols are loaded with no currency filter. When the history load gives no
            // result, the symbol counts as missing and is left out.
            if (await _history.LoadAsync(venue, symbol, dataOnly.Contains(symbol) ? null : currency, from, day, cancellationToken).ConfigureAwait(false) is not var (instrument, bars, actions))
            {
                missing.Add(symbol);
                continue;
            }
            _instrumentIds[symbol] = instrument.Id;

            // Provisional loads that have no bar for the day yet try a quote; a quote counts only
            // when both bid and ask are positive.
            var useQuote = provisional && bars.All(b => b.Day < day);
            if (useQuote)
            {
                var quote = await _quotes(symbol, cancellationToken).ConfigureAwait(false);
                useQuote = quote is not null && quote.Bid > 0 && quote.Ask > 0;
                if (useQuote)
                {
                    // The close unknown yet: the bid/ask midpoint stands in for it,
                    // and the session is left open until the bar is written.
                    var mid = (double)quote!.Mid;
                    // Open, high, low and close all equal the midpoint, with volume 0.
                    bars.Add(new(day, mid, mid, mid, mid, 0));
                }
            }

            // Missing means no bar on the day itself. A symbol with older bars stays in the
            // dataset and is reported as missing too.
            if (bars.Count == 0 || bars[^1].Day < day)
            {
                missing.Add(symbol);
            }

            if (bars.Count > 0)
            {
                instruments.Add(new(instrument.Spec, bars, actions, StoredHistory.Source));
            }
        }

        if (instruments.Count == 0)
        {
            // With no instrument at all, the market is reported as missing, whatever the symbols
            // were.
            return new(null, missing, true);
        }

        IReadOnlyList<DateOnly>? calendar = null;
        if (!crypto && _calendar is not null)
        {
            // For equities: every day that has a bar, plus the session days among the next 14,
            // sorted.
            calendar = instruments.SelectMany(i => i.Bars.Select(b => b.Day)).Distinct()
                .Concat(Enumerable.Range(1, 14).Select(i => day.AddDays(i)).Where(d => _calendar.SessionOn(d) is not null))
                .Order().ToList();
        }

        return new(new(instruments, currency, calendar, dataOnly), missing, missing.Contains(market));
    }

    /// <summary>
    /// The strategy's equity history for the account: one mark per UTC day before the decision day,
    /// taken from the last snapshot of that day. A final mark for the decision day follows, at the
    /// given equity with invested 0.
    /// </summary>
    private async Task<IReadOnlyList<EquityMark>> HistoryAsync(Guid account, string strategy, DateOnly day, decimal equityNow, CancellationToken cancellationToken)
    {
        var rows = await _db.ReadAsync(s => s.QueryAsync(
            "SELECT taken_at, equity, invested FROM equity_snapshots WHERE scope = 'strategy' AND account_id = @a AND strategy = @s ORDER BY taken_at",
            r => (TakenAt: r.Moment("taken_at"), Equity: r.Money("equity"), Invested: r.Money("invested")),
            ("a", account), ("s", strategy)), cancellationToken).ConfigureAwait(false);

        var marks = rows.GroupBy(r => DateOnly.FromDateTime(r.TakenAt.UtcDateTime))
            .Where(g => g.Key < day)
            .Select(g => new EquityMark(g.Key, g.Last().Equity, g.Last().Invested))
            .ToList();

        marks.Add(new(day, equityNow, 0m));
        return marks;
    }

    // -- wiring --------------------------------------------------------------

    public static IStrategy CreateStrategy(string strategy, string? parameters)
    {
        // An unknown strategy name throws.
        var family = StrategyCatalog.Find(strategy) ?? throw new ArgumentException($"Unknown strategy {strategy}", nameof(strategy));
        var defaults = family.Parameters.ToDictionary(p => p.Name, p => p.Default, StringComparer.Ordinal);
        var effective = new Dictionary<string, decimal>(defaults, StringComparer.Ordinal);

        // Parameters look like "name=value;name=value", read with the invariant culture. Names the
        // family does not define, and values that do not parse, are ignored. Example: with
        // "fast=20;slow=abc;x=3", only fast changes, if the family defines it.
        foreach (var pair in (parameters ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && effective.ContainsKey(parts[0]) && decimal.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            {
                effective[parts[0]] = value;
            }
        }

        var values = new StrategyParameters(effective);
        // If the family rejects the combination, every override is dropped and all defaults are
        // used.
        return family.Accepts(values) ? family.Create(values) : family.Create(new StrategyParameters(defaults));
    }

    /// <summary>
    /// Reads whether a row exists for the key. ClaimAsync still guards against a row written
    /// between this read and the claim.
    /// </summary>
    private Task<bool> RunExistsAsync(string key, CancellationToken cancellationToken) =>
        _db.ReadAsync(async s => await s.CountAsync("SELECT COUNT(*) FROM engine_runs WHERE run_key = @k", ("k", key)).ConfigureAwait(false) > 0, cancellationToken);

    /// <summary>
    /// Claims a run with mode "none", an empty decision id, and no state or proposal.
    /// </summary>
    private Task<bool> ClaimOnlyAsync(string strategy, string key, DateOnly day, CancellationToken cancellationToken) =>
        _db.WriteAsync(s => ClaimAsync(s, strategy, key, day, Guid.Empty, "none", null, null, cancellationToken), cancellationToken);

    /// <summary>
    /// Inserts the engine_runs row. ON CONFLICT (run_key) DO NOTHING leaves an existing row
    /// untouched, and the method returns false when no row was inserted. Callers write nothing
    /// further on false.
    /// </summary>
    private async Task<bool> ClaimAsync(DbSession s, string strategy, string key, DateOnly day, Guid decisionId, string mode,
        string? state, string? proposed, CancellationToken cancellationToken)
    {
        var inserted = await s.ExecuteAsync(
            "INSERT INTO engine_runs (id, strategy, run_key, decision_day, decision_id, mode, state, proposed, created_at) " +
            "VALUES (@id, @s, @k, @d, @dec, @m, @st, @p, @now) ON CONFLICT (run_key) DO NOTHING",
            cancellationToken,
            ("id", Ids.NewId(_clock)), ("s", strategy), ("k", key), ("d", BarStore.DayText(day)), ("dec", decisionId), ("m", mode),
            ("st", state is null ? null : new DbJson(state)),
            ("p", proposed is null ? null : new DbJson(proposed)), ("now", _clock.UtcNow)).ConfigureAwait(false);

        return inserted > 0;
    }

    /// <summary>
    /// Frees the semaphore; a pass must not be running or start after this.
    /// </summary>
    public void Dispose() => _gate.Dispose();

    [LoggerMessage(Level = LogLevel.Warning, Message = "Asking for the missing bars failed")]
    private static partial void LogDataRequestFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Error, Message = "Planned order {Id} could not be released")]
    private static partial void LogReleaseFailed(ILogger logger, Exception exception, Guid id);

    /// <summary>
    /// Due is when the run became owed, and WaitUntil is how long missing bars are waited for when
    /// not late. OrdersDue is the due time given to planned orders, and EntriesUntil the validity
    /// of planned buys.
    /// </summary>
    private sealed record Moment(string Strategy, DateOnly Day, string Key, DateTimeOffset Due, bool Late,
        DateTimeOffset WaitUntil, DateTimeOffset Now, DateTimeOffset OrdersDue, DateTimeOffset EntriesUntil);

    /// <summary>
    /// Stops hold the symbol, the old stop (0 for none) and the new stop. Notes hold a symbol and a
    /// reason code.
    /// </summary>
    private sealed record PlanResult(IReadOnlyList<PlannedOrder> Orders, IReadOnlyList<(string, decimal, decimal)> Stops,
        IReadOnlyList<(string, string)> Notes, DecisionSummary Summary, decimal Equity)
    {
        /// <summary>
        /// Empty unless DecideAsync attaches the working instruments for a live decision.
        /// </summary>
        public IReadOnlySet<Guid> Working { get; init; } = new HashSet<Guid>();
    }

    private sealed record PlannedOrder(Guid InstrumentId, string Symbol, OrderSide Side, OrderPurpose Purpose,
        decimal Quantity, bool ExitAll, decimal? StopLevel, decimal? StopOffset, decimal Reference,
        string Reason, DateTimeOffset Due, DateTimeOffset? ValidUntil, bool Crypto);

    /// <summary>
    /// The stored shape of a proposal in engine_runs; OneStepAsync reads it back.
    /// </summary>
    private sealed record ProposedIntent(string Symbol, decimal? Weight, decimal? Stop);

    /// <summary>
    /// One planned_orders row, read with PlannedColumns.
    /// </summary>
    private sealed record Planned(Guid Id, Guid DecisionId, string Strategy, Guid AccountId, Guid InstrumentId,
        OrderSide Side, OrderPurpose Purpose, decimal Quantity, bool ExitAll, decimal? StopLevel, decimal? StopOffset,
        decimal Reference, string Reason, DateTimeOffset Due, DateTimeOffset? ValidUntil);

    /// <summary>An instruction cut off mid-flight, with the quantity already filled and whether it was found unlinked.</summary>
    private sealed record Interrupted(Planned Order, decimal Filled, bool Unlinked);

    private sealed record Held(Guid InstrumentId, Holding Holding);

    private sealed record Book(decimal Cash, IReadOnlyDictionary<string, Held> Holdings)
    {
        public static Book Empty { get; } = new(0m, new Dictionary<string, Held>(StringComparer.Ordinal));

        /// <summary>
        /// The holdings keyed by symbol, as the backtest engine takes them.
        /// </summary>
        public PortfolioState State => new(Cash, Holdings.ToDictionary(h => h.Key, h => h.Value.Holding, StringComparer.Ordinal));

        /// <summary>
        /// Each holding is valued at the close on the day, or at its average price when the symbol
        /// is not in the dataset or has no close. Example: cash 1000 plus 10 shares closing at 50
        /// gives 1500.
        /// </summary>
        public decimal EquityAt(BacktestDataset data, DateOnly day) =>
            Cash + Holdings.Sum(h => h.Value.Holding.Quantity * (data[h.Key] is { } i ? Close(i, day) ?? h.Value.Holding.AveragePrice : h.Value.Holding.AveragePrice));

        /// <summary>
        /// The serializable form stored as state in engine_runs, with the entry day written as
        /// BarStore text.
        /// </summary>
        public BookSnapshot Snapshot() => new(Cash, Holdings.ToDictionary(
            h => h.Key, h => new HoldingSnapshot(h.Value.Holding.Quantity, h.Value.Holding.AveragePrice, h.Value.Holding.Stop, BarStore.DayText(h.Value.Holding.EnteredOn)), StringComparer.Ordinal));

        /// <summary>
        /// Nets the replay's fills through the day for each symbol, buys adding and sells
        /// subtracting. A symbol is kept only when the net is positive, priced at its last fill,
        /// dated at its first fill, with no stop and an empty instrument id. Cash comes from the
        /// last equity point on or before the day, or 0.
        /// </summary>
        public static Book FromRun(BacktestRun run, BacktestDataset data, DateOnly day)
        {
            var holdings = new Dictionary<string, Held>(StringComparer.Ordinal);
            foreach (var group in run.Fills.Where(f => f.Day <= day).GroupBy(f => f.Symbol, StringComparer.Ordinal))
            {
                var quantity = group.Sum(f => f.Side == OrderSide.Buy ? f.Quantity : -f.Quantity);
                if (quantity > 0)
                {
                    holdings[group.Key] = new(Guid.Empty, new Holding(quantity, group.Last().Price, null, group.First().Day));
                }
            }
            return new(run.Equity.LastOrDefault(e => e.Day <= day)?.Cash ?? 0m, holdings);
        }
    }

    private sealed record HoldingSnapshot(decimal Quantity, decimal Price, decimal? Stop, string Entered);

    private sealed record BookSnapshot(decimal Cash, Dictionary<string, HoldingSnapshot> Holdings)
    {
        /// <summary>
        /// The inverse of Book.Snapshot, giving the portfolio state that the one-step replay starts
        /// from.
        /// </summary>
        public PortfolioState ToState() => new(Cash, Holdings.ToDictionary(
            h => h.Key, h => new Holding(h.Value.Quantity, h.Value.Price, h.Value.Stop, BarStore.ParseDay(h.Value.Entered)), StringComparer.Ordinal));
    }

    /// <summary>
    /// Data is null when no instrument loaded. MarketMissing is then always true.
    /// </summary>
    private sealed record Loaded(BacktestDataset? Data, IReadOnlySet<string> Missing, bool MarketMissing);
}
