/*
 * Keeps one strategy's books for an account in the database: fills, cost lots, positions, trades
 * and cash movements. Each public write opens a session through db.WriteAsync and hands it to
 * private helpers, so every row one operation produces goes through that same session. The
 * session-level RecordFillAsync is the central path: it rejects a repeated execution, works out
 * how far the position moves once a fee taken in the base currency is counted, and then writes the
 * fill, its cash legs, a new lot or lot consumptions, the trade totals and the position.
 * WriteOffResidueAsync and AdjustQuantityAsync send a made-up fill through that same path and then
 * add offsetting cash, and ApplySplitAsync re-bases positions, lots and trades once per source
 * key. The read methods rebuild positions, equities, past quantities and open lots from the same
 * tables, and the shared clock and LotMethod shape every result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Trading;

/// <summary>
/// The books of one strategy inside an account.
///
/// <para>
/// Every fill lands here in one write with its cash movement and, when it closes exposure, with its
/// lot consumption and trade update.
/// </para>
/// </summary>
public sealed class Ledger
{
    /// <summary>The quantity below which a remainder counts as nothing.</summary>
    public const decimal Dust = 0.000000000001m;

    /// <summary>
    /// Every read and write goes through this database, each one inside a single session that
    /// db.WriteAsync or db.ReadAsync opens.
    /// </summary>
    private readonly Database db;
    /// <summary>
    /// The clock supplies every timestamp and seeds Ids.NewId, so a test clock fixes both the row
    /// times and the generated ids.
    /// </summary>
    private readonly IClock clock;

    /// <summary>Without a clock, the ledger stamps its rows with real time.</summary>
    public Ledger(Database db, IClock? clock = null)
    {
        this.db = db;
        // A null clock falls back to SystemClock.Instance, so the field is never null.
        this.clock = clock ?? SystemClock.Instance;
    }

    /// <summary>
    /// How the quantity sold is allocated among the open lots: oldest first, or most recent first.
    /// </summary>
    public LotMethod LotMethod { get; init; }

    /// <summary>
    /// Records the capital a strategy starts with.
    /// </summary>
    public Task RecordCapitalAsync(Guid accountId, string strategy, decimal amount, string currency, string? note, CancellationToken cancellationToken)
        => db.WriteAsync(s => AddCashAsync(s, accountId, strategy, currency, amount, "capital", null, note, clock.UtcNow, cancellationToken), cancellationToken);

    /// <summary>
    /// Books a signed amount of kind "adjustment" with no fill attached. A positive amount adds
    /// cash and a negative one removes it. An amount of zero writes no row, because AddCashAsync
    /// returns early.
    /// </summary>
    public Task AdjustCashAsync(Guid accountId, string strategy, decimal amount, string currency, string? note, CancellationToken cancellationToken)
        => db.WriteAsync(s => AddCashAsync(s, accountId, strategy, currency, amount, "adjustment", null, note, clock.UtcNow, cancellationToken), cancellationToken);

    /// <summary>
    /// Records a filled execution: the position moves, the quote currency and — when the fee is
    /// charged in it — the fee too. Everything is written in the same session, so a reader never
    /// sees a fill without its movements, and a second reading of the same execution is left out.
    /// </summary>
    public Task<FillOutcome> RecordFillAsync(LedgerFill fill, CancellationToken cancellationToken)
    {
        // The checks run before any session opens, so a bad fill touches nothing. Quantity must be
        // above zero, while a price or fee of zero is allowed. A zero price gives a zero notional,
        // so no cash row is written for it.
        ArgumentNullException.ThrowIfNull(fill);
        if (fill.Quantity <= 0m || fill.Price < 0m || fill.Fee < 0m)
            throw new ArgumentException("A fill has a positive quantity, a price and a non-negative fee.", nameof(fill));

        // The work is handed to the session overload, which is also what WriteOffResidueAsync and
        // AdjustQuantityAsync call inside their own sessions.
        return db.WriteAsync(s => RecordFillAsync(s, fill, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// The caller must already hold a write session. Every row below goes through it, and a
    /// LedgerException thrown partway leaves it to the caller's session handling.
    /// </summary>
    internal async Task<FillOutcome> RecordFillAsync(
        DbSession s, LedgerFill fill, CancellationToken cancellationToken)
    {
        // A single timestamp is taken so that the fill, its lots, its consumption rows and the
        // trade close all share the same created or updated time.
        var now = clock.UtcNow;

        // An execution is recorded once, on its own identifier.
        var existing = await s.FirstOrDefaultAsync(
            "SELECT id FROM fills WHERE account_id = @a AND execution_id = @e",
            r => r.Id("id"),
            ("a", fill.AccountId), ("e", fill.ExecutionId)).ConfigureAwait(false);

        // The position is read before the duplicate check so that a repeated execution can still
        // report what is held now.
        var current = await PositionAsync(s, fill.AccountId, fill.InstrumentId, fill.Strategy).ConfigureAwait(false);
        // An empty id is taken as "no fill with this execution id". A repeat returns a
        // not-recorded outcome with the current quantity and average, no trade and no FillId, and
        // writes nothing.
        if (existing != Guid.Empty)
            return new FillOutcome(false, current?.Quantity ?? 0m, current?.AveragePrice ?? 0m, null, false, null);

        // This throws LedgerException for an unknown instrument. The base currency can be null
        // when the instrument has none and its symbol has no dash.
        var (baseCurrency, quoteCurrency) = await CurrenciesAsync(s, fill.InstrumentId).ConfigureAwait(false);
        // The comparison is ordinal, so case matters: a fee in "btc" does not count as in kind for
        // base "BTC". With no base currency, a fee is never in kind.
        var feeInKind = baseCurrency is not null && string.Equals(fill.FeeCurrency, baseCurrency, StringComparison.Ordinal);
        // Only a fee in the quote currency counts here. A fee in a third currency leaves cashFee
        // at zero and is booked further down in its own currency.
        var cashFee = string.Equals(fill.FeeCurrency, quoteCurrency, StringComparison.Ordinal) ? fill.Fee : 0m;

        // Notional is quantity times price, rounded by DbValues.Money: 2 at 150 gives 300.
        var notional = DbValues.Money(fill.Quantity * fill.Price);
        var priorQuantity = current?.Quantity ?? 0m;
        var priorAverage = current?.AveragePrice ?? 0m;
        // The quantity the position actually moves by: a fee booked in the base currency is taken
        // out of what a buy brings in and added to what a sale takes out.
        var quantityChange = fill.Side == OrderSide.Buy
            ? fill.Quantity - (feeInKind ? fill.Fee : 0m)
            : fill.Quantity + (feeInKind ? fill.Fee : 0m);

        // This can only trip on a buy, because a sale only adds the fee. A buy of 1 with an
        // in-kind fee of 1 moves the position by 0 and is rejected.
        if (quantityChange <= 0m)
            throw new LedgerException($"Execution {fill.ExecutionId}: the fee in kind takes the whole quantity.");

        // A sale may overshoot the holding by at most Dust, so a strategy can never go short. With
        // 1 held, a sale of 1 with an in-kind fee of 0.001 needs 1.001 and throws.
        if (fill.Side == OrderSide.Sell && quantityChange > priorQuantity + Dust)
        {
            throw new LedgerException(
                $"Execution {fill.ExecutionId}: sells {quantityChange.ToString(CultureInfo.InvariantCulture)} but " +
                $"the ledger of {fill.Strategy} holds {priorQuantity.ToString(CultureInfo.InvariantCulture)}.");
        }

        // Slippage is measured in basis points and is positive when the fill is worse than the
        // reference on either side. A buy at 101 against 100 gives (1 / 100) × 10,000 = 100. A
        // sale at 99 against 100 also gives 100. A missing or non-positive reference gives null,
        // which also avoids dividing by zero.
        var slippage = fill.ReferencePrice is { } reference and > 0m
            ? DbValues.Money((fill.Side == OrderSide.Buy ? fill.Price - reference : reference - fill.Price) / reference * 10_000m)
            : (decimal?)null;

        // The id is created up front so that the cash rows, the lot and the consumption rows can
        // all point back to this fill.
        var fillId = Ids.NewId(clock);

        // The fill keeps the raw quantity and fee, not quantityChange. QuantityAtAsync and
        // ApplySplitAsync rebuild the in-kind effect later from the side, quantity, fee and
        // fee_currency columns.
        await s.ExecuteAsync(
            "INSERT INTO fills (id, account_id, order_id, instrument_id, execution_id, side, quantity, price, fee, " +
            "fee_currency, executed_at, created_at, strategy, reference_price, slippage_bp) VALUES " +
            "(@id, @a, @o, @i, @e, @side, @q, @p, @fee, @fc, @at, @now, @st, @ref, @slip)",
            cancellationToken,
            ("id", fillId), ("a", fill.AccountId), ("o", fill.OrderId), ("i", fill.InstrumentId),
            ("e", fill.ExecutionId), ("side", Wire.Text(fill.Side)), ("q", fill.Quantity), ("p", fill.Price),
            ("fee", fill.Fee), ("fc", fill.FeeCurrency), ("at", fill.ExecutedAt), ("now", now),
            ("st", fill.Strategy), ("ref", fill.ReferencePrice), ("slip", slippage)).ConfigureAwait(false);

        // The open trade is looked up before anything changes it. Both branches below then make
        // sure openTrade holds a value.
        var openTrade = await OpenTradeAsync(s, fill.AccountId, fill.InstrumentId, fill.Strategy).ConfigureAwait(false);

        // The fee the trade carries: a fee in kind is valued at the fill's price.
        var feeBookedNow = feeInKind ? DbValues.Money(fill.Fee * fill.Price) : cashFee;

        // newQuantity is assigned on both branches. average keeps the prior value on a sale,
        // because selling does not change the average cost of what remains.
        decimal newQuantity;
        var average = priorAverage;

        // The order is: cash leg, then position arithmetic, then lot, then trade. All of it relies
        // on fillId having already been inserted.
        if (fill.Side == OrderSide.Buy)
        {
            // The gross notional leaves the quote currency as "buy". Any quote-currency fee
            // becomes its own "fee" row after the branch.
            await AddCashAsync(s, fill.AccountId, fill.Strategy, quoteCurrency, -notional, "buy",
                fillId, null, fill.ExecutedAt, cancellationToken).ConfigureAwait(false);

            // The cost basis adds the quote-currency fee. A fee in kind instead shrinks
            // quantityChange, which raises the average through the division.
            var cost = notional + cashFee;
            newQuantity = priorQuantity + quantityChange;
            // newQuantity is at least quantityChange, which is above zero, so the division is
            // safe. Holding 10 at 100 and buying 10 at 110 with a quote fee of 1 gives cost 1101
            // and an average of (1000 + 1101) / 20 = 105.05.
            average = DbValues.Money((priorQuantity * priorAverage + cost) / newQuantity);

            // The lot holds the net quantity received at a per-unit cost that includes the cash
            // fee: 1101 / 10 = 110.1 in the example above.
            await s.ExecuteAsync(
                "INSERT INTO lots (id, account_id, instrument_id, fill_id, strategy, quantity, price, created_at) " +
                "VALUES (@id, @a, @i, @f, @s, @q, @p, @now)",
                cancellationToken,
                ("id", Ids.NewId(clock)), ("a", fill.AccountId), ("i", fill.InstrumentId), ("f", fillId),
                ("s", fill.Strategy), ("q", quantityChange), ("p", DbValues.Money(cost / quantityChange)), ("now", now)).ConfigureAwait(false);

            // A fill with no open trade starts one.
            openTrade ??= await StartTradeAsync(s, fill, cancellationToken).ConfigureAwait(false);

            // The trade's bought value is the fee-inclusive cost, and the fee is also added to its
            // separate fees total.
            await AddToTradeAsync(s, openTrade.Value, quantityChange, cost, 0m, 0m, feeBookedNow, 0m, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // The gross proceeds enter the quote currency as "sell".
            await AddCashAsync(s, fill.AccountId, fill.Strategy, quoteCurrency, notional, "sell",
                fillId, null, fill.ExecutedAt, cancellationToken).ConfigureAwait(false);

            // Anything below Dust, including the tiny negative remainder the overshoot check
            // allows, is snapped to zero. This makes the position close exactly.
            newQuantity = priorQuantity - quantityChange;
            if (newQuantity < Dust) newQuantity = 0m;

            // What actually leaves the sale: the quote currency fee as well, so the realised
            // profit and loss is net.
            var realized = DbValues.Money(notional - cashFee - quantityChange * priorAverage);

            // Lots are consumed in LotMethod order at the sale price, while realized above always
            // uses the average cost. Holding 20 at 105.05 and selling 10 at 120 with a quote fee
            // of 1 realises 1200 − 1 − 1050.5 = 148.5.
            await ConsumeLotsAsync(s, fill.AccountId, fill.InstrumentId, fill.Strategy, fillId,
                quantityChange, fill.Price, now, cancellationToken).ConfigureAwait(false);

            // A fill with no open trade starts one.
            openTrade ??= await StartTradeAsync(s, fill, cancellationToken).ConfigureAwait(false);

            // The trade records the sold quantity, proceeds net of the cash fee (1199 in the
            // example), the fee and the realised result.
            await AddToTradeAsync(s, openTrade.Value, 0m, 0m, quantityChange, notional - cashFee, feeBookedNow, realized, cancellationToken).ConfigureAwait(false);
        }

        // A quote-currency fee is charged as its own negative "fee" row. A fee in kind writes no
        // cash, since it already reduced the quantity.
        if (cashFee > 0m)
        {
            await AddCashAsync(s, fill.AccountId, fill.Strategy, quoteCurrency, -cashFee, "fee",
                fillId, null, fill.ExecutedAt, cancellationToken).ConfigureAwait(false);
        }
        else if (!feeInKind && fill.Fee > 0m)
        {
            // This branch handles a fee in a currency that is neither base nor quote. It is
            // charged in that currency, and it does not enter the trade's fees, since feeBookedNow
            // is zero for it.
            await AddCashAsync(s, fill.AccountId, fill.Strategy, fill.FeeCurrency, -fill.Fee, "fee",
                fillId, null, fill.ExecutedAt, cancellationToken).ConfigureAwait(false);
        }

        // The fill price becomes the last price. An existing position keeps its first open time. A
        // zero quantity deletes the row instead.
        await SavePositionAsync(s, fill.AccountId, fill.InstrumentId, fill.Strategy,
            newQuantity, average, fill.Price, current?.OpenedAt ?? fill.ExecutedAt, cancellationToken).ConfigureAwait(false);

        // A position brought to zero closes the open trade. The exit reason falls back to "exit"
        // when the fill gives none.
        var tradeClosed = newQuantity == 0m;
        if (tradeClosed)
        {
            await s.ExecuteAsync(
                "UPDATE trades SET status = 'closed', closed_at = @at, exit_reason = @r, updated_at = @now " +
                "WHERE id = @id",
                cancellationToken,
                ("at", fill.ExecutedAt), ("r", fill.ExitReason ?? "exit"), ("now", now), ("id", openTrade)).ConfigureAwait(false);
        }

        // The average is reported as zero once the position is flat. FillId is set only on this
        // path, not on the duplicate path.
        return new FillOutcome(true, newQuantity, newQuantity == 0m ? 0m : average, openTrade, tradeClosed, slippage)
        {
            FillId = fillId,
        };
    }

    /// <summary>
    /// The cash is dated at the ex-date rather than now.
    /// </summary>
    public Task RecordDividendAsync(Guid accountId, string strategy, decimal amount, string currency,
        DateTimeOffset exDate, string? note, CancellationToken cancellationToken, string? appliedKey = null)
    {
        return db.WriteAsync(async s =>
        {
            // With a key, a dividend is booked once per account and key. Without one, every call
            // books again.
            if (appliedKey is not null)
            {
                var seen = await s.CountAsync(
                    "SELECT COUNT(*) FROM applied_actions WHERE account_id = @a AND source_key = @k",
                    ("a", accountId), ("k", appliedKey)).ConfigureAwait(false);
                // A key seen before ends the call quietly, with no cash row.
                if (seen > 0) return;

                // The key is marked in the same session as the cash row. With a zero amount the
                // key is still marked even though AddCashAsync writes nothing.
                await s.ExecuteAsync(
                    "INSERT INTO applied_actions (id, account_id, source_key, created_at) VALUES (@id, @a, @k, @now)",
                    cancellationToken,
                    ("id", Ids.NewId(clock)), ("a", accountId), ("k", appliedKey), ("now", clock.UtcNow)).ConfigureAwait(false);
            }

            await AddCashAsync(s, accountId, strategy, currency, amount, "dividend", null, note, exDate, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <summary>
    /// Closes a strategy's residue of an instrument: records the sale that brings it to zero,
    /// books its value off as cash and records the residue that was resolved.
    /// </summary>
    public Task WriteOffResidueAsync(
        Guid accountId, Guid instrumentId, string strategy, decimal price, string reason, CancellationToken cancellationToken)
    {
        // Selling the whole holding at the given price and then booking its value back out leaves
        // the cash unchanged. Only the position, the lots and the trade move.
        return db.WriteAsync(async s =>
        {
            var position = await PositionAsync(s, accountId, instrumentId, strategy).ConfigureAwait(false);
            // A missing or empty position makes this a no-op, so a second call writes nothing.
            if (position is null || position.Quantity <= 0m) return;

            var (_, quote) = await CurrenciesAsync(s, instrumentId).ConfigureAwait(false);

            // A fresh id keeps the made-up execution id from ever matching an earlier fill. The
            // fee is zero, and the "residue" exit reason is what closes the trade.
            var outcome = await RecordFillAsync(s, new LedgerFill(
                    accountId, instrumentId, strategy, "ANURESIDUE" + Ids.NewId(clock).ToString("N"), OrderSide.Sell,
                    position.Quantity, price, 0m, quote, clock.UtcNow) { ExitReason = "residue" },
                cancellationToken).ConfigureAwait(false);

            // This is the same quantity-times-price rounding as the sale's notional, so the
            // negative "residue" row exactly cancels the sale's proceeds. For example, 0.003 at 50
            // gives 0.15 in and 0.15 out.
            var value = DbValues.Money(position.Quantity * price);
            await AddCashAsync(s, accountId, strategy, quote, -value, "residue",
                outcome.FillId, reason, clock.UtcNow, cancellationToken).ConfigureAwait(false);

            // The trade is charged the value as a fee and as a loss, so the proceeds of the
            // write-off never appear as profit.
            if (outcome.TradeId is { } trade)
                await AddToTradeAsync(s, trade, 0m, 0m, 0m, 0m, value, -value, cancellationToken).ConfigureAwait(false);

            // The residues row records what was written off, its value, its currency and the
            // reason given.
            await s.ExecuteAsync(
                "INSERT INTO residues (id, account_id, instrument_id, strategy, quantity, value, currency, reason, created_at) " +
                "VALUES (@id, @a, @i, @s, @q, @v, @c, @r, @now)",
                cancellationToken,
                ("id", Ids.NewId(clock)), ("a", accountId), ("i", instrumentId), ("s", strategy),
                ("q", position.Quantity), ("v", value), ("c", quote), ("r", reason), ("now", clock.UtcNow)).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <summary>
    /// A correction of what a strategy holds, entered rather than traded: it moves the position
    /// the way a fill in the right direction would, without an order behind it, so the lots and
    /// the trades carry it.
    /// </summary>
    public Task AdjustQuantityAsync(Guid accountId, Guid instrumentId, string strategy,
        decimal delta, decimal price, string? note, CancellationToken cancellationToken)
    {
        // A delta of zero opens the session but writes nothing.
        return db.WriteAsync(async s =>
        {
            if (delta == 0m) return;
            // The quote currency is read first, so an unknown instrument throws before any row is
            // written.
            var (_, quote) = await CurrenciesAsync(s, instrumentId).ConfigureAwait(false);

            // A positive delta is a buy and a negative one a sale. The sale can still throw in
            // RecordFillAsync if it exceeds the holding.
            var side = delta > 0m ? OrderSide.Buy : OrderSide.Sell;
            // This made-up fill moves the lots, the trade and the position like a real one, and it
            // has no fee.
            await RecordFillAsync(s, new LedgerFill(
                    accountId, instrumentId, strategy, "ANUADJUST" + Ids.NewId(clock).ToString("N"), side,
                    Math.Abs(delta), price, 0m, quote, clock.UtcNow) { ExitReason = "adjustment" },
                cancellationToken).ConfigureAwait(false);

            // The cash leg offsets what the fill booked, so the correction moves no cash.
            var value = DbValues.Money(delta * price);
            // delta × price carries the sign that cancels the fill's cash leg. A delta of +5 at 20
            // books −100 as "buy" and +100 here, while −5 books +100 and −100. The adjustment row
            // has no fill id.
            await AddCashAsync(s, accountId, strategy, quote, value, "adjustment", null, note, clock.UtcNow, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <summary>
    /// Applies a split or a reverse split to the books: the quantity held before the effective
    /// day is multiplied by the ratio, and the lots bought before it are re-based so that what
    /// the strategy holds still adds up. The cash and the fees do not move.
    ///
    /// <para>
    /// Returns the shares held before the split, or null when the action has already been applied.
    /// </para>
    /// </summary>
    public Task<decimal?> ApplySplitAsync(Guid accountId, Guid instrumentId, string sourceKey, decimal ratio,
        DateTimeOffset exDate, CancellationToken cancellationToken)
    {
        // A ratio of zero or below throws before any session opens. A ratio of 2 doubles the
        // shares and 0.5 halves them.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(ratio, 0m);

        return db.WriteAsync(async s =>
        {
            // The source key makes the split apply once per account. A repeat returns null and
            // writes nothing.
            var seen = await s.CountAsync(
                "SELECT COUNT(*) FROM applied_actions WHERE account_id = @a AND source_key = @k",
                ("a", accountId), ("k", sourceKey)).ConfigureAwait(false);
            if (seen > 0) return null;

            var now = clock.UtcNow;

            // Only the base currency is needed, to judge which fill fees were taken in kind.
            var (baseCurrency, _) = await CurrenciesAsync(s, instrumentId).ConfigureAwait(false);

            // Every strategy's position in the instrument within the account is re-based, one
            // after another.
            var positions = (await s.QueryAsync(
                    "SELECT account_id, instrument_id, strategy, quantity, average_price, last_price, stop_price, opened_at " +
                    "FROM positions WHERE account_id = @a AND instrument_id = @i",
                    ReadPosition,
                    ("a", accountId), ("i", instrumentId)).ConfigureAwait(false)).ToList();

            decimal oldShares = 0m;

            // Flat or negative rows are skipped.
            foreach (var position in positions.Where(p => p.Quantity > 0m))
            {
                // The part of the position that comes before the effective day: the movements of
                // the effective day and every day after it already moved in the new base, and
                // multiplying them too would count the holding twice.
                var movedInKind = await s.QueryAsync(
                        "SELECT side, quantity, fee, fee_currency FROM fills WHERE account_id = @a AND instrument_id = @i AND strategy = @s AND executed_at >= @at",
                        r => (Wire.Side(r.Text("side")), r.Money("quantity"), r.Money("fee"), r.Text("fee_currency")),
                        ("a", accountId), ("i", instrumentId), ("s", position.Strategy), ("at", exDate))
                    .ConfigureAwait(false);

                // This is the net quantity that fills on or after the ex-date moved, worked out
                // with the same in-kind rule RecordFillAsync uses.
                var added = movedInKind.Sum(r =>
                {
                    // A fee in the base currency is kept out of what a buy books and is out of
                    // what a sale shrinks.
                    var inKind = baseCurrency is not null && r.Item4 == baseCurrency ? r.Item3 : 0m;
                    return r.Item1 == OrderSide.Buy ? r.Item2 - inKind : -(r.Item2 + inKind);
                });
                // Holding 15, of which 5 were bought on or after the ex-date, leaves 10 from
                // before it.
                var old = position.Quantity - added;
                // A position built entirely on or after the ex-date is left alone and adds nothing
                // to the returned total.
                if (old <= Dust) continue;

                // The total across strategies is what the method returns.
                oldShares += old;

                // Only the earlier part is multiplied. With a ratio of 2 the example becomes 15 +
                // 10 × (2 − 1) = 25.
                var newQuantity = position.Quantity + old * (ratio - 1m);

                // The new average keeps total cost fixed: 15 × 100 / 25 = 60. The last and stop
                // prices are divided by the ratio only when no fill has moved since the ex-date. A
                // null price stays null.
                await s.ExecuteAsync(
                    "UPDATE positions SET quantity = @q, average_price = @p, last_price = @l, stop_price = @st, updated_at = @now WHERE account_id = @a AND instrument_id = @i AND strategy = @s",
                    cancellationToken,
                    ("q", newQuantity),
                    ("p", DbValues.Money(position.Quantity * position.AveragePrice / newQuantity)),
                    ("l", movedInKind.Count == 0 ? position.LastPrice / ratio : position.LastPrice),
                    ("st", movedInKind.Count == 0 ? position.StopPrice / ratio : position.StopPrice),
                    ("now", now),
                    ("a", accountId), ("i", instrumentId), ("s", position.Strategy)).ConfigureAwait(false);

                // Each lot is joined to its fill for the execution time. Re-based lots keep their
                // old fill, so a later split can pick them up again.
                var lots = await s.QueryAsync(
                        "SELECT l.id, l.fill_id, l.quantity, l.price, l.closes_id, l.created_at, f.executed_at FROM lots l JOIN fills f ON f.id = l.fill_id WHERE l.account_id = @a AND l.instrument_id = @i AND l.strategy = @s",
                        r => (id: r.Id("id"), fillId: r.Id("fill_id"), quantity: r.Money("quantity"), price: r.Money("price"),
                            closesId: r.IdOrNull("closes_id"), createdAt: r.Moment("created_at"), executedAt: r.Moment("executed_at")),
                        ("a", accountId), ("i", instrumentId), ("s", position.Strategy)).ConfigureAwait(false);

                // Only opening rows from fills before the ex-date are re-based. Closing rows are
                // read only to net them off.
                var remaining = lots
                    .Where(l => l.closesId is null && l.quantity > 0m && l.executedAt < exDate)
                    .ToList();

                foreach (var lot in remaining)
                {
                    // A lot that a sale has consumed, in whole or in part, is re-based only for
                    // what is still held of it.
                    var left = lot.quantity + lots.Where(c => c.closesId == lot.id).Sum(c => c.quantity);
                    // A lot already fully consumed is skipped.
                    if (left <= Dust) continue;

                    // What is left is closed out and booked again as a new lot of left × ratio at
                    // price / ratio. With a ratio of 2, 6 at 100 becomes 12 at 50, so its cost
                    // stays 600. The new lot keeps the old fill and the old lot's date, which
                    // OpenLotsAsync orders lots by.
                    await s.ExecuteAsync(
                            "INSERT INTO lots (id, account_id, instrument_id, fill_id, strategy, quantity, price, created_at, closes_id) " +
                            "VALUES (@id, @a, @i, @f, @s, @q, @p, @now, @c)",
                            cancellationToken,
                            ("id", Ids.NewId(clock)), ("a", accountId), ("i", instrumentId), ("f", lot.fillId), ("s", position.Strategy),
                            ("q", -left), ("p", lot.price), ("now", now), ("c", lot.id))
                        .ConfigureAwait(false);

                    // In the new base the quantity is multiplied and the unit price divided, so
                    // the cost this lot carries stays the same up to the rounding of
                    // DbValues.Money.
                    await s.ExecuteAsync(
                            "INSERT INTO lots (id, account_id, instrument_id, fill_id, strategy, quantity, price, created_at) " +
                            "VALUES (@id, @a, @i, @f, @s, @q, @p, @now)",
                            cancellationToken,
                            ("id", Ids.NewId(clock)), ("a", accountId), ("i", instrumentId), ("f", lot.fillId), ("s", position.Strategy),
                            ("q", left * ratio), ("p", DbValues.Money(lot.price / ratio)), ("now", lot.createdAt))
                        .ConfigureAwait(false);
                }

                // The open trade's bought quantity grows by the same amount as the position. Its
                // bought value is untouched, so the trade's cost stays as it was.
                if (await OpenTradeAsync(s, accountId, instrumentId, position.Strategy).ConfigureAwait(false) is { } trade)
                {
                    // This is a read-then-write inside the same session, adding old × (ratio − 1)
                    // to what was stored.
                    var bought = await s.FirstOrDefaultAsync("SELECT bought_quantity FROM trades WHERE id = @id",
                        r => r.Money("bought_quantity"), ("id", trade)).ConfigureAwait(false);
                    await s.ExecuteAsync("UPDATE trades SET bought_quantity = @b, updated_at = @now WHERE id = @id",
                        cancellationToken, ("b", bought + old * (ratio - 1m)), ("now", now), ("id", trade)).ConfigureAwait(false);
                }
            }

            // The key is marked even when nothing was held, so every later call with it returns
            // null.
            await s.ExecuteAsync(
                    "INSERT INTO applied_actions (id, account_id, source_key, created_at) VALUES (@id, @a, @k, @now)",
                    cancellationToken,
                    ("id", Ids.NewId(clock)), ("a", accountId), ("k", sourceKey), ("now", now))
                .ConfigureAwait(false);

            // This is the total of shares held before the split, across strategies. It is zero
            // when no strategy held any.
            return (decimal?)oldShares;
        }, cancellationToken);
    }

    /// <summary>
    /// Cancels a cash movement without editing ledger history. The reversal goes to the
    /// strategy of the movement it cancels.
    /// </summary>
    public Task ReverseCashAsync(Guid cashId, string? note, CancellationToken cancellationToken)
    {
        // The original row is left as it is. A new row of the opposite sign cancels it.
        return db.WriteAsync(async s =>
        {
            // The row's strategy may be null, and the reversal copies it as it stands.
            var row = await s.FirstOrDefaultAsync(
                "SELECT account_id, strategy, currency, amount, kind FROM cash_ledger WHERE id = @id",
                r => (accountId: r.Id("account_id"), strategy: r.TextOrNull("strategy"), currency: r.Text("currency"),
                    amount: r.Money("amount"), kind: r.Text("kind")),
                ("id", cashId)).ConfigureAwait(false);

            // The code takes a null currency as "no row found" and throws.
            if (row.currency is null)
                throw new LedgerException($"Unknown ledger row {cashId}");

            // A row that already has a reversal is not reversed again, so repeated calls are
            // harmless.
            var reversed = await s.CountAsync("SELECT COUNT(*) FROM cash_ledger WHERE reverses_id = @id", ("id", cashId)).ConfigureAwait(false);
            if (reversed > 0) return;

            // A flow kind keeps its kind, so EquitiesAsync still counts the reversal among the
            // flows. Any other kind becomes "reversal". The reversal is dated now, not at the
            // original movement.
            await s.ExecuteAsync(
                "INSERT INTO cash_ledger (id, account_id, currency, amount, kind, reverses_id, note, occurred_at, " +
                "created_at, strategy) VALUES (@id, @a, @c, @m, @k, @r, @n, @at, @at, @s)",
                cancellationToken,
                ("id", Ids.NewId(clock)), ("a", row.accountId), ("c", row.currency), ("m", -row.amount),
                ("k", LedgerKinds.IsFlow(row.kind) ? row.kind : "reversal"), ("r", cashId), ("n", note),
                ("at", clock.UtcNow), ("s", row.strategy)).ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <summary>
    /// Records the latest price an instrument was seen at on every position that holds it.
    /// </summary>
    public Task MarkAsync(Guid instrumentId, decimal price, CancellationToken cancellationToken)
    {
        // This touches every account and strategy holding the instrument. Flat positions have no
        // row, so they are not marked.
        return db.WriteAsync(s => s.ExecuteAsync(
                "UPDATE positions SET last_price = @p, updated_at = @now WHERE instrument_id = @i",
                cancellationToken, ("p", price), ("now", clock.UtcNow), ("i", instrumentId)), cancellationToken);
    }

    /// <summary>
    /// A null stop clears it. Without a matching position the update changes no row.
    /// </summary>
    public Task SetStopAsync(Guid accountId, Guid instrumentId, string strategy, decimal? stop, CancellationToken cancellationToken)
    {
        return db.WriteAsync(s => s.ExecuteAsync(
                "UPDATE positions SET stop_price = @p, updated_at = @now WHERE account_id = @a AND instrument_id = @i AND strategy = @s",
                cancellationToken, ("p", stop), ("now", clock.UtcNow), ("a", accountId), ("i", instrumentId), ("s", strategy)), cancellationToken);
    }

    /// <summary>
    /// The open positions of an account, or of every account when <paramref name="accountId"/> is null.
    /// </summary>
    public Task<IReadOnlyList<LedgerPosition>> PositionsAsync(Guid? accountId = null, CancellationToken cancellationToken = default)
    {
        // The account filter is added to the SQL only when given. Rows come back ordered by open
        // time, then by id.
        return db.ReadAsync<IReadOnlyList<LedgerPosition>>(async s =>
        {
            var rows = await s.QueryAsync(
                "SELECT account_id, instrument_id, strategy, quantity, average_price, last_price, stop_price, opened_at " +
                "FROM positions" + (accountId is null ? "" : " WHERE account_id = @a") + " ORDER BY opened_at, id",
                ReadPosition,
                accountId is null ? Array.Empty<(string, object?)>() : [("a", accountId!.Value)]).ConfigureAwait(false);

            // Rows without a positive quantity are dropped in memory, after the query.
            return rows.Where(p => p.Quantity > 0m).ToList();
        }, cancellationToken);
    }

    /// <summary>
    /// Returns null when the strategy has no row for the instrument.
    /// </summary>
    public Task<LedgerPosition?> PositionAsync(Guid accountId, Guid instrumentId, string strategy, CancellationToken cancellationToken)
        => db.ReadAsync(s => PositionAsync(s, accountId, instrumentId, strategy), cancellationToken);

    /// <summary>
    /// The equity of every strategy book of every account: the cash in the account's base
    /// currency, the value of its open positions, and the part of the cash that came in as
    /// external flows. The strategies of an account are every one it has a movement or a
    /// position in.
    /// </summary>
    public Task<IReadOnlyList<LedgerEquity>> EquitiesAsync(CancellationToken cancellationToken)
    {
        // All accounts, cash rows and positions are read in three queries and grouped in memory.
        return db.ReadAsync(async s =>
        {
            var accounts = await s.QueryAsync("SELECT id, base_currency FROM accounts",
                r => (id: r.Id("id"), baseCurrency: r.Text("base_currency"))).ConfigureAwait(false);
            // Cash rows without a strategy belong to no book and are left out.
            var cash = await s.QueryAsync("SELECT account_id, strategy, currency, kind, amount FROM cash_ledger " +
                                          "WHERE strategy IS NOT NULL",
                r => (account: r.Id("account_id"), strategy: r.Text("strategy"), currency: r.Text("currency"),
                    kind: r.Text("kind"), amount: r.Money("amount"))).ConfigureAwait(false);
            var positions = (await s.QueryAsync(
                "SELECT account_id, instrument_id, strategy, quantity, average_price, last_price, stop_price, opened_at FROM positions",
                ReadPosition).ConfigureAwait(false)).Where(p => p.Quantity > 0m).ToList();

            var equities = new List<LedgerEquity>();
            foreach (var account in accounts)
            {
                // A strategy counts once however often it appears. Books come back in ordinal
                // order of their names.
                var books = cash.Where(c => c.account == account.id).Select(c => c.strategy)
                    .Concat(positions.Where(p => p.AccountId == account.id).Select(p => p.Strategy))
                    .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal);

                foreach (var strategy in books)
                {
                    // Only cash in the account's base currency is summed. Rows in other currencies
                    // still create a book but add nothing to it.
                    var movements = cash
                        .Where(c => c.account == account.id && c.strategy == strategy && c.currency == account.baseCurrency)
                        .ToList();

                    // Cash is the sum of the base-currency rows. Position value adds each
                    // position's Value rounded by DbValues.Money. Flows are the base-currency rows
                    // whose kind LedgerKinds.IsFlow accepts.
                    equities.Add(new LedgerEquity(
                        account.id,
                        strategy,
                        account.baseCurrency,
                        movements.Sum(r => r.amount),
                        positions
                            .Where(p => p.AccountId == account.id && p.Strategy == strategy)
                            .Sum(p => DbValues.Money(p.Value)),
                        movements.Where(r => LedgerKinds.IsFlow(r.kind)).Sum(r => r.amount)));
                }
            }

            return (IReadOnlyList<LedgerEquity>)equities;
        }, cancellationToken);
    }

    public Task<decimal> QuantityAtAsync(Guid accountId, Guid instrumentId, string strategy, DateTimeOffset at, CancellationToken cancellationToken)
        => db.ReadAsync(async s =>
        {
            // This throws for an unknown instrument. A null base currency means no fee is treated
            // as in kind.
            var (baseCurrency, _) = await CurrenciesAsync(s, instrumentId).ConfigureAwait(false);

            // Only fills strictly before the given time count. A fill stamped exactly at that time
            // is left out.
            var movements = await s.QueryAsync(
                "SELECT side, quantity, fee, fee_currency FROM fills WHERE account_id = @a AND instrument_id = @i AND strategy = @s AND executed_at < @at",
                r => (side: Wire.Side(r.Text("side")), quantity: r.Money("quantity"), fee: r.Money("fee"), feeCurrency: r.Text("fee_currency")),
                ("a", accountId), ("i", instrumentId), ("s", strategy), ("at", at)).ConfigureAwait(false);

            // Fills are never rewritten by ApplySplitAsync, so this sum is in the units the fills
            // were made in. A buy of 10 with a base fee of 0.1 gives 9.9, and a sale of 4 with the
            // same fee gives −4.1, so the total is 5.8.
            return movements.Sum(r =>
            {
                // A fee in the base currency is kept out of what a buy books and is out of what
                // a sale shrinks.
                var inKind = baseCurrency is not null && r.feeCurrency == baseCurrency ? r.fee : 0m;
                return r.side == OrderSide.Buy ? r.quantity - inKind : -(r.quantity + inKind);
            });
        }, cancellationToken);

    public Task<IReadOnlyList<(Guid lotId, decimal remaining, decimal price)>> OpenLotsAsync(Guid accountId, Guid instrumentId, string strategy, CancellationToken cancellationToken)
        => db.ReadAsync(s => OpenLotsAsync(s, accountId, instrumentId, strategy), cancellationToken);

    private async Task<IReadOnlyList<(Guid lotId, decimal remaining, decimal price)>> OpenLotsAsync(
        DbSession s, Guid accountId, Guid instrumentId, string strategy)
    {
        // Rows are ordered by creation time, then by id. Re-based lots keep their old date, so
        // they keep their place in this order.
        var rows = await s.QueryAsync(
            "SELECT id, quantity, price, closes_id, created_at FROM lots WHERE account_id = @a AND instrument_id = @i AND strategy = @s ORDER BY created_at, id",
            r => (id: r.Id("id"), quantity: r.Money("quantity"), price: r.Money("price"), closes: r.IdOrNull("closes_id")),
            ("a", accountId), ("i", instrumentId), ("s", strategy)).ConfigureAwait(false);

        // Opening rows have no closes_id and a positive quantity. Each one's remainder nets all
        // rows that close it, so a lot of 10 consumed by −4 and −3 leaves 3. Remainders at or
        // below Dust are dropped.
        var lots = rows
            .Where(r => r.closes is null && r.quantity > 0m)
            .Select(r => (lotId: r.id, remaining: r.quantity + rows.Where(c => c.closes == r.id).Sum(c => c.quantity), price: r.price))
            .Where(l => l.remaining > Dust)
            .ToList();

        // LIFO reverses the oldest-first list. Any other method keeps oldest first.
        if (LotMethod == LotMethod.Lifo)
            lots.Reverse();

        return lots;
    }

    /// <summary>
    /// One negative row is written for each lot used, tied to the sale's fill and carrying the sale
    /// price. Selling 7 against lots of 5 and 8 writes −5 and then −2.
    /// </summary>
    private async Task ConsumeLotsAsync(DbSession s, Guid accountId, Guid instrumentId, string strategy, Guid fillId,
        decimal quantity, decimal price, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var left = quantity;
        var lots = await OpenLotsAsync(s, accountId, instrumentId, strategy).ConfigureAwait(false);

        foreach (var (lotId, remaining, _) in lots)
        {
            // The walk stops once what is left falls to Dust or below, so a rounding remainder
            // never touches another lot.
            if (left <= Dust) break;
            var take = Math.Min(left, remaining);

            await s.ExecuteAsync(
                "INSERT INTO lots (id, account_id, instrument_id, fill_id, strategy, quantity, price, created_at, closes_id) " +
                "VALUES (@id, @a, @i, @f, @s, @q, @p, @now, @c)",
                cancellationToken,
                ("id", Ids.NewId(clock)), ("a", accountId), ("i", instrumentId), ("f", fillId), ("s", strategy),
                ("q", -take), ("p", price), ("now", now), ("c", lotId)).ConfigureAwait(false);

            left -= take;
        }
    }

    /// <summary>
    /// Positive amounts are money in and negative amounts money out. The strategy may be null.
    /// </summary>
    private async Task AddCashAsync(DbSession s, Guid accountId, string? strategy, string currency, decimal amount, string kind,
        Guid? fillId, string? note, DateTimeOffset at, CancellationToken cancellationToken)
    {
        // A zero amount writes no row, for example a fill at a zero price or a zero dividend.
        if (amount == 0m) return;

        await s.ExecuteAsync(
            "INSERT INTO cash_ledger (id, account_id, currency, amount, kind, fill_id, note, occurred_at, created_at, " +
            "strategy) VALUES (@id, @a, @c, @m, @k, @f, @n, @at, @now, @s)",
            cancellationToken,
            ("id", Ids.NewId(clock)), ("a", accountId), ("c", currency), ("m", amount), ("k", kind),
            ("f", fillId), ("n", note), ("at", at), ("now", clock.UtcNow), ("s", strategy)).ConfigureAwait(false);
    }

    private async Task SavePositionAsync(DbSession s, Guid accountId, Guid instrumentId, string strategy,
        decimal quantity, decimal average, decimal lastPrice, DateTimeOffset openedAt, CancellationToken cancellationToken)
    {
        var now = clock.UtcNow;

        // A zero quantity removes the row, which is how a flat position disappears from every
        // read.
        if (quantity == 0m)
        {
            await s.ExecuteAsync(
                "DELETE FROM positions WHERE account_id = @a AND instrument_id = @i AND strategy = @s",
                cancellationToken, ("a", accountId), ("i", instrumentId), ("s", strategy)).ConfigureAwait(false);
            return;
        }

        // The update sets no stop price and no open time, so an existing stop and the first open
        // time survive later fills.
        var affected = await s.ExecuteAsync(
            "UPDATE positions SET quantity = @q, average_price = @p, last_price = @l, updated_at = @now " +
            "WHERE account_id = @a AND instrument_id = @i AND strategy = @s",
            cancellationToken,
            ("q", quantity), ("p", average), ("l", lastPrice), ("now", now),
            ("a", accountId), ("i", instrumentId), ("s", strategy)).ConfigureAwait(false);

        // No row was updated, so the position is new. It is inserted with the open time given and
        // no stop.
        if (affected == 0)
        {
            await s.ExecuteAsync(
                "INSERT INTO positions (id, account_id, instrument_id, strategy, quantity, average_price, last_price, opened_at, created_at, updated_at) " +
                "VALUES (@id, @a, @i, @s, @q, @p, @l, @o, @now, @now)",
                cancellationToken,
                ("id", Ids.NewId(clock)), ("a", accountId), ("i", instrumentId), ("s", strategy),
                ("q", quantity), ("p", average), ("l", lastPrice), ("o", openedAt), ("now", now)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The trade starts open, dated at the fill's execution time, with all totals at zero.
    /// AddToTradeAsync then adds the fill's figures.
    /// </summary>
    private async Task<Guid> StartTradeAsync(DbSession s, LedgerFill fill, CancellationToken cancellationToken)
    {
        var id = Ids.NewId(clock);
        await s.ExecuteAsync(
            "INSERT INTO trades (id, account_id, instrument_id, strategy, status, opened_at, bought_quantity, " +
            "bought_value, sold_quantity, sold_value, fees, realized, created_at, updated_at) " +
            "VALUES (@id, @a, @i, @s, 'open', @at, 0, 0, 0, 0, 0, 0, @now, @now)",
            cancellationToken,
            ("id", id), ("a", fill.AccountId), ("i", fill.InstrumentId), ("s", fill.Strategy),
            ("at", fill.ExecutedAt), ("now", clock.UtcNow)).ConfigureAwait(false);
        return id;
    }

    /// <summary>
    /// Reads the current totals and writes each one back with the given delta added. Zero deltas
    /// leave a total as it is.
    /// </summary>
    private async Task AddToTradeAsync(DbSession s, Guid trade, decimal bought, decimal boughtValue, decimal sold, decimal soldValue,
        decimal fees, decimal realized, CancellationToken cancellationToken)
    {
        var current = await s.FirstOrDefaultAsync(
            "SELECT bought_quantity, bought_value, sold_quantity, sold_value, fees, realized FROM trades WHERE id = @id",
            r => (bq: r.Money("bought_quantity"), bv: r.Money("bought_value"), sq: r.Money("sold_quantity"),
                sv: r.Money("sold_value"), fees: r.Money("fees"), realized: r.Money("realized")),
            ("id", trade)).ConfigureAwait(false);

        await s.ExecuteAsync(
            "UPDATE trades SET bought_quantity = @bq, bought_value = @bv, sold_quantity = @sq, sold_value = @sv, " +
            "fees = @f, realized = @r, updated_at = @now WHERE id = @id",
            cancellationToken,
            ("bq", current.bq + bought), ("bv", current.bv + boughtValue), ("sq", current.sq + sold), ("sv", current.sv + soldValue),
            ("f", current.fees + fees), ("r", current.realized + realized), ("now", clock.UtcNow), ("id", trade)).ConfigureAwait(false);
    }

    /// <summary>
    /// An empty id is mapped to null, meaning the strategy has no open trade in the instrument.
    /// </summary>
    private static async Task<Guid?> OpenTradeAsync(DbSession s, Guid accountId, Guid instrumentId, string strategy)
    {
        var id = await s.FirstOrDefaultAsync(
            "SELECT id FROM trades WHERE account_id = @a AND instrument_id = @i AND strategy = @s AND status = 'open'",
            r => r.Id("id"), ("a", accountId), ("i", instrumentId), ("s", strategy)).ConfigureAwait(false);
        return id == Guid.Empty ? null : id;
    }

    /// <summary>
    /// This is the session form, so callers inside a write read the position through the same
    /// session.
    /// </summary>
    private static Task<LedgerPosition?> PositionAsync(DbSession s, Guid accountId, Guid instrumentId, string strategy)
        => s.FirstOrDefaultAsync(
            "SELECT account_id, instrument_id, strategy, quantity, average_price, last_price, stop_price, opened_at " +
            "FROM positions WHERE account_id = @a AND instrument_id = @i AND strategy = @s",
            ReadPosition, ("a", accountId), ("i", instrumentId), ("s", strategy));

    private static async Task<(string? baseCurrency, string quoteCurrency)> CurrenciesAsync(DbSession s, Guid instrumentId)
    {
        var row = await s.FirstOrDefaultAsync(
            "SELECT symbol, base_currency, quote_currency FROM instruments WHERE id = @i",
            r => (symbol: r.Text("symbol"), baseCurrency: r.TextOrNull("base_currency"), quoteCurrency: r.Text("quote_currency")),
            ("i", instrumentId)).ConfigureAwait(false);

        // A null quote currency is taken as "no such instrument" and throws.
        if (row.quoteCurrency is null)
            throw new LedgerException($"Unknown instrument {instrumentId}");

        // Without a stored base currency, the part of the symbol before the first dash is used:
        // "BTC-USD" gives "BTC". A symbol without a dash gives null.
        return (row.baseCurrency ?? (row.symbol.Contains('-') ? row.symbol.Split('-')[0] : null), row.quoteCurrency);
    }

    /// <summary>
    /// Maps a positions row. The last and stop prices may be null.
    /// </summary>
    private static LedgerPosition ReadPosition(DbRow r)
        => new(
            r.Id("account_id"),
            r.Id("instrument_id"),
            r.Text("strategy"),
            r.Money("quantity"),
            r.Money("average_price"),
            r.MoneyOrNull("last_price"),
            r.MoneyOrNull("stop_price"),
            r.Moment("opened_at"));
}
