/*
 * Builds the data behind the Strategies page. LoadAsync reads stages, ledger equities and
 * positions, accounts, the latest EUR/USD rate, risk limits and the risk reference once, then
 * turns each stage of a known strategy into a StrategyCard. Each card gets amounts, drawdown,
 * trade counts, stage texts and twin comparison, and the cards are ordered as in
 * StrategyNames.Base. ReportOf, ObservationReason and IsPending turn a stage or requirement into
 * page text, and Rules holds the fixed Italian rule lines keyed by strategy id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torlefen.Backtest;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;
using Torlefen.Risk;
using Torlefen.Strategies;
using Torlefen.Trading;

namespace Torlefen.Server;

/// <summary>Everything the Strategies page needs, read in one go.</summary>
internal sealed record StrategiesView(
    IReadOnlyList<StrategyCard> Cards,
    bool LiveAllowed,
    IReadOnlyList<(Guid Id, string Name, string Broker)> LiveAccounts)
{
    /// <summary>The rules of each strategy in plain words, shown beside the strategy.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Rules =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            ["crypto_trend"] = new[]
            {
                "Guarda le 10 monete in euro più scambiate una volta al giorno, dopo la chiusura delle 00:00 UTC",
                "Entra quando il prezzo segna nuovi massimi su più periodi, da 5 a 360 giorni",
                "Più una moneta è agitata, meno ne compra",
                "Mai a leva, mai al ribasso",
            },
            ["equity_momentum"] = new[]
            {
                "Rifà la classifica ogni lunedì e tiene fino a 12 titoli",
                "Vende chi esce dai primi 30 o tocca lo stop",
                "Compra solo quando il mercato nel suo insieme sale",
                "Solo azioni singole, nessun ETF americano",
            },
            ["equity_meanrev"] = new[]
            {
                "Solo titoli sopra la loro media a 200 giorni",
                "Esce al rimbalzo, oppure dopo 5 sedute",
                "Salta i giorni prima delle trimestrali",
                "Mai uscita nello stesso giorno dell'acquisto",
            },
        };

    /// <summary>Reads the stages, the ledger, the accounts and the risk limits once and builds
    /// one card per strategy the catalogue knows, in the catalogue's order.</summary>
    public static async Task<StrategiesView> LoadAsync(AppServices services, IClock clock,
        bool liveAllowed, CancellationToken cancellationToken)
    {
        // Only services is checked here, and a null services throws at once.
        ArgumentNullException.ThrowIfNull(services);
        // Without trading services the stages and ledger are still read from the database, through
        // a StageBook with TradingConsent.None and a callback that always answers false.
        var stages = services.Trading?.Stages
            ?? new StageBook(services.Db, clock, TradingConsent.None, (_, _, _) => Task.FromResult(false));
        var ledger = services.Trading?.Ledger ?? new Ledger(services.Db, clock);
        // With no stored rate this is 0. The converters below then show USD amounts as 0 instead
        // of dividing by zero; otherwise they divide, so 110 with a rate of 1.10 shows as 100.
        var rate = (await new FxStore(services.Db, clock).LatestAsync("EUR", "USD", cancellationToken).ConfigureAwait(false))?.Rate ?? 0m;
        // Accounts are value tuples, so a missed FirstOrDefault yields a default tuple with null
        // Name and BaseCurrency. That is why the card falls back to "—" and "EUR".
        var accounts = await services.Db.ReadAsync(s => s.QueryAsync(
            "SELECT id, name, broker, environment, base_currency FROM accounts",
            r => (Id: r.Id("id"), Name: r.Text("name"), Broker: r.Text("broker"), Environment: r.Text("environment"), BaseCurrency: r.Text("base_currency"))),
            cancellationToken).ConfigureAwait(false);
        var equities = await ledger.EquitiesAsync(cancellationToken).ConfigureAwait(false);
        var positions = await ledger.PositionsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        var limits = await RiskSettings.LoadAsync(services.Settings, cancellationToken).ConfigureAwait(false);
        // Stays null when no risk service runs, and the limits sentence then leaves out today's
        // reference amount.
        decimal? portfolio = services.Trading?.Risk is { } risk
            ? await risk.ReferenceAsync(cancellationToken).ConfigureAwait(false)
            : null;

        // Runs one query per call and returns "?" when the instrument row is missing.
        async Task<string> SymbolAsync(Guid instrument)
            => await services.Db.ReadAsync(s => s.FirstOrDefaultAsync(
                "SELECT symbol FROM instruments WHERE id = @id", r => r.Text("symbol"), ("id", instrument)),
                cancellationToken).ConfigureAwait(false) ?? "?";

        var cards = new List<StrategyCard>();
        foreach (var stage in await stages.AllAsync(cancellationToken).ConfigureAwait(false))
        {
            // Stages whose strategy is not in StrategyNames.Base get no card.
            var known = StrategyNames.Base.Any(b => b.Strategy == stage.Strategy);
            if (!known) continue;
            var family = StrategyCatalog.Find(stage.Strategy);
            // Orders may go to a different account than the stage's own one; card figures follow
            // the orders account.
            var ordersAccount = stage.OrdersAccount ?? stage.AccountId;
            var account = accounts.FirstOrDefault(a => a.Id == ordersAccount);
            var usd = account.BaseCurrency == "USD";
            // Converts only when the orders account keeps its books in USD; EUR amounts pass
            // through unchanged.
            decimal Usd(decimal amount) => !usd ? amount : rate > 0m ? amount / rate : 0m;
            var equity = equities.FirstOrDefault(e => e.AccountId == ordersAccount && e.Strategy == stage.Strategy);
            var positionValue = positions.Where(p => p.AccountId == ordersAccount && p.Strategy == stage.Strategy)
                .Sum(p => Math.Round(p.Value, 2, MidpointRounding.AwayFromZero));
            // The gain over assigned capital: cash 900 plus positions 250 minus flows 1000 gives
            // 150. It is 0 when the ledger has no equity row for this account and strategy.
            var cash = equity is null ? 0m : equity.Cash + positionValue - equity.Flows;
            var since = stage.StageSince ?? DateTimeOffset.MinValue;
            // Both the snapshot series and the closed trades are read in one ReadAsync call.
            var (snapshots, closed) = await services.Db.ReadAsync(async s =>
            {
                var points = await s.QueryAsync(
                    "SELECT taken_at, twr_index FROM equity_snapshots WHERE scope = 'strategy' AND account_id = @a AND strategy = @s AND twr_index IS NOT NULL ORDER BY taken_at, id",
                    r => (At: r.Moment("taken_at"), Index: r.Money("twr_index")),
                    ("a", ordersAccount), ("s", stage.Strategy)).ConfigureAwait(false);
                var realized = await s.QueryAsync(
                    "SELECT realized FROM trades WHERE account_id = @a AND strategy = @s AND status = 'closed'",
                    r => r.Money("realized"), ("a", ordersAccount), ("s", stage.Strategy)).ConfigureAwait(false);
                return (points, realized);
            }, cancellationToken).ConfigureAwait(false);
            // The running peak starts at 0 and drawdown keeps the deepest fall. Indexes 100, 120,
            // 90 give peak 120 and drawdown 90/120 − 1 = −0.25. While the peak is not positive the
            // fall counts as 0.
            decimal peak = 0, drawdown = 0;
            foreach (var point in snapshots)
            {
                peak = Math.Max(peak, point.Index);
                drawdown = Math.Min(drawdown, peak > 0 ? point.Index / peak - 1m : 0m);
            }
            // Collects the symbol of every position the strategy holds on the orders account, with
            // one lookup each.
            var failures = new List<string>();
            foreach (var position in positions.Where(p => p.AccountId == ordersAccount && p.Strategy == stage.Strategy))
                failures.Add(await SymbolAsync(position.InstrumentId).ConfigureAwait(false));
            var governor = new List<string>();
            // The governor lines exist only for the simulation and reduced stages; other stages
            // get an empty list.
            if (stage.Stage is "simulation" or "reduced")
            {
                var simulation = stage.Stage == "simulation";
                // Simulation shows one quarter of the figures and reduced shows them in full, so
                // flows of 8000 read as 2000 in simulation.
                var shownShare = simulation ? 0.25m : 1m;
                // These figures come from the stage's own account and its currency, not from the
                // orders account used above.
                var usedCapital = equities.FirstOrDefault(e => e.AccountId == stage.AccountId && e.Strategy == stage.Strategy);
                var simUsd = accounts.FirstOrDefault(a => a.Id == stage.AccountId).BaseCurrency == "USD";
                decimal StageUsd(decimal amount) => !simUsd ? amount : rate > 0m ? amount / rate : 0m;
                governor.Add(simulation
                    ? $"Capitale usato: un quarto di quello assegnato, {Format.Money(StageUsd(usedCapital?.Flows ?? 0m) * shownShare, "EUR", false, 0)}."
                    : $"Capitale usato: tutto quello assegnato, {Format.Money(StageUsd(usedCapital?.Flows ?? 0m), "EUR", false, 0)}.");
                var firstCycle = new List<string>();
                // Only long positions count here; zero or negative quantities are skipped.
                foreach (var position in positions.Where(p => p.AccountId == stage.AccountId && p.Strategy == stage.Strategy && p.Quantity > 0m))
                {
                    var symbol = await SymbolAsync(position.InstrumentId).ConfigureAwait(false);
                    firstCycle.Add($"{symbol} per circa {Format.Money(StageUsd(position.Value) * shownShare, "EUR", false, 0)}");
                }
                // The wording for empty holdings is the same in both stages. The other wording
                // depends on the stage.
                governor.Add(firstCycle.Count == 0
                    ? "Acquisti al primo ciclo: nessuno per ora, la simulazione non tiene posizioni."
                    : $"{(simulation ? "Acquisti al primo ciclo, stimati da ciò che la simulazione tiene oggi: " : "Al primo ciclo le posizioni vere crescono fino alla misura piena: ")}{string.Join(", ", firstCycle)}.");
                // Limits are stored as fractions and shown as percentages, so a daily loss of 0.02
                // reads as 2.0 with one decimal.
                governor.Add($"Limiti che valgono: perdita in un giorno {Format.Percent(limits.DailyLoss * 100m, 1, false)}, "
                    + $"calo dal massimo {Format.Percent(limits.DrawdownHalf * 100m, 0, false)} e {Format.Percent(limits.DrawdownStop * 100m, 0, false)}, "
                    + $"una posizione {Format.Percent(limits.MaxPosition * 100m, 0, false)}, rischio di un'operazione {Format.Percent(limits.MaxTradeRisk * 100m, 1, false)}, misurati sul patrimonio di riferimento"
                    + $"{(portfolio is decimal p ? $" (oggi {Format.Money(p, "EUR", false, 0)})" : "")}"
                    + $"{(simulation ? ", e in reale ridotto su un quarto di esso." : ".")}");
            }
            // Against the twin account, the difference in return is what the pairing shows.
            decimal? improvement = null;
            // Compares percentage returns on flows. 1100 on 1000 (10) against a twin at 1050 on
            // 1000 (5) gives 5. It stays null unless both sides have positive flows.
            if (stage.HasTwin && stage.AccountId is { } twin)
            {
                var otherEquity = equities.FirstOrDefault(e => e.AccountId == twin && e.Strategy == stage.Strategy);
                if (otherEquity is not null && otherEquity.Flows > 0m && equity is not null && equity.Flows > 0m)
                    improvement = (equity.Equity - equity.Flows) / equity.Flows * 100m - (otherEquity.Equity - otherEquity.Flows) / otherEquity.Flows * 100m;
            }
            var requirements = await stages.RequirementsAsync(stage.Strategy, cancellationToken).ConfigureAwait(false);
            // The phrase names the next stage: real after reduced, reduced from any other stage.
            var other = stage.Stage == "reduced" ? "real" : "reduced";
            var nextGate = requirements.FirstOrDefault(r => r.Key == "days");
            // Days left are computed only while the "days" requirement is unmet and the stage has
            // a start. The target is ReducedDays or SimulationDays minus elapsed days, rounded up
            // and at least 1. A target of 30 after 12.3 days gives 18.
            var remaining = nextGate is { Met: false } && stage.StageSince is { } start
                ? (int?)Math.Max(1, (int)Math.Ceiling((stage.Stage == "reduced" ? StageBook.ReducedDays : StageBook.SimulationDays) - (clock.UtcNow - start).TotalDays))
                : null;
            var assigned = equity?.Flows ?? 0m;
            // " USA" is appended to every label but crypto_trend's. The cash ratio uses
            // unconverted amounts, so it stays right even when the rate is 0. A closed trade with
            // realized exactly 0 counts among the non-losing ones. Without StageSince every
            // snapshot is kept.
            cards.Add(new StrategyCard(stage, $"{StrategyNames.Label(stage.Strategy, true)}{(stage.Strategy == "crypto_trend" ? "" : " USA")}", family?.Description ?? "",
                Rules.GetValueOrDefault(stage.Strategy) ?? Array.Empty<string>(),
                account.Name ?? "—", account.BaseCurrency ?? "EUR",
                Usd(assigned), Usd(cash), assigned > 0m ? cash / assigned * 100m : 0m,
                drawdown, closed.Count, closed.Count(r => r >= 0m),
                failures, [.. snapshots.Where(p => p.At >= since || stage.StageSince is null)],
                requirements, StageBook.Phrase(stage.Strategy, other), remaining, governor, improvement));
        }
        // Only accounts whose environment is "live" are offered for live trading.
        var live = accounts.Where(a => a.Environment == "live").Select(a => (a.Id, a.Name, a.Broker)).ToList();
        var ordered = new List<StrategyCard>();
        // Cards follow the position of their strategy in StrategyNames.Base. OrderBy is stable, so
        // stages of the same strategy keep the order AllAsync returned.
        ordered.AddRange(cards.OrderBy(c => StrategyNames.Base.ToList().FindIndex(b => b.Strategy == c.Stage.Strategy)));
        return new StrategiesView(ordered, liveAllowed, live);
    }

    /// <summary>The qualification report of a strategy: the stage's own qualification, and where
    /// the stage carries none yet, the latest backtest verdict of the strategy. Null while no
    /// backtest has run; the page then says the backtest is still to be done.</summary>
    public static string? ReportOf(StrategyStage stage)
    {
        // The stage's own report wins; the backtest outcome is consulted only when the stage has
        // no qualification or its report is null.
        return stage.Qualification?.Report
            ?? Torlefen.Backtest.BacktestOutcomes.Find(stage.Strategy)?.Report;
    }

    /// <summary>Why a strategy sits in observation, in words for the page.</summary>
    public static string ObservationReason(StrategyStage stage)
    {
        ArgumentNullException.ThrowIfNull(stage);
        // The order matters: a failed qualification shows its own verdict, and a missing one means
        // no backtest yet. A passed one with reason "user" or none invites moving on; any other
        // reason is explained through ReasonTexts.
        if (stage.Qualification is { Passed: false } rule) return rule.Verdict;
        if (stage.Qualification is null) return "Il backtest non è ancora stato fatto: finché manca resta in osservazione.";
        return stage.StageReason is "user" or null
            ? "Superato il backtest: puoi portarla in simulazione quando vuoi."
            : $"Tornata in osservazione: {ReasonTexts.Text(stage.StageReason!)}.";
    }

    /// <summary>A pending requirement is shown as pending, never as a failure.</summary>
    public static bool IsPending(Requirement requirement)
    {
        ArgumentNullException.ThrowIfNull(requirement);
        // A met requirement is never pending. An unmet one is pending for the days and trades
        // keys, or when its value is one of the two not-yet-measured texts; anything else unmet is
        // a failure.
        return !requirement.Met && (requirement.Key is "days" or "trades"
            || requirement.Value is "da misurare" or "nessuna esecuzione");
    }
}
