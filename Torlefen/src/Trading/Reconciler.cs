/*
 * Compares the local ledger with the broker's view of one account and keeps each account's mode,
 * "normal" or "prudent", in the account_status table. ReconcileAsync runs CompareAsync, passes
 * what it finds to HealAsync, compares again, drops the differences the user has excluded, and
 * hands the result to RecordAsync. RecordAsync moves the account into prudence, or back out if the
 * difference clears within the grace window. CheckKeyAsync separately forces prudence while the
 * broker key can withdraw, marking it with KeyReason so the other paths leave that state alone.
 * ResolveAsync is the user's exit: it re-runs reconciliation, then adjusts the ledger to the
 * account or excludes the leftover differences, and returns the account to normal.
 */
using System.Data.Common;
using System.Text.Json;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;

namespace Torlefen.Trading;

/// <summary>
/// Prudent mode and reconciliation (§19.7/§19.9/§19.10). It compares the ledger with what the broker
/// says in four places — orders, positions, cash and protection — and heals what it can on its own:
/// an own order that is there but not recorded, a pending split, missing stop coverage.
/// Whatever is left different holds the account until somebody chooses how to resolve it.
/// </summary>
public sealed class Reconciler(Database db, IClock clock, Ledger ledger)
{
    /// <summary>
    /// Serves three roles: the mode_reason written by the key check, the notification kind, and the
    /// column name read in StateAsync. While it is the mode reason, RecordAsync never lifts
    /// prudence automatically and ResolveAsync refuses to act.
    /// </summary>
    public const string KeyReason = "key_can_withdraw";

    /// <summary>
    /// Measured from mode_since, the moment prudence began. If a difference clears within this
    /// window, RecordAsync returns to normal on its own; after it, the account stays prudent until
    /// ResolveAsync.
    /// </summary>
    public TimeSpan Grace { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>The cash in hand may sit slightly below the ledger: our own movements have not been settled yet.</summary>
    public decimal CashTolerance { get; init; } = 0.01m;

    /// <summary>
    /// The outcome is one of "unreachable", "different", "healed" or "clean". A BrokerException
    /// thrown while comparing or healing records only "unreachable" and leaves the stored mode
    /// unchanged.
    /// </summary>
    public async Task<ReconcileReport> ReconcileAsync(OrderManager manager, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manager);
        var account = manager.Account;
        // Read before any comparison so RecordAsync can decide transitions against the previous
        // mode and keep the existing excluded fingerprints.
        var state = await StateAsync(account.AccountId, cancellationToken).ConfigureAwait(false);
        var healed = new List<string>();
        List<AccountDifference> differences;
        try
        {
            differences = await CompareAsync(manager, cancellationToken).ConfigureAwait(false);

            // Heal and measure again: a difference resolved here is the same as one that was never there.
            if (differences.Count > 0)
            {
                healed.AddRange(await HealAsync(manager, differences, cancellationToken).ConfigureAwait(false));
                // Healed collects both HealAsync's own notes and every fingerprint that vanished
                // between the two passes. Example: first pass {A, B}, second pass {B}; A counts as
                // healed even if HealAsync did not name it, and B stays a difference.
                var before = differences.Select(d => d.Fingerprint).ToHashSet(StringComparer.Ordinal);
                differences = await CompareAsync(manager, cancellationToken).ConfigureAwait(false);
                healed.AddRange(before.Except(differences.Select(d => d.Fingerprint), StringComparer.Ordinal));
            }
        }
        catch (BrokerException exception)
        {
            // The broker message is passed on; RecordUnreachableAsync redacts it before it reaches
            // the diary.
            await RecordUnreachableAsync(account, state, exception.Message, cancellationToken).ConfigureAwait(false);
            return new ReconcileReport(account.AccountId, "unreachable", [], [], state.Mode);
        }

        // Exclusions apply only after healing, so HealAsync still acts on excluded differences,
        // but those differences are never reported, stored or able to push the account into
        // prudence.
        var excluded = state.Excluded.ToHashSet(StringComparer.Ordinal);
        differences = [.. differences.Where(d => !excluded.Contains(d.Fingerprint))];
        // Any remaining difference outranks healing: a pass that healed one thing but still has
        // another is "different".
        var outcome = differences.Count > 0 ? "different" : healed.Count > 0 ? "healed" : "clean";
        var mode = await RecordAsync(account, state, outcome, differences, healed, cancellationToken).ConfigureAwait(false);
        return new ReconcileReport(account.AccountId, outcome, differences, healed, mode);
    }

    /// <summary>
    /// Returns null and writes nothing when the broker cannot be asked. Otherwise it stores both
    /// permission flags and the check time, then enters or leaves key prudence in the same write.
    /// </summary>
    public async Task<KeyPermissions?> CheckKeyAsync(OrderManager manager, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manager);
        var account = manager.Account;
        KeyPermissions permissions;
        try
        {
            permissions = await manager.Broker.GetKeyPermissionsAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (BrokerException)
        {
            return null;
        }

        var now = clock.UtcNow;
        // Read before the write so the transitions below can tell a first detection from a
        // repeated one, and can tell whether key prudence is in force.
        var previous = await StateAsync(account.AccountId, cancellationToken).ConfigureAwait(false);
        await db.WriteAsync(async s =>
        {
            await EnsureStatusAsync(s, account.AccountId, now, cancellationToken).ConfigureAwait(false);
            await s.ExecuteAsync(
                "UPDATE account_status SET key_can_trade = @t, key_can_withdraw = @w, key_checked_at = @now, " +
                "updated_at = @now WHERE account_id = @a", cancellationToken,
                ("t", permissions.CanTrade), ("w", permissions.CanWithdraw), ("now", now), ("a", account.AccountId)).ConfigureAwait(false);

            if (permissions.CanWithdraw)
            {
                // A key that may withdraw must never be left in hand: enter prudence, and ask for another key.
                var difference = new AccountDifference(
                    "key", account.Name, 0, 1,
                    $"La chiave del conto {account.Name} permette i prelievi: non la uso per nuovi acquisti.");
                // Replaces the current differences with the single key difference but keeps the
                // excluded fingerprints. mode_since is reset on every check that still sees
                // withdrawal.
                await s.ExecuteAsync(
                    "UPDATE account_status SET mode = @m, mode_since = @now, mode_reason = @r, differences = @d, " +
                    "updated_at = @now WHERE account_id = @a", cancellationToken,
                    ("m", "prudent"), ("now", now), ("r", KeyReason), ("d", Stored([difference], previous.Excluded)),
                    ("a", account.AccountId)).ConfigureAwait(false);
                // Notifies only on the transition into key prudence, so repeated checks with the
                // same key stay silent.
                if (previous.ModeReason != KeyReason)
                {
                    await Diary.NotifyAsync(s, clock, KeyReason,
                        $"La chiave del conto {account.Name} permette i prelievi. Non faccio nuovi acquisti su quel conto: sostituiscila con una chiave senza prelievo.",
                        cancellationToken).ConfigureAwait(false);
                }
            }
            else if (previous.ModeReason == KeyReason)
            {
                // The key is no longer withdrawal-capable: prudence can lift like any other.
                await s.ExecuteAsync(
                    "UPDATE account_status SET mode = @m, mode_since = @now, mode_reason = NULL, differences = @d, " +
                    "updated_at = @now WHERE account_id = @a", cancellationToken,
                    ("m", "normal"), ("now", now), ("d", Stored([], previous.Excluded)), ("a", account.AccountId)).ConfigureAwait(false);
                // Leaving key prudence returns straight to normal and clears current differences,
                // without going through ResolveAsync. Prudence held for any other reason is
                // untouched by this branch.
                await Diary.WriteAsync(s, clock, "Sistema", "account_normal",
                    $"La nuova chiave del conto {account.Name} non permette i prelievi: il conto torna normale.",
                    observations: null, cancellationToken).ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);

        return permissions;
    }

    /// <summary>The user's way out of prudent mode (§19.9): align with the account, or leave what does not belong to us outside.</summary>
    public async Task ResolveAsync(OrderManager manager, ReconcileChoice choice, string by, CancellationToken cancellationToken)
    {
        // Key prudence is refused here; it lifts only when CheckKeyAsync sees a key that cannot
        // withdraw.
        ArgumentNullException.ThrowIfNull(manager);
        var account = manager.Account;
        if ((await StateAsync(account.AccountId, cancellationToken).ConfigureAwait(false)).ModeReason == KeyReason)
        {
            throw new InvalidOperationException("A key that may withdraw is replaced, not aligned.");
        }

        // Re-measure first, so what is resolved is what is there now.
        await ReconcileAsync(manager, cancellationToken).ConfigureAwait(false);
        // After the fresh pass the account may already be normal, for example when a difference
        // cleared within the grace window. In that case there is nothing to resolve and the method
        // returns without writing. If the broker was unreachable, the differences stored by
        // earlier passes are the ones resolved.
        var state = await StateAsync(account.AccountId, cancellationToken).ConfigureAwait(false);
        if (state.Mode != "prudent" || state.ModeReason == KeyReason)
        {
            return;
        }

        // A copy, so new fingerprints can be appended; duplicates are removed when the list is
        // written.
        var excluded = state.Excluded.ToList();
        if (choice == ReconcileChoice.AlignWithAccount)
        {
            foreach (var difference in state.Differences)
            {
                // Differences AlignAsync cannot act on, such as order, stop or ledger kinds, are
                // excluded instead. Later passes filter any difference with the same fingerprint
                // out in ReconcileAsync.
                if (!await AlignAsync(account, difference, cancellationToken).ConfigureAwait(false))
                {
                    excluded.Add(difference.Fingerprint);
                }
            }
        }
        else
        {
            excluded.AddRange(state.Differences.Select(d => d.Fingerprint));
        }

        var now = clock.UtcNow;
        var outcome = choice == ReconcileChoice.AlignWithAccount ? "user_aligned" : "user_excluded";
        await db.WriteAsync(async s =>
        {
            await EnsureStatusAsync(s, account.AccountId, now, cancellationToken).ConfigureAwait(false);
            // Mode goes to normal whatever was chosen, current differences are cleared, and
            // mode_since restarts.
            await s.ExecuteAsync(
                "UPDATE account_status SET mode = @m, mode_since = @now, mode_reason = NULL, differences = @d, " +
                "last_outcome = @o, updated_at = @now WHERE account_id = @a", cancellationToken,
                ("m", "normal"), ("now", now), ("d", Stored([], excluded.Distinct(StringComparer.Ordinal).ToList())),
                ("o", outcome), ("a", account.AccountId)).ConfigureAwait(false);
            // The history row keeps who chose and the differences as they stood before alignment.
            await s.ExecuteAsync(
                "INSERT INTO reconciliations (id, account_id, outcome, details, occurred_at, created_at) VALUES (@id, @a, @o, @d, @now, @now)",
                cancellationToken, ("id", Ids.NewId(clock)), ("a", account.AccountId), ("o", outcome),
                ("d", new DbJson(JsonSerializer.Serialize(new { by, differences = state.Differences }))), ("now", now)).ConfigureAwait(false);
            var story = choice == ReconcileChoice.AlignWithAccount
                ? "ho allineato il registro al conto"
                : "ho lasciato fuori dal registro ciò che non è mio";
            await Diary.WriteAsync(s, clock, "Sistema", "account_resolved",
                $"Conto {account.Name}: {story}, come hai scelto. Il conto torna normale.",
                observations: null, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Always yields a state: a missing row becomes AccountState.Initial. The differences column
    /// holds both the current and the excluded lists as the one JSON document written by Stored.
    /// </summary>
    public Task<AccountState> StateAsync(Guid accountId, CancellationToken cancellationToken) =>
        db.ReadAsync(async s =>
        {
            var row = await s.FirstOrDefaultAsync(
                "SELECT mode, mode_since, mode_reason, differences, last_reconciled_at, last_outcome, key_can_trade, key_can_withdraw, key_checked_at FROM account_status WHERE account_id = @a",
                r =>
                {
                    // A null column gives empty current and excluded lists.
                    var stored = r.IsNull("differences") ? null : JsonSerializer.Deserialize<StoredDifferences>(r.Json("differences").Text);
                    return new AccountState(
                        accountId, r.Text("mode"), r.MomentOrNull("mode_since"), r.TextOrNull("mode_reason"),
                        stored?.Current ?? [], stored?.Excluded ?? [], r.MomentOrNull("last_reconciled_at"), r.TextOrNull("last_outcome"),
                        r.IsNull("key_can_trade") ? null : r.Bool("key_can_trade"), r.IsNull(KeyReason) ? null : r.Bool(KeyReason), r.MomentOrNull("key_checked_at"));
                }, ("a", accountId)).ConfigureAwait(false);
            return row ?? AccountState.Initial(accountId);
        }, cancellationToken);

    /// <summary>The whole comparison, without acting: what is there is different from what we expect.</summary>
    public async Task<List<AccountDifference>> CompareAsync(OrderManager manager, CancellationToken cancellationToken)
    {
        // Ledger and account are only read here; no differences are healed or recorded.
        ArgumentNullException.ThrowIfNull(manager);
        var account = manager.Account;
        // Ledger self-checks run first and in every environment.
        var differences = await CoherenceAsync(account, cancellationToken).ConfigureAwait(false);

        var positions = await ledger.PositionsAsync(account.AccountId, cancellationToken).ConfigureAwait(false);
        var instruments = new Dictionary<Guid, Instrument>();
        // Positions whose instrument cannot be found are skipped by both the stop-coverage and the
        // position checks.
        foreach (var id in positions.Select(p => p.InstrumentId).Distinct())
        {
            var instrument = await manager.FindInstrumentAsync(id, cancellationToken).ConfigureAwait(false);
            if (instrument is not null)
            {
                instruments[id] = instrument;
            }
        }

        var open = await manager.Broker.GetOpenOrdersAsync(cancellationToken).ConfigureAwait(false);
        // Only orders whose client id marks them as this installation's are kept; other orders on
        // the account play no part in the order or stop checks.
        var ours = open.Where(o => ClientOrderIds.IsOurs(o.ClientOrderId, manager.InstallationCode)).ToList();

        differences.AddRange(await StopCoverageAsync(manager, positions, instruments, ours, cancellationToken).ConfigureAwait(false));
        // In simulation only ledger coherence and stop coverage count; broker positions, orders
        // and cash are not compared.
        if (account.Environment == "simulation")
        {
            return differences;
        }

        var held = await manager.Broker.GetPositionsAsync(cancellationToken).ConfigureAwait(false);
        foreach (var group in positions.GroupBy(p => p.InstrumentId))
        {
            if (!instruments.TryGetValue(group.Key, out var instrument))
            {
                continue;
            }

            var expected = group.Sum(p => p.Quantity);
            // Broker holdings are matched by symbol and summed over every entry with that symbol.
            var actual = held.Where(h => h.Symbol == instrument.Symbol).Sum(h => h.Quantity);
            // The tolerance is one lot, with a floor of 1e-8 when the lot is zero. Example: ledger
            // 10, lot 1, broker 9.5 gives no difference, since 9.5 is not below 9; broker 8.9
            // gives one. A surplus on the account is never flagged.
            var tolerance = Math.Max(OrderRules.LotOf(instrument.Spec), 0.00000001m);
            if (actual < expected - tolerance) // the account has less than the ledger grants it
            {
                differences.Add(new AccountDifference(
                    "position", instrument.Symbol, expected, actual,
                    $"{instrument.Symbol}: il registro dice {Format.Quantity(expected)}, sul conto ce ne sono {Format.Quantity(actual)}.")
                { InstrumentId = instrument.Id });
            }
        }

        var orders = await manager.OpenOrdersAsync(cancellationToken).ConfigureAwait(false);
        var knownIds = orders.Select(k => k.ClientOrderId).ToHashSet(StringComparer.Ordinal);
        // Ledger 0 against broker remaining marks one of our orders that the manager does not
        // know; HealAsync selects exactly this shape to adopt.
        foreach (var order in ours.Where(o => !knownIds.Contains(o.ClientOrderId)))
        {
            differences.Add(new AccountDifference(
                "order", order.ClientOrderId, 0, order.Remaining, $"Sul conto c'è un mio ordine aperto che non conosco: {order.ClientOrderId} ({order.Symbol})."));
        }

        var openIds = ours.Select(o => o.ClientOrderId).ToHashSet(StringComparer.Ordinal);
        // Ledger 1 against broker 0 marks an order the manager believes open but the broker no
        // longer lists.
        foreach (var known in orders.Where(k => !openIds.Contains(k.ClientOrderId)))
        {
            differences.Add(new AccountDifference(
                "order", known.ClientOrderId, 1, 0, $"Credo aperto l'ordine {known.ClientOrderId}, ma il conto non lo ha.")
            { InstrumentId = known.InstrumentId });
        }

        // Cash is compared only for "live"; any other non-simulation environment checks positions
        // and orders but not cash.
        if (account.Environment == "live")
        {
            var accountSnapshot = await manager.Broker.GetAccountAsync(cancellationToken).ConfigureAwait(false);
            // A currency missing from the broker snapshot counts as zero cash.
            var cash = accountSnapshot.Cash.TryGetValue(account.Currency, out var available) ? available : 0m;
            // Expected cash is the sum over every strategy sleeve of this account.
            var expectedCash = (await ledger.EquitiesAsync(cancellationToken).ConfigureAwait(false))
                .Where(e => e.AccountId == account.AccountId).Sum(e => e.Cash);
            // Only a shortfall beyond the tolerance counts. Example: ledger 100 with tolerance
            // 0.01; broker 99.995 passes, broker 99.98 is a difference.
            if (cash < expectedCash - CashTolerance)
            {
                differences.Add(new AccountDifference(
                    "cash", account.Currency, expectedCash, cash,
                    $"Liquidità: il registro mi attribuisce {Format.Quantity(expectedCash)} {account.Currency}, sul conto ce ne sono {Format.Quantity(cash)}."));
            }
        }

        return differences;
    }

    /// <summary>
    /// Checks the ledger against itself: each position row must equal the sum of its open lots, no
    /// position may be negative beyond dust, and no sleeve's cash may be negative beyond the cash
    /// tolerance.
    /// </summary>
    private async Task<List<AccountDifference>> CoherenceAsync(AccountContext account, CancellationToken cancellationToken)
    {
        var differences = new List<AccountDifference>();
        var rows = await db.ReadAsync(s => s.QueryAsync(
            "SELECT instrument_id, strategy, quantity FROM positions WHERE account_id = @a",
            r => (r.Id("instrument_id"), r.Text("strategy"), r.Money("quantity")), ("a", account.AccountId)), cancellationToken).ConfigureAwait(false);
        foreach (var (instrumentId, strategy, quantity) in rows)
        {
            var fromLots = (await ledger.OpenLotsAsync(account.AccountId, instrumentId, strategy, cancellationToken).ConfigureAwait(false)).Sum(l => l.remaining);
            // Two independent failures: a position below minus dust, or a position and lot total
            // differing by more than 1e-9.
            if (quantity < -Ledger.Dust || Math.Abs(fromLots - quantity) > 0.000000001m)
            {
                differences.Add(new AccountDifference(
                    "ledger", $"{strategy}:{instrumentId}", quantity, fromLots,
                    $"Il registro non torna con sé stesso ({strategy}): posizione {Format.Quantity(quantity)}, lotti {Format.Quantity(fromLots)}.")
                { InstrumentId = instrumentId });
            }
        }

        var equities = await ledger.EquitiesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var e in equities.Where(e => e.AccountId == account.AccountId && e.Cash < -CashTolerance))
        {
            differences.Add(new AccountDifference(
                "ledger", $"{e.Strategy}:cash", e.Cash, 0,
                $"La liquidità di {e.Strategy} nel registro è negativa: {Format.Quantity(e.Cash)} {e.Currency}."));
        }

        return differences;
    }

    /// <summary>
    /// For each long ledger position whose instrument the manager is not currently working,
    /// compares the sell-stop quantity the manager wants with the remaining quantity of our open
    /// sell stops on that symbol.
    /// </summary>
    private static async Task<List<AccountDifference>> StopCoverageAsync(
        OrderManager manager, IReadOnlyList<LedgerPosition> positions, Dictionary<Guid, Instrument> instruments, List<BrokerOrder> ours, CancellationToken cancellationToken)
    {
        var differences = new List<AccountDifference>();

        // Instruments the manager reports as working are skipped entirely.
        var working = (await manager.WorkingInstrumentsAsync(cancellationToken).ConfigureAwait(false)).ToHashSet();
        foreach (var group in positions.Where(p => p.Side == PositionSide.Long).GroupBy(p => p.InstrumentId))
        {
            if (working.Contains(group.Key) || !instruments.TryGetValue(group.Key, out var instrument))
            {
                continue;
            }

            // Without a MarketOpen callback the market counts as open. When it is closed, Day
            // stops are left out of the wanted quantity.
            var holding = manager.MarketOpen is null || await manager.MarketOpen(instrument, cancellationToken).ConfigureAwait(false);
            // DesiredStops is called once per ledger position, that is per strategy, and the
            // results are summed.
            var wanted = group.Sum(p => manager.DesiredStops(instrument, p.Quantity).Where(d => holding || d.TimeInForce != TimeInForce.Day).Sum(d => d.Quantity));
            var covered = ours.Where(o => o.Symbol == instrument.Symbol && o.Kind == OrderKind.Stop && o.Side == OrderSide.Sell).Sum(o => o.Remaining);
            // Only under-coverage beyond dust counts; extra stop quantity is never flagged.
            if (covered < wanted - Ledger.Dust)
            {
                differences.Add(new AccountDifference(
                    "stop", instrument.Symbol, wanted, covered,
                    $"{instrument.Symbol}: gli stop coprono {Format.Quantity(covered)} su {Format.Quantity(wanted)}.")
                { InstrumentId = instrument.Id });
            }
        }

        return differences;
    }

    /// <summary>
    /// The returned notes cover only adopted orders and applied splits. Stop healing adds no note;
    /// its effect shows up through the fingerprint comparison in ReconcileAsync.
    /// </summary>
    private static async Task<List<string>> HealAsync(OrderManager manager, List<AccountDifference> differences, CancellationToken cancellationToken)
    {
        var notes = new List<string>();
        // The manager is refreshed before any adoption so it works from current order state.
        await manager.RefreshAsync(cancellationToken).ConfigureAwait(false);
        foreach (var difference in differences.Where(d => d is { Kind: "order", Ledger: 0 })) // an order open on the account that our records do not know
        {
            // The broker's open orders are fetched again for each unknown order, not reused from
            // the comparison.
            var open = await manager.Broker.GetOpenOrdersAsync(cancellationToken).ConfigureAwait(false);
            var order = open.FirstOrDefault(o => o.ClientOrderId == difference.Subject);
            // A note is added only when adoption reports success; otherwise the difference is left
            // for the second comparison.
            if (order is not null && await manager.AdoptOpenOrderAsync(order, cancellationToken).ConfigureAwait(false))
            {
                notes.Add($"order:{difference.Subject}");
            }
        }

        // PendingSplit is an optional callback. When it is null, position shortfalls are never
        // treated as splits, and a null result means no split is pending for that instrument.
        if (manager.PendingSplit is { } splitAt)
        {
            foreach (var difference in differences.Where(d => d is { Kind: "position", InstrumentId: not null }))
            {
                var instrument = await manager.FindInstrumentAsync(difference.InstrumentId!.Value, cancellationToken).ConfigureAwait(false);
                var split = instrument is null ? null : await splitAt(instrument, cancellationToken).ConfigureAwait(false);
                if (instrument is not null && split is not null)
                {
                    await manager.ApplySplitAsync(instrument, split, cancellationToken).ConfigureAwait(false);
                    notes.Add($"split:{instrument.Symbol}");
                }
            }
        }

        if (differences.Any(d => d.Kind == "stop"))
        {
            // One alignment call covers every stop difference at once.
            await manager.AlignStopsAsync(cancellationToken).ConfigureAwait(false);
        }

        return notes;
    }

    /// <summary>Leaves what this application owns aligned with the account: shrinks a position or removes missing cash from the ledger.</summary>
    private async Task<bool> AlignAsync(AccountContext account, AccountDifference difference, CancellationToken cancellationToken)
    {
        // Attached to every ledger adjustment this method makes.
        const string note = "Allineamento scelto dall'utente dopo la riconciliazione";
        if (difference.Kind == "position" && difference.InstrumentId is { } instrumentId)
        {
            // Shortfall is taken from the largest strategy positions first, priced at the last
            // price or else the average price. Example: A 6 and B 4 with the broker at 7 gives
            // missing 3; A drops to 3 and B is untouched.
            var missing = difference.Ledger - difference.Broker; // the account has fewer shares than the ledger
            var lots = (await ledger.PositionsAsync(account.AccountId, cancellationToken).ConfigureAwait(false))
                .Where(p => p.InstrumentId == instrumentId).OrderByDescending(p => p.Quantity).ToList();
            foreach (var lot in lots) // biggest positions first
            {
                if (missing <= 0)
                {
                    break;
                }

                var take = Math.Min(lot.Quantity, missing);
                await ledger.AdjustQuantityAsync(account.AccountId, instrumentId, lot.Strategy, -take, lot.LastPrice ?? lot.AveragePrice, note, cancellationToken).ConfigureAwait(false);
                missing -= take;
            }

            // Reports success even if the lots run out before the whole shortfall is removed.
            return true;
        }

        if (difference.Kind == "cash")
        {
            // Only sleeves with positive cash are drawn, largest first. Example: sleeves 100 and
            // 50 with the broker at 120 gives missing 30, all taken from the 100 sleeve.
            var missing = difference.Ledger - difference.Broker;
            var sleeves = (await ledger.EquitiesAsync(cancellationToken).ConfigureAwait(false))
                .Where(e => e.AccountId == account.AccountId && e.Cash > 0).OrderByDescending(e => e.Cash).ToList();
            foreach (var sleeve in sleeves)
            {
                if (missing <= 0)
                {
                    break;
                }

                var remove = Math.Min(sleeve.Cash, missing);
                await ledger.AdjustCashAsync(account.AccountId, sleeve.Strategy, -remove, account.Currency, note, cancellationToken).ConfigureAwait(false);
                missing -= remove;
            }

            return true;
        }

        // Any other kind returns false, and ResolveAsync excludes it instead.
        return false;
    }

    /// <summary>
    /// Decides the next mode from the previous state and this pass, then writes status, history and
    /// diary in one write and returns the resulting mode.
    /// </summary>
    private async Task<string> RecordAsync(AccountContext account, AccountState state, string outcome, List<AccountDifference> differences, List<string> healed, CancellationToken cancellationToken)
    {
        var now = clock.UtcNow;
        var mode = state.Mode;
        var since = state.ModeSince;
        var reason = state.ModeReason;
        var stored = state.Differences;
        string? diary = null;
        var notify = false;

        if (differences.Count > 0)
        {
            stored = differences;
            // Prudence is entered only from normal, with the first difference's kind as the
            // reason. An account already prudent keeps its reason and start time and only
            // refreshes the stored differences.
            if (mode == "normal")
            {
                mode = "prudent";
                since = now;
                reason = differences[0].Kind;
                notify = true;
                diary = $"Ho messo il conto {account.Name} in modalità prudente: {differences[0].Message} Niente nuovi acquisti finché non si chiarisce; vendite e stop proseguono.";
            }
        }
        else if (mode == "prudent" && reason != KeyReason && since is { } started && now - started < Grace)
        {
            // Example with a 15-minute grace: prudent from 10:00 and clean at 10:10 returns to
            // normal; clean at 10:20 falls through to the next branch and stays prudent.
            mode = "normal"; // cleared within the grace window: resume by itself
            since = now;
            reason = null;
            stored = [];
            diary = $"La differenza sul conto {account.Name} si è spiegata da sola: il conto torna normale.";
        }
        else if (mode == "prudent" && reason != KeyReason)
        {
            stored = []; // nothing is pending any more, but the account stays prudent until the user resolves
        }

        // With KeyReason as the reason and nothing found, mode, reason and the stored key
        // difference all stay as they were.
        await db.WriteAsync(async s =>
        {
            await EnsureStatusAsync(s, account.AccountId, now, cancellationToken).ConfigureAwait(false);
            await s.ExecuteAsync(
                "UPDATE account_status SET mode = @m, mode_since = @since, mode_reason = @r, differences = @d, " +
                "last_reconciled_at = @now, last_outcome = @o, updated_at = @now WHERE account_id = @a", cancellationToken,
                ("m", mode), ("since", since), ("r", reason), ("d", Stored(stored, state.Excluded)),
                ("now", now), ("o", outcome), ("a", account.AccountId)).ConfigureAwait(false);

            // Clean passes leave no history row; healed and different passes do.
            if (outcome != "clean")
            {
                await s.ExecuteAsync(
                    "INSERT INTO reconciliations (id, account_id, outcome, details, occurred_at, created_at) VALUES (@id, @a, @o, @d, @now, @now)",
                    cancellationToken, ("id", Ids.NewId(clock)), ("a", account.AccountId), ("o", outcome),
                    ("d", new DbJson(JsonSerializer.Serialize(new { differences, healed }))), ("now", now)).ConfigureAwait(false);
            }

            if (outcome == "healed")
            {
                await Diary.WriteAsync(s, clock, "Sistema", "reconcile_healed",
                    $"Riconciliazione del conto {account.Name}: c'era una differenza che si è spiegata da sola ({string.Join(", ", healed)}).",
                    observations: null, cancellationToken).ConfigureAwait(false);
            }

            if (diary is not null)
            {
                // A notification goes out only on entering prudence; the automatic return to
                // normal is written as an ordinary diary entry.
                if (notify)
                {
                    await Diary.NotifyAsync(s, clock, "account_prudent", diary, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await Diary.WriteAsync(s, clock, "Sistema", "account_normal", diary, observations: null, cancellationToken).ConfigureAwait(false);
                }
            }
        }, cancellationToken).ConfigureAwait(false);

        return mode;
    }

    /// <summary>
    /// Updates only last_outcome, so mode and differences keep whatever the last successful pass
    /// stored.
    /// </summary>
    private async Task RecordUnreachableAsync(AccountContext account, AccountState state, string message, CancellationToken cancellationToken)
    {
        var now = clock.UtcNow;
        await db.WriteAsync(async s =>
        {
            await EnsureStatusAsync(s, account.AccountId, now, cancellationToken).ConfigureAwait(false);
            await s.ExecuteAsync(
                "UPDATE account_status SET last_outcome = @o, updated_at = @now WHERE account_id = @a", cancellationToken,
                ("o", "unreachable"), ("now", now), ("a", account.AccountId)).ConfigureAwait(false);
            // Only on the first pass: every five minutes we would otherwise flood the diary.
            if (state.LastOutcome != "unreachable")
            {
                await Diary.WriteAsync(s, clock, "Sistema", "reconcile_unreachable",
                    $"Non riesco a riconciliare il conto {account.Name}: il broker non risponde. Riprovo tra 5 minuti.",
                    new { message = Redactor.Redact(message) }, cancellationToken).ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts a normal row if none exists for the account, relying on the uniqueness of
    /// account_id. Every write calls it first so the following UPDATE always has a row to change.
    /// </summary>
    private async Task EnsureStatusAsync(DbSession s, Guid accountId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await s.ExecuteAsync(
            "INSERT INTO account_status (id, account_id, mode, created_at, updated_at) VALUES (@id, @a, @m, @now, @now) ON CONFLICT (account_id) DO NOTHING",
            cancellationToken, ("id", Ids.NewId(clock)), ("a", accountId), ("m", "normal"), ("now", now)).ConfigureAwait(false);
    }

    /// <summary>
    /// Serializes copies of both lists into the single JSON shape that StateAsync reads back.
    /// </summary>
    private static DbJson Stored(IReadOnlyList<AccountDifference> current, IReadOnlyList<string> excluded) =>
        new(JsonSerializer.Serialize(new StoredDifferences([.. current], [.. excluded])));

    private sealed record StoredDifferences(List<AccountDifference> Current, List<string> Excluded);
}
