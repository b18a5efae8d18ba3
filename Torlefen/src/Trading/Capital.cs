/*
 * Keeps, for each broker, the euro capital entrusted to the robot and splits it among that
 * broker's strategies. The latest euro amount lives in capital_changes, and each strategy's share
 * lives in strategy_state. SetAsync and SetSharesAsync both first build a plan through PlanAsync.
 * PlanAsync throws a CapitalException before anything is written if any strategy's cash would go
 * negative. Only after that do they write, and then ApplyAsync posts each strategy's difference to
 * the ledger and stores its new target in strategy_state.
 */
using System.Runtime.CompilerServices;
using Torlefen.Core;

namespace Torlefen.Trading;

/// <summary>
/// Il capitale che il trader affida ad Torlefen su ogni <b>broker</b>: un importo in euro, convertito
/// nella valuta del conto e ripartito fra le strategie secondo le loro quote.
/// </summary>
public sealed class Capital(Torlefen.Db.Database db, IClock clock, Ledger ledger, Data.FxStore fx)
{
    readonly Torlefen.Db.Database db = db;
    readonly IClock clock = clock;
    readonly Ledger ledger = ledger;
    readonly Data.FxStore fx = fx;

    /// <summary>L'ultima variazione del capitale affidato a quel broker.</summary>
    public Task<EntrustedCapital?> EntrustedAsync(string broker, CancellationToken cancellationToken)
    {
        // Returns only the newest change for the broker, with ties on created_at broken by the
        // higher id, or null when the broker has no change yet.
        const string Sql = "SELECT broker, amount_eur, currency, fx_rate, amount, changed_by, created_at FROM capital_changes "
            + "WHERE broker = @b ORDER BY created_at DESC, id DESC LIMIT 1";

        return db.ReadAsync(
            session => session.FirstOrDefaultAsync(
                Sql,
                r => new EntrustedCapital(
                    r.Text("broker"), r.Money("amount_eur"), r.Text("currency"), r.Money("fx_rate"),
                    r.Money("amount"), r.Text("changed_by"), r.Moment("created_at")),
                ("b", broker)),
            cancellationToken);
    }

    /// <summary>
    /// Per ogni strategia dei conti di quel broker: la valuta, la quota, il capitale affidato finora
    /// e la liquidità che ha oggi.
    /// </summary>
    public async Task<IReadOnlyList<StrategyCapital>> StrategiesAsync(string broker, CancellationToken cancellationToken)
    {
        const string Strategies = "SELECT st.strategy, st.account_id, st.share, a.base_currency "
            + "FROM strategy_state st JOIN accounts a ON a.id = st.account_id WHERE a.broker = @b ORDER BY st.strategy";

        // Reads capital entries of every broker; they are matched to this broker's strategies by
        // account and strategy in memory below.
        const string GivenQuery = "SELECT account_id, strategy, amount FROM cash_ledger WHERE kind = @k AND strategy IS NOT NULL";

        var rows = await db.ReadAsync(
            session => session.QueryAsync(
                Strategies,
                r => (Strategy: r.Text("strategy"), AccountId: r.Id("account_id"), Share: r.MoneyOrNull("share"), Currency: r.Text("base_currency")),
                ("b", broker)),
            cancellationToken).ConfigureAwait(false);

        var given = await db.ReadAsync(
            session => session.QueryAsync(
                GivenQuery,
                r => (AccountId: r.Id("account_id"), Strategy: r.Text("strategy"), Amount: r.Money("amount")),
                ("k", "capital")),
            cancellationToken).ConfigureAwait(false);

        // Each equity row gives the cash a strategy holds on an account; it is summed per strategy
        // below.
        var equities = await ledger.EquitiesAsync(cancellationToken).ConfigureAwait(false);

        // A null share falls back to the matching entry in StrategyNames.Base. Capital and Cash
        // are sums, so a strategy with no capital entries or no equities gets 0.
        return rows.Select(r => new StrategyCapital(
            r.Strategy,
            r.AccountId,
            r.Currency,
            r.Share ?? StrategyNames.Base.FirstOrDefault(b => b.Strategy == r.Strategy).Share,
            given.Where(g => g.AccountId == r.AccountId && g.Strategy == r.Strategy).Sum(g => g.Amount),
            equities.Where(e => e.AccountId == r.AccountId && e.Strategy == r.Strategy).Sum(e => e.Cash)))
            .ToList();
    }

    /// <summary>
    /// Affida al robot un capitale in euro su un broker, convertito nella valuta del suo conto, e lo
    /// ripartisce fra le strategie secondo le loro quote. Rifiuta la variazione se una strategia
    /// resterebbe con liquidità negativa.
    /// </summary>
    public async Task<EntrustedCapital> SetAsync(string broker, decimal amountEur, string changedBy, CancellationToken cancellationToken)
    {
        // Zero is allowed and means the whole capital is withdrawn.
        if (amountEur < 0)
        {
            throw new CapitalException("Il capitale affidato non può essere negativo.");
        }

        var currency = StrategyNames.CurrencyOf(broker);

        // Uno stesso importo è lo stesso capitale: si salva una variazione solo se l'importo cambia davvero.
        var current = await EntrustedAsync(broker, cancellationToken).ConfigureAwait(false);

        // Returns the stored record unchanged, so repeating the same amount writes no row and
        // moves no ledger entry.
        if (current is not null && current.AmountEur == amountEur)
        {
            return current;
        }

        // For an EUR account the amounts match one to one.
        decimal rate = 1m;

        if (currency != "EUR")
        {
            // Il cambio del giorno, altrimenti l'ultimo disponibile.
            var fxRate = await fx.RateOnAsync("EUR", currency, DateOnly.FromDateTime(clock.UtcNow.UtcDateTime), cancellationToken).ConfigureAwait(false)
                ?? await fx.LatestAsync("EUR", currency, cancellationToken).ConfigureAwait(false);

            // If there is neither today's rate nor any earlier one, nothing is written.
            rate = fxRate?.Rate
                ?? throw new CapitalException($"Manca il cambio EUR/{currency}: lo scarico ogni giorno dalla BCE, riprova più tardi.");
        }

        // Only the change in euros is converted at today's rate and added to the previous
        // account-currency amount, so earlier conversions keep their rate. Example: 1000 EUR held
        // as 1080 USD, new 1500 EUR at 1.10 gives 1080 + 500 × 1.10 = 1630.00, truncated to cents.
        var amount = Math.Round((current?.Amount ?? 0m) + (amountEur - (current?.AmountEur ?? 0m)) * rate, 2, MidpointRounding.ToZero);
        // A drop at a higher rate can go below zero: 1080 USD, new 100 EUR at 1.30 gives 1080 −
        // 900 × 1.30 = −90, clamped to 0. An amount of 0 EUR always yields 0.
        amount = amountEur == 0m ? 0m : Math.Max(amount, 0m);

        // Il cambio effettivo fra l'importo nella valuta del conto e quello in euro.
        var effectiveRate = amountEur > 0m && currency != "EUR" ? Math.Round(amount / amountEur, 6) : rate;

        var entrusted = new EntrustedCapital(broker, amountEur, currency, effectiveRate, amount, changedBy, clock.UtcNow);
        // The plan is built before the insert, so a strategy short of cash aborts the call with no
        // row written.
        var plan = await PlanAsync(broker, entrusted.Amount, shares: null, cancellationToken).ConfigureAwait(false);

        await db.WriteAsync(
            session => session.ExecuteAsync(
                "INSERT INTO capital_changes (id, broker, amount_eur, currency, fx_rate, amount, changed_by, created_at) "
                + "VALUES (@id, @b, @e, @c, @r, @a, @by, @now)",
                cancellationToken,
                ("id", Ids.NewId(this.clock)), ("b", broker), ("e", amountEur), ("c", currency), ("r", rate), ("a", entrusted.Amount), ("by", changedBy), ("now", entrusted.At)),
            cancellationToken).ConfigureAwait(false);

        // Moves each strategy's capital to its share of the new account-currency amount.
        await ApplyAsync(plan, entrusted, cancellationToken).ConfigureAwait(false);

        return entrusted;
    }

    /// <summary>Cambia la quota di una o più strategie (ribilanciamento) e ripartisce il capitale di conseguenza.</summary>
    public async Task SetSharesAsync(
        string broker, IReadOnlyDictionary<string, decimal> shares, string changedBy, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(shares);

        // The shares passed in must each lie between 0 and 1 and sum to exactly 1. Strategies left
        // out of the dictionary keep their stored share in the plan.
        if (shares.Values.Any(v => v < 0 || v > 1) || shares.Values.Sum() != 1m)
        {
            throw new CapitalException("Le quote vanno da 0 a 100% e insieme fanno 100%.");
        }

        var entrusted = await EntrustedAsync(broker, cancellationToken).ConfigureAwait(false);
        // With nothing entrusted the plan targets 0 for every strategy. It is still built, so its
        // cash check can block the share change.
        var plan = await PlanAsync(broker, entrusted?.Amount ?? 0m, shares, cancellationToken).ConfigureAwait(false);

        await db.WriteAsync(
            async session =>
            {
                // The row is matched on the strategy name alone.
                foreach (var (strategy, share) in shares)
                {
                    await session.ExecuteAsync(
                        "UPDATE strategy_state SET share = @sh, updated_at = @now WHERE strategy = @s",
                        cancellationToken,
                        ("sh", share), ("now", clock.UtcNow), ("s", strategy)).ConfigureAwait(false);
                }

                // Shares are logged as percentages, so 0.25 appears as 25%.
                await Diary.WriteAsync(
                    session, clock, "Sistema", "shares_changed",
                    $"Quote di {broker} cambiate da {changedBy}: "
                        + string.Join(", ", shares.Select(p => p.Key + " " + Format.Quantity(p.Value * 100) + "%")) + ".",
                    null, cancellationToken).ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);

        // With no entrusted capital only the shares change; nothing is redistributed.
        if (entrusted is not null)
        {
            await ApplyAsync(plan, entrusted, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Quanto spetta a ciascuna strategia per quel capitale e quelle quote, e qual è la variazione da registrare (positiva e negativa) — o l'errore che blocca tutto.</summary>
    async Task<List<(StrategyCapital Strategy, decimal Target, decimal Delta)>> PlanAsync(
        string broker, decimal amount, IReadOnlyDictionary<string, decimal>? shares, CancellationToken cancellationToken)
    {
        var plan = new List<(StrategyCapital, decimal, decimal)>();

        foreach (var strategy in await StrategiesAsync(broker, cancellationToken).ConfigureAwait(false))
        {
            // A share given by the caller overrides the stored one.
            var share = shares?.GetValueOrDefault(strategy.Strategy, strategy.Share) ?? strategy.Share;
            // Truncated to cents: 1630 at a 0.3 share gives 489.00.
            var target = Math.Round(amount * share, 2, MidpointRounding.ToZero);
            // A positive delta adds capital to the strategy and a negative one takes it back.
            var delta = target - strategy.Capital;

            // Example: cash 100 and delta −150 would leave −50, so the whole plan is rejected and
            // no strategy changes.
            if (strategy.Cash + delta < 0)
            {
                throw new CapitalException(
                    $"{strategy.Strategy} ha investito in posizioni più di quanto resterebbe: potrò ridurre il suo capitale quando avrà venduto. "
                        + $"Liquidità ora: {Format.Quantity(strategy.Cash)} {strategy.Currency}.");
            }

            plan.Add((strategy, target, delta));
        }

        return plan;
    }

    async Task ApplyAsync(
        List<(StrategyCapital Strategy, decimal Target, decimal Delta)> plan, EntrustedCapital entrusted, CancellationToken cancellationToken)
    {
        // Each strategy is handled in its own ledger call and update, one after another.
        foreach (var (strategy, target, delta) in plan)
        {
            // A zero delta posts nothing to the ledger, but the stored capital is still refreshed
            // below.
            if (delta != 0m)
            {
                await ledger.RecordCapitalAsync(
                    strategy.AccountId, strategy.Strategy, delta, strategy.Currency,
                    $"Capitale affidato {Format.Quantity(entrusted.AmountEur)} EUR, quota {Format.Quantity(target)} {strategy.Currency}",
                    cancellationToken).ConfigureAwait(false);
            }

            await db.WriteAsync(
                session => session.ExecuteAsync(
                    "UPDATE strategy_state SET capital = @c, updated_at = @now WHERE strategy = @s",
                    cancellationToken,
                    ("c", target), ("now", clock.UtcNow), ("s", strategy.Strategy)),
                cancellationToken).ConfigureAwait(false);
        }
    }
}
