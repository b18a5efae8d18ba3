using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;

namespace Torlefen.Trading;

/// <summary>The equity book: writes equity snapshots per strategy, per
/// account and, per world, an EUR total, each with its flows, a time-weighted
/// return index (<c>twr_index</c>), that index's peak (<c>peak_index</c>) and
/// the drawdown from it.</summary>
public sealed class EquityBook
{
    private readonly Database db;
    private readonly IClock clock;
    private readonly Ledger ledger;
    private readonly FxStore fx;

    public EquityBook(Database db, IClock clock, Ledger ledger, FxStore fx)
    {
        this.db = db;
        this.clock = clock;
        this.ledger = ledger;
        this.fx = fx;
    }

    /// <summary>Snapshot the books as of now. Every ledger equity of a known
    /// account becomes a strategy shot; the strategy shots of each account,
    /// except those of strategies running on their own account in the reduced
    /// or real stage, add up to an account shot; each world's account shots add
    /// up to an EUR total, with USD amounts converted at the latest EUR/USD
    /// rate (a world with USD exposure is skipped while there is no rate).
    /// Returns the number of shots written.</summary>
    public async Task<int> TakeAsync(CancellationToken cancellationToken)
    {
        // One instant serves as taken_at and created_at for every shot of this run.
        DateTimeOffset now = clock.UtcNow;
        IReadOnlyList<LedgerEquity> equities = await ledger.EquitiesAsync(cancellationToken).ConfigureAwait(false);
        Dictionary<Guid, (Guid Id, string Environment, string BaseCurrency)> accounts = (await this.db
            .ReadAsync(session => session.QueryAsync(
                "SELECT id, environment, base_currency FROM accounts",
                row => (Id: row.Id("id"), Environment: TradingEnvironments.World(row.Text("environment")),
                    BaseCurrency: row.Text("base_currency"))), cancellationToken).ConfigureAwait(false))
            .ToDictionary(a => a.Id);
        List<Shot> shots = [];
        foreach (LedgerEquity equity in equities)
        {
            // Equities of accounts missing from the accounts table get no shot at all.
            if (accounts.TryGetValue(equity.AccountId, out (Guid Id, string Environment, string BaseCurrency) account))
            {
                shots.Add(new Shot(
                    "strategy", account.Environment, equity.AccountId, equity.Strategy, equity.Currency,
                    equity.Equity, equity.Cash, equity.Invested, equity.Flows, null));
            }
        }
        // Strategies in the reduced or real stage that run on an account of
        // their own; their shots stay out of the account and total sums.
        List<(string Strategy, Guid Account)> twins = await this.db.ReadAsync(
            session => session.QueryAsync(
                "SELECT strategy, account_id FROM strategy_state WHERE stage IN ('reduced', 'real') " +
                "AND account_id IS NOT NULL",
                row => (Strategy: row.Text("strategy"), Account: row.Id("account_id"))),
            cancellationToken).ConfigureAwait(false);
        HashSet<(string Strategy, Guid Account)> twinSet = twins.ToHashSet();
        // Account shots: the sums of each account's remaining strategy shots.
        foreach (IGrouping<Guid?, Shot> group in shots
            .Where(s => !twinSet.Contains((s.Strategy!, s.AccountId!.Value)))
            .GroupBy(s => s.AccountId))
        {
            // GroupBy reads the whole list before it yields the first group, so adding account
            // shots here does not change the sequence being grouped. At that point every shot is a
            // strategy shot, so the null-forgiving Strategy and AccountId hold. An account whose
            // strategies are all twins gets no account shot, and each account shot takes its
            // currency from the group's first strategy shot.
            Shot first = group.First();
            shots.Add(new Shot("account", first.World, first.AccountId, null, first.Currency,
                group.Sum(s => s.Equity), group.Sum(s => s.Cash), group.Sum(s => s.Invested),
                group.Sum(s => s.Flows), null));
        }

        // Today's EUR/USD rate converts the totals; each USD flow is valued at
        // the rate of its own day, falling back to today's.
        decimal? rate = await this.UsdRateAsync(DateOnly.FromDateTime(now.UtcDateTime), cancellationToken)
            .ConfigureAwait(false);
        List<(Guid Account, string Strategy, string Kind, decimal Amount, string Currency, DateTimeOffset At)>
            flowRows = await this.db.ReadAsync(
            session => session.QueryAsync(
                "SELECT account_id, strategy, kind, amount, currency, created_at FROM cash_ledger " +
                "WHERE strategy IS NOT NULL",
                row => (Account: row.Id("account_id"), Strategy: row.Text("strategy"), Kind: row.Text("kind"),
                    Amount: row.Money("amount"), Currency: row.Text("currency"), At: row.Moment("created_at"))),
            cancellationToken).ConfigureAwait(false);
        // The benchmark prices, loaded once, when the first world with dated
        // strategy flows needs them.
        Func<DateOnly, (decimal Bid, decimal Ask)?>? prices = null;
        // The flag stops a second load even if the first one returned no prices.
        bool pricesLoaded = false;
        DateOnly today = DateOnly.FromDateTime(now.UtcDateTime);
        // ToList fixes the groups before the loop appends total shots to the same list.
        foreach (IGrouping<string, Shot> book in shots.Where(s => s.Scope == "account").GroupBy(s => s.World)
            .ToList())
        {
            // The world's USD account shots.
            List<Shot> usd = book.Where(s => s.Currency == "USD").ToList();
            // Skipping these worlds is what lets rate! below hold for every USD amount in the
            // worlds that remain.
            if (usd.Count > 0 && rate == null)
            {
                continue;
            }
            List<(decimal Amount, decimal Rate)> usdFlows = [];
            foreach ((Guid Account, string Strategy, string Kind, decimal Amount, string Currency, DateTimeOffset At) f
                in flowRows.Where(f => LedgerKinds.IsFlow(f.Kind) && f.Currency == "USD"
                    && usd.Any(u => u.AccountId == f.Account)
                    && !twinSet.Contains((f.Strategy, f.Account))
                    && shots.Any(s => s.Scope == "strategy" && s.AccountId == f.Account
                        && s.Strategy == f.Strategy)))
            {
                usdFlows.Add((f.Amount, (await this.UsdRateAsync(DateOnly.FromDateTime(f.At.UtcDateTime),
                    cancellationToken).ConfigureAwait(false)) ?? rate!.Value));
            }
            // The flows of the world's summed strategies in EUR, each USD one
            // at its own day's rate.
            HashSet<(Guid Account, string Strategy)> included = shots
                .Where(s => s.Scope == "strategy" && s.World == book.Key
                    && !twinSet.Contains((s.Strategy!, s.AccountId!.Value)))
                .Select(s => (s.AccountId!.Value, s.Strategy!)).ToHashSet();
            // A world with USD flows but no rate is skipped as well.
            if (rate == null && flowRows.Any(f => LedgerKinds.IsFlow(f.Kind) && f.Currency == "USD"
                && included.Contains((f.Account, f.Strategy))))
            {
                continue;
            }
            List<(DateOnly Date, decimal Value)> dated = [];
            foreach ((Guid Account, string Strategy, string Kind, decimal Amount, string Currency, DateTimeOffset At)
                flow in flowRows.Where(f => LedgerKinds.IsFlow(f.Kind)
                    && included.Contains((f.Account, f.Strategy))))
            {
                DateOnly day = DateOnly.FromDateTime(flow.At.UtcDateTime);
                decimal value;
                if (flow.Currency == "USD")
                {
                    decimal dayRate = await this.UsdRateAsync(day, cancellationToken).ConfigureAwait(false)
                        ?? rate!.Value;
                    // The EUR/USD rate is USD per euro, so dividing converts to EUR: 110 USD at
                    // 1.10 is 100 EUR.
                    value = flow.Amount / dayRate;
                }
                else
                {
                    value = flow.Amount;
                }
                dated.Add((day, value));
            }
            // The prices span the oldest flow day up to today and are kept
            // for the rest of the run.
            if (!pricesLoaded && dated.Count > 0)
            {
                pricesLoaded = true;
                prices = await NoBot.PricesAsync(this.db, this.clock,
                    flowRows.Where(f => LedgerKinds.IsFlow(f.Kind))
                        .Min(f => DateOnly.FromDateTime(f.At.UtcDateTime)), today, cancellationToken)
                    .ConfigureAwait(false);
            }
            // Worlds handled before the first world with dated flows get no benchmark.
            decimal? benchmark = prices == null ? null : NoBot.Value(dated, prices, today);
            // Non-USD account flows count as EUR as they are, and each USD flow is converted at
            // the rate of its own day.
            decimal usdFlowEur = book.Where(s => s.Currency != "USD").Sum(s => s.Flows)
                + usdFlows.Sum(f => f.Amount / f.Rate);
            // Only the totals are rounded to money here; strategy and account shots keep their
            // summed values. FxEffect stays null for a world without USD account shots.
            shots.Add(new Shot(
                "total", book.Key, null, null, "EUR",
                DbValues.Money(book.Sum(s => s.Currency == "USD" ? s.Equity / rate!.Value : s.Equity)),
                DbValues.Money(book.Sum(s => s.Currency == "USD" ? s.Cash / rate!.Value : s.Cash)),
                DbValues.Money(book.Sum(s => s.Currency == "USD" ? s.Invested / rate!.Value : s.Invested)),
                DbValues.Money(usdFlowEur),
                usd.Count == 0 ? null : DbValues.Money(Returns.FxEffect(usdFlows, rate!.Value)))
            {
                Benchmark = benchmark,
            });
        }

        await this.db.WriteAsync(async session =>
        {
            foreach (Shot shot in shots)
            {
                (decimal Equity, decimal? Flows, decimal? TwrIndex, decimal? PeakIndex)? previous =
                    await PreviousAsync(session, shot).ConfigureAwait(false);
                // The first snapshot, and one after a snapshot without an
                // index or flows, starts the index at one.
                decimal ratio = previous?.TwrIndex is decimal twr && previous.Value.Flows is decimal oldFlows
                    ? twr * Returns.Step(previous.Value.Equity, shot.Equity, shot.Flows - oldFlows)
                    : 1m;
                // Rounded before the max below, so an equal new high comes
                // out exactly zero.
                ratio = DbValues.Money(ratio);
                // Without an earlier peak the peak starts at this ratio, so the first drawdown is
                // zero.
                decimal peak = Math.Max(previous?.PeakIndex ?? ratio, ratio);
                // A non-positive peak yields a zero drawdown instead of a division by zero.
                // Otherwise the result is never positive, e.g. ratio 0.9 and peak 1.2 give (0.75 −
                // 1) × 100 = −25.0000.
                decimal drawdown = peak <= 0m
                    ? 0m
                    : Math.Round((ratio / peak - 1m) * 100m, 4, MidpointRounding.AwayFromZero);
                await session.ExecuteAsync(
                    "INSERT INTO equity_snapshots (id, taken_at, scope, account_id, strategy, equity, cash, " +
                    "invested, drawdown_pct, created_at, world, currency, flows, twr_index, peak_index, " +
                    "fx_effect, benchmark) VALUES (@id, @now, @sc, @a, @st, @e, @c, @i, @d, @now, @w, @cur, " +
                    "@f, @x, @p, @fx, @b)",
                    cancellationToken,
                    ("id", Ids.NewId(this.clock)), ("now", now), ("sc", shot.Scope), ("a", shot.AccountId),
                    ("st", shot.Strategy), ("e", shot.Equity), ("c", shot.Cash), ("i", shot.Invested),
                    ("d", drawdown), ("w", shot.World), ("cur", shot.Currency), ("f", shot.Flows),
                    ("x", ratio), ("p", peak), ("fx", shot.FxEffect), ("b", shot.Benchmark))
                    .ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
        return shots.Count;
    }

    /// <summary>The latest earlier snapshot with the shot's scope, world,
    /// account and strategy: the basis of the return step.</summary>
    private static async Task<(decimal Equity, decimal? Flows, decimal? TwrIndex, decimal? PeakIndex)?> PreviousAsync(
        DbSession session, Shot shot)
    {
        string sql = "SELECT equity, flows, twr_index, peak_index FROM equity_snapshots " +
            "WHERE scope = @sc AND world = @w";
        List<(string, object?)> binds = [("sc", shot.Scope), ("w", shot.World)];
        // SQL "= NULL" never matches, so a null key needs IS NULL and no bound parameter.
        sql += shot.AccountId == null ? " AND account_id IS NULL" : " AND account_id = @a";
        sql += shot.Strategy == null ? " AND strategy IS NULL" : " AND strategy = @st";
        if (shot.AccountId is Guid accountId)
        {
            binds.Add(("a", accountId));
        }
        if (shot.Strategy is string strategy)
        {
            binds.Add(("st", strategy));
        }
        // The id breaks ties between snapshots with the same taken_at.
        List<(decimal Equity, decimal? Flows, decimal? TwrIndex, decimal? PeakIndex)> rows = await session.QueryAsync(
            sql + " ORDER BY taken_at DESC, id DESC LIMIT 1",
            row => (Equity: row.Money("equity"), Flows: row.MoneyOrNull("flows"),
                TwrIndex: row.MoneyOrNull("twr_index"), PeakIndex: row.MoneyOrNull("peak_index")),
            binds.ToArray()).ConfigureAwait(false);
        return rows.Count == 0 ? null : rows[0];
    }

    /// <summary>The EUR/USD rate on that day if the store has one, else the
    /// latest one; null while the store has none.</summary>
    private async Task<decimal?> UsdRateAsync(DateOnly day, CancellationToken cancellationToken)
    {
        // The fallback may return a rate from a later day than the one asked for.
        FxRate? rate = await this.fx.RateOnAsync("EUR", "USD", day, cancellationToken).ConfigureAwait(false)
            ?? await this.fx.LatestAsync("EUR", "USD", cancellationToken).ConfigureAwait(false);
        return rate?.Rate;
    }

    private sealed record Shot(
        string Scope, string World, Guid? AccountId, string? Strategy, string Currency,
        decimal Equity, decimal Cash, decimal Invested, decimal Flows, decimal? FxEffect)
    {
        // The benchmark value written with a total snapshot; null where no
        // prices were loaded.
        public decimal? Benchmark { get; init; }
    }
}
