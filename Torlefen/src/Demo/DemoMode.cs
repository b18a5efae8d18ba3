/*
 * Builds a throwaway demo installation: a fresh temporary data folder, a desktop startup
 * configuration bound to a SQLite file inside it, and a database filled with sample accounts,
 * strategies, positions, closed trades, orders, equity history and journal entries. SeedAsync does
 * all inserts inside one db.WriteAsync callback and hands the positions it inserts to
 * SeedTradesAsync and SeedStopsAndChecksAsync, which link their rows to those same instrument and
 * account ids. Sample rows come from embedded CSV and JSON resources, read through Resource, Csv
 * and Number. Every id comes from one IdSource, so ids sort in insertion order.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Platform;
using Torlefen.Trading;

namespace Torlefen.Demo;

/// <summary>Tryable mode: a throwaway folder and SQLite database seeded with sample accounts, trades and history.</summary>
public static class DemoMode
{
    public const string AggregatesFile = "demo-aggregates.json";

    /// <summary>
    /// Used as USD per EUR: trade amounts held in EUR are multiplied by it to get USD realized
    /// values for USD accounts, and it is stored as the EUR/USD rate in fx_rates.
    /// </summary>
    public const decimal UsdRate = 1.1601m;

    /// <summary>
    /// Fixed moment of the demo, separate from the injected clock; it sets the fx rate date, which
    /// daily equity row counts as today, the day the journal's relative rows refer to, and the day
    /// the stop and check times are placed on.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 10, 9, 8, 21, 0, TimeSpan.FromHours(2));
    private static readonly CultureInfo _it = CultureInfo.InvariantCulture;
    /// <summary>
    /// Age after which an earlier demo folder is deleted by RemoveOldFolders.
    /// </summary>
    public static readonly TimeSpan KeepFolders = TimeSpan.FromDays(7);

    /// <summary>A fresh folder per run; folders older than <see cref="KeepFolders"/> are removed.</summary>
    public static DataDirectory CreateFolder(IClock wallClock)
    {
        // The folder name must be 15 timestamp characters, a dash and 8 hex characters (24 in
        // all), which is exactly the shape RemoveOldFolders accepts; other names under the parent
        // folder are never deleted.
        ArgumentNullException.ThrowIfNull(wallClock);
        var now = wallClock.UtcNow;
        var parent = Path.Combine(Path.GetTempPath(), "torlefen-demo");
        // Cleanup runs before the new folder is made, so the new folder is never a candidate.
        RemoveOldFolders(parent, now);
        var root = Path.Combine(parent, now.ToString("yyyyMMdd-HHmmss", _it) + "-" + Guid.NewGuid().ToString("N")[..8]);
        // The random suffix makes a clash unlikely even when two runs start in the same second; if
        // one happens anyway, the run stops rather than reusing another run's data.
        if (Directory.Exists(root)) { throw new IOException("Demo folder already exists: " + root); }
        var data = new DataDirectory(root);
        data.Ensure();
        return data;
    }

    private static void RemoveOldFolders(string parent, DateTimeOffset now)
    {
        // Only folders whose names parse as the UTC timestamp written by CreateFolder and that are
        // at least KeepFolders old are deleted. A folder stamped 20 days before now goes; one
        // stamped 3 days before stays. Folders that are locked or access-denied are left for a
        // later run.
        if (!Directory.Exists(parent)) { return; }
        foreach (var path in Directory.EnumerateDirectories(parent))
        {
            var name = Path.GetFileName(path);
            if (name.Length != 24 || name[15] != '-'
                || !DateTimeOffset.TryParseExact(name[..15], "yyyyMMdd-HHmmss", _it, DateTimeStyles.AssumeUniversal, out var at)
                || now - at < KeepFolders)
            { continue; }
            try { Directory.Delete(path, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The demo always runs as desktop, on SQLite in the demo folder, in the Europe/Rome time zone,
    /// with key material under a keys subfolder and live trading switched off.
    /// </summary>
    public static StartupConfig Config(DataDirectory data) => new()
    {
        Platform = PlatformKind.Desktop,
        Data = data,
        Db = new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = data.SqliteFile },
        TimeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome"),
        SecretKey = new ProtectedSecretKey(new RestrictedFileStore(Path.Combine(data.Root, "keys"))),
        AllowLive = false,
    };

    public static async Task SeedAsync(Database db, DataDirectory data, IClock clock, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(clock);
        // Ordinal prefix check against the full path of the demo root, so seeding refuses any
        // database that does not live inside this run's folder.
        if (db.SqlitePath is null || !db.SqlitePath.StartsWith(Path.GetFullPath(data.Root), StringComparison.Ordinal))
        { throw new InvalidOperationException("Demo data go only into the demo's own SQLite database."); }
        // The aggregates file is written before any database row, so it exists even if the
        // database write later fails.
        File.WriteAllText(Path.Combine(data.Root, AggregatesFile), Resource("aggregates.json"));
        var rome = TimeZoneInfo.FindSystemTimeZoneById("Europe/Rome");
        var now = clock.UtcNow;
        // Ids start at the clock's current time and advance one millisecond per id.
        var ids = new IdSource(now);
        await db.WriteAsync(async s =>
        {
            var okx = ids.Next();
            var alpaca = ids.Next();
            await s.ExecuteAsync(
                "INSERT INTO accounts (id, name, broker, environment, base_currency, created_at) VALUES (@id, 'OKX Europe', 'okx', 'simulation', 'EUR', @t), (@id2, 'Alpaca', 'alpaca', 'demo', 'USD', @t)",
                cancellationToken, ("id", okx), ("id2", alpaca), ("t", now)).ConfigureAwait(false);

            // Keyed by the strategy's display name as it appears in column 3 of positions.csv;
            // Name is the strategy identifier stored in the database, Capital the entrusted
            // amount, Cash the resulting balance and Share the strategy's fraction of its account.
            var accounts = new Dictionary<string, (string Name, Guid Account, decimal Capital, decimal Cash, decimal Share)>
            {
                ["Trend crypto"] = ("crypto_trend", okx, 4000m, 1905.10m, 1m),
                ["Momentum"] = ("equity_momentum", alpaca, 5220.44m, 893.50m, 0.75m),
                ["Mean reversion"] = ("equity_meanrev", alpaca, 1740.15m, 1236.71m, 0.25m),
            };
            // Okx rows are kept in EUR and alpaca rows in USD; the cash ledger and the trade
            // realized values use this mapping.
            var currencyOf = new Dictionary<Guid, string> { [okx] = "EUR", [alpaca] = "USD" };

            foreach (var value in accounts.Values)
            {
                // ExpectedPathP5 holds 365 daily values of -0.012 times the square root of the
                // day, rounded to 4 places: day 1 gives -0.012, day 4 gives -0.024, day 365 gives
                // -0.2293.
                var qualification = new Qualification
                {
                    Passed = true,
                    Verdict = "Superato (dato di esempio).",
                    Report = "docs/backtests/" + value.Name + ".md",
                    MaxDrawdown = 0.18m,
                    ExpectedSlippageBp = 8m,
                    RoundTripCost = 0.0056m,
                    ExpectedPathP5 = [.. Enumerable.Range(1, 365).Select(d => Math.Round(-0.012 * Math.Sqrt(d), 4))],
                };
                // Each strategy is put in the simulation stage 58 days ago, and its state records
                // day 58 of 60.
                await s.ExecuteAsync(
                    "INSERT INTO strategy_state (id, strategy, account_id, stage, stage_since, stage_reason, qualification, capital, share, state, created_at, updated_at) VALUES (@id, @n, @a, 'simulation', @since, 'user', @q, @c, @sh, @st, @t, @t)",
                    cancellationToken, ("id", ids.Next()), ("n", value.Name), ("a", value.Account), ("since", now.AddDays(-58)),
                    ("q", new DbJson(JsonSerializer.Serialize(qualification, Qualification.Json))), ("c", value.Capital), ("sh", value.Share),
                    ("st", new DbJson("{\"day\":58,\"of\":60}")), ("t", now)).ConfigureAwait(false);
            }

            var capitalAt = now.AddDays(-60);
            await s.ExecuteAsync(
                "INSERT INTO fx_rates (id, base, quote, rate_date, rate, source, created_at) VALUES (@id, 'EUR', 'USD', @d, @r, 'ecb', @t)",
                cancellationToken, ("id", ids.Next()), ("d", Now.DateTime.ToString("yyyy-MM-dd", _it)), ("r", UsdRate), ("t", now.AddMinutes(-21))).ConfigureAwait(false);
            // Tuple order is broker, amount, currency, rate, eur. For alpaca, 6000 USD at 1.1601
            // gives about 6960.6 EUR, written as 6960.59.
            foreach (var (broker, amount, currency, rate, eur) in new[] { ("okx", 4000m, "EUR", 1m, 4000m), ("alpaca", 6000m, "USD", UsdRate, 6960.59m) })
            {
                await s.ExecuteAsync(
                    "INSERT INTO capital_changes (id, broker, amount_eur, currency, fx_rate, amount, changed_by, created_at) VALUES (@id, @b, @e, @c, @r, @a, 'demo', @t)",
                    cancellationToken, ("id", ids.Next()), ("b", broker), ("e", amount), ("c", currency), ("r", rate), ("a", eur), ("t", capitalAt)).ConfigureAwait(false);
            }

            var held = new List<(string Symbol, Guid Instrument, Guid Account, string Strategy, decimal Quantity, decimal Price, decimal Stop, DateTimeOffset Opened)>();
            // Column layout used here: 0 symbol, 1 name, 3 strategy display name, 4 quantity, 5
            // average price, 6 last price, 10 stop price, 11 days since opening. A symbol
            // containing '/' is treated as okx crypto quoted in EUR, any other as alpaca equity in
            // USD.
            foreach (var row in Csv("positions.csv").Skip(1))
            {
                var symbol = row[0];
                var crypto = symbol.Contains('/', StringComparison.Ordinal);
                var instrument = ids.Next();
                var (strategy, account, _, _, _) = accounts[row[3]];
                var opened = now.AddDays(-int.Parse(row[11], _it));
                await s.ExecuteAsync(
                    "INSERT INTO instruments (id, venue, symbol, name, asset_class, quote_currency, created_at) VALUES (@id, @v, @s, @n, @c, @q, @t)",
                    cancellationToken, ("id", instrument), ("v", crypto ? "okx" : "alpaca"), ("s", symbol), ("n", row[1]), ("c", crypto ? "crypto" : "equity"), ("q", crypto ? "EUR" : "USD"), ("t", now)).ConfigureAwait(false);
                await s.ExecuteAsync(
                    "INSERT INTO positions (id, account_id, instrument_id, strategy, quantity, average_price, last_price, stop_price, opened_at, created_at, updated_at) VALUES (@id, @a, @i, @s, @q, @p, @l, @st, @o, @t, @t)",
                    cancellationToken, ("id", ids.Next()), ("a", account), ("i", instrument), ("s", strategy), ("q", Number(row[4])), ("p", Number(row[5])),
                    ("l", Number(row[6])), ("st", Number(row[10])), ("o", opened), ("t", now)).ConfigureAwait(false);
                // Each position is remembered with its new instrument id so that trades and stop
                // orders point at the same instrument rows.
                held.Add((symbol, instrument, account, strategy, Number(row[4]), Number(row[5]), Number(row[10]), opened));
            }

            foreach (var value in accounts.Values)
            {
                // Two ledger rows per strategy whose sum equals Cash: for Trend crypto, 4000 plus
                // (1905.10 - 4000 = -2094.90) leaves 1905.10. The capital row is dated at
                // capitalAt, the balancing row at now.
                foreach (var (kind, amount, note) in new[] { ("capital", value.Capital, "Capitale affidato"), ("buy", value.Cash - value.Capital, "Saldo di acquisti, vendite e commissioni") })
                {
                    await s.ExecuteAsync(
                        "INSERT INTO cash_ledger (id, account_id, strategy, currency, amount, kind, note, occurred_at, created_at) VALUES (@id, @a, @s, @c, @m, @k, @n, @at, @t)",
                        cancellationToken, ("id", ids.Next()), ("a", value.Account), ("s", value.Name), ("c", currencyOf[value.Account]), ("m", amount), ("k", kind), ("n", note),
                        ("at", kind == "capital" ? capitalAt : now), ("t", now)).ConfigureAwait(false);
                }
            }

            // The account map is rebuilt keyed by strategy identifier, the key that trades.csv
            // uses.
            await SeedTradesAsync(s, ids, accounts.Values.ToDictionary(v => v.Name, v => v.Account), currencyOf, held, now, cancellationToken).ConfigureAwait(false);

            await SeedStopsAndChecksAsync(s, ids, alpaca, held, rome, now, cancellationToken).ConfigureAwait(false);

            // Columns: day, total equity, benchmark, drawdown. Rows are used in file order, and
            // the last row gives the period's final total.
            var equity = Csv("daily.csv").Skip(1).Select(r => (Day: DateOnly.ParseExact(r[0], "yyyy-MM-dd", _it), Total: Number(r[1]), Benchmark: Number(r[2]), Drawdown: Number(r[3]))).ToList();
            // Profit over the 10000 starting capital at the last row; the weights below spread
            // this profit. The last total must differ from 10000, or the division in the loop has
            // a zero divisor.
            var periodProfit = equity[^1].Total - 10000m;
            // The account weights (231.60 + 180.86) and the strategy weights (231.60 + 169.50 +
            // 11.36) both add up to 412.46, and the account capitals and the strategy capitals
            // both add up to 10000.
            var weights = new (string Scope, Guid? Account, string? Strategy, decimal Capital, decimal Weight)[]
            {
                ("account", okx, null, 4000m, 231.60m), ("account", alpaca, null, 6000m, 180.86m), ("strategy", okx, "crypto_trend", 4000m, 231.60m),
                ("strategy", alpaca, "equity_momentum", 4500m, 169.50m), ("strategy", alpaca, "equity_meanrev", 1500m, 11.36m),
            };
            foreach (var (day, total, benchmark, drawdown) in equity)
            {
                // The row falling on the demo's own day is stamped with the clock's current time;
                // every other day gets 22:00 Rome local time, with the offset for that date, so
                // summer and winter time are both handled.
                var taken = day == DateOnly.FromDateTime(Now.DateTime) ? now : new DateTimeOffset(day.ToDateTime(new TimeOnly(22, 0)), rome.GetUtcOffset(day.ToDateTime(new TimeOnly(22, 0))));
                await s.ExecuteAsync(
                    "INSERT INTO equity_snapshots (id, taken_at, scope, world, currency, equity, benchmark, drawdown_pct, twr_index, created_at) VALUES (@id, @at, 'total', 'simulated', 'EUR', @e, @b, @d, @x, @t)",
                    cancellationToken, ("id", ids.Next()), ("at", taken), ("e", total), ("b", benchmark), ("d", drawdown), ("x", Math.Round(total / 10000m, 6)), ("t", now)).ConfigureAwait(false);
                foreach (var (scope, accountId, strategy, capital, weight) in weights)
                {
                    // Each scope gets its capital plus its weighted slice of the day's profit. On
                    // the last row total - 10000 equals periodProfit, so the okx account ends at
                    // 4000 + 231.60 = 4231.60; on a day 100 below the start it gets 4000 - 100 *
                    // 231.60 / periodProfit.
                    var value = Math.Round(capital + (total - 10000m) * weight / periodProfit, 2, MidpointRounding.AwayFromZero);
                    await s.ExecuteAsync(
                        "INSERT INTO equity_snapshots (id, taken_at, scope, world, currency, account_id, strategy, equity, twr_index, created_at) VALUES (@id, @at, @sc, 'simulated', 'EUR', @a, @st, @e, @x, @t)",
                        cancellationToken, ("id", ids.Next()), ("at", taken), ("sc", scope), ("a", accountId), ("st", strategy), ("e", value), ("x", Math.Round(value / capital, 6)), ("t", now)).ConfigureAwait(false);
                }
            }

            var rows = Csv("journal.csv").Skip(1).ToList();
            var today = DateOnly.FromDateTime(Now.DateTime);
            foreach (var row in rows)
            {
                // A first column of Oggi puts the entry on the demo's day; any other value puts it
                // on the day before. Column 1 holds the HH:mm time, 2 the message and 3 the kind.
                var day = row[0] == "Oggi" ? today : today.AddDays(-1);
                var first = day.ToDateTime(TimeOnly.ParseExact(row[1], "HH:mm", _it));
                await s.ExecuteAsync(
                    "INSERT INTO journal (id, occurred_at, kind, code, message, created_at) VALUES (@id, @at, @k, 'demo', @m, @t)",
                    cancellationToken, ("id", ids.Next()), ("at", new DateTimeOffset(first, rome.GetUtcOffset(first))), ("k", row[3]), ("m", row[2]), ("t", now)).ConfigureAwait(false);
            }
            // The value is JSON-serialized, so the stored text is a quoted JSON string rather than
            // a bare word.
            await s.ExecuteAsync("INSERT INTO config (id, key, value, created_at, updated_at) VALUES (@id, 'bot.state', @v, @t, @t)",
                cancellationToken, ("id", ids.Next()), ("v", new DbJson(JsonSerializer.Serialize("active"))), ("t", now)).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    private static async Task SeedTradesAsync(DbSession s, IdSource ids, Dictionary<string, Guid> accountOf, Dictionary<Guid, string> currencyOf, List<(string Symbol, Guid Instrument, Guid Account, string Strategy, decimal Quantity, decimal Price, decimal Stop, DateTimeOffset Opened)> held, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Prices start from the held positions' average prices; the fixed list adds symbols that
        // are only traded. Names exist only for the fixed list, so a traded symbol that is neither
        // held nor listed has no name when its instrument row is created.
        var prices = held.ToDictionary(h => h.Symbol, h => h.Price);
        var names = new Dictionary<string, string>();
        foreach (var (symbol, name, price) in new[] { ("TSLA", "Tesla", 250m), ("PG", "Procter & Gamble", 160m), ("LINK/EUR", "Chainlink", 15m), ("V", "Visa", 290m), ("ADA/EUR", "Cardano", 0.6m), ("AMD", "AMD", 160m), ("UNH", "UnitedHealth", 520m), ("KO", "Coca-Cola", 68m), ("MSFT", "Microsoft", 420m) })
        { prices[symbol] = price; names[symbol] = name; }
        var instruments = held.ToDictionary(h => h.Symbol, h => h.Instrument);
        // When a trade row has no symbol in column 3, one is chosen by row index modulo the list
        // length: index 7 for equity_momentum gives 7 % 6 = 1, so NVDA.
        var tradeFallback = new Dictionary<string, string[]> { ["crypto_trend"] = ["BTC/EUR", "ETH/EUR", "SOL/EUR"], ["equity_momentum"] = ["AVGO", "NVDA", "LLY", "JPM", "XOM", "COST"], ["equity_meanrev"] = ["AAPL", "PG", "V", "KO", "MSFT"] };
        var fees = new Dictionary<Guid, decimal> { [accountOf["crypto_trend"]] = 14.49m, [accountOf["equity_momentum"]] = decimal.Round(0.382833m, 2) };
        var trades = Csv("trades.csv").Skip(1).ToList();
        // For each account: how many trades remain and their total realized value in account
        // currency, rounded once away from zero after the EUR sum is converted.
        var left = trades.GroupBy(r => accountOf[r[1]]).ToDictionary(g => g.Key, g => (Count: g.Count(), Amount: decimal.Round(g.Sum(r => Number(r[2])) * (currencyOf[g.Key] == "EUR" ? 1m : UsdRate), 2, MidpointRounding.AwayFromZero)));
        for (var index = 0; index < trades.Count; index++)
        {
            var row = trades[index];
            var strategy = row[1];
            var eur = Number(row[2]);
            var symbol = row.Length > 3 && row[3].Length > 0 ? row[3] : tradeFallback[strategy][index % tradeFallback[strategy].Length];
            var account = accountOf[strategy];
            if (!instruments.TryGetValue(symbol, out var instrument))
            {
                var crypto = symbol.Contains('/', StringComparison.Ordinal);
                instrument = ids.Next();
                instruments[symbol] = instrument;
                await s.ExecuteAsync(
                    "INSERT INTO instruments (id, venue, symbol, name, asset_class, quote_currency, created_at) VALUES (@id, @v, @s, @n, @c, @q, @t)",
                    cancellationToken, ("id", instrument), ("v", crypto ? "okx" : "alpaca"), ("s", symbol), ("n", names[symbol]), ("c", crypto ? "crypto" : "equity"), ("q", crypto ? "EUR" : "USD"), ("t", now)).ConfigureAwait(false);
            }

            var currency = currencyOf[account];
            var (count, remaining) = left[account];
            // Every trade but the last converts its own EUR amount; the last takes whatever is
            // left, so the per-account sum matches the rounded total exactly. Two USD trades of
            // 0.03: the total 0.069606 rounds to 0.07, the first gets 0.03, the last gets 0.04.
            var realized = count == 1 ? remaining : currency == "EUR" ? eur : decimal.Round(eur * UsdRate, 2, MidpointRounding.AwayFromZero);
            left[account] = (count - 1, remaining - realized);
            var fee = fees.Remove(account, out var charged) ? charged : 0m;
            const decimal bought = 600m;
            // Every trade buys 600 worth: at a price of 250 the quantity is 2.4.
            var quantity = decimal.Round(bought / prices[symbol], 6);
            // The first row closes the most days ago and the last closes one day ago, always three
            // hours earlier in the day than now; each trade opens five days before it closes.
            var closed = now.AddDays(-(trades.Count - index)).AddHours(-3);
            await s.ExecuteAsync(
                "INSERT INTO trades (id, account_id, instrument_id, strategy, status, opened_at, closed_at, bought_quantity, bought_value, sold_quantity, sold_value, fees, realized, exit_reason, created_at, updated_at) VALUES (@id, @a, @i, @s, 'closed', @o, @c, @q, @b, @q, @sv, @f, @r, @e, @t, @t)",
                cancellationToken, ("id", ids.Next()), ("a", account), ("i", instrument), ("s", strategy), ("o", closed.AddDays(-5)), ("c", closed),
                ("q", quantity), ("b", bought), ("sv", bought + realized + fee), ("f", fee), ("r", realized), ("e", realized >= 0 ? "signal" : "stop"), ("t", now)).ConfigureAwait(false);
            await SeedWhyAsync(s, ids, account, instrument, strategy, symbol, quantity, bought, bought + realized + fee, closed.AddDays(-5), closed, realized < 0, now, cancellationToken).ConfigureAwait(false);
        }
    }

    private static async Task SeedWhyAsync(DbSession s, IdSource ids, Guid account, Guid instrument, string strategy, string symbol, decimal quantity, decimal bought, decimal sold, DateTimeOffset opened, DateTimeOffset closed, bool stopped, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Any strategy other than the first two gets the mean reversion reason codes.
        var (entry, exit) = strategy switch { "crypto_trend" => ("trend_entry", "trend_exit"), "equity_momentum" => ("momentum_entry", "momentum_exit_rank"), _ => ("meanrev_entry", "meanrev_exit_average") };
        // Writes one decision row; all stages of one decision share the decision id, and each row
        // gets its own id.
        async Task stage(Guid decision, string phase, string outcome, string[] reasons, DateTimeOffset at)
        {
            await s.ExecuteAsync(
                "INSERT INTO decisions (id, decision_id, strategy, account_id, symbol, stage, outcome, reasons, data, created_at) VALUES (@id, @d, @s, @a, @sym, @st, @o, @r, NULL, @t)",
                cancellationToken, ("id", ids.Next()), ("d", decision), ("s", strategy), ("a", account), ("sym", symbol), ("st", phase), ("o", outcome),
                ("r", new DbJson(JsonSerializer.Serialize(reasons))), ("t", at)).ConfigureAwait(false);
        }
        // Writes one finished execution filled in full; the order key comes from
        // ClientOrderIds.Key applied to the decision id.
        async Task exec(string side, string purpose, Guid decision, decimal reference, DateTimeOffset at)
        {
            await s.ExecuteAsync(
                "INSERT INTO executions (id, account_id, instrument_id, strategy, side, purpose, quantity, filled, order_key, sequence, step, reference_price, status, started_at, created_at, updated_at) VALUES (@id, @a, @i, @s, @side, @p, @q, @q, @k, 1, 0, @r, @st, @at, @t, @t)",
                cancellationToken, ("id", ids.Next()), ("a", account), ("i", instrument), ("s", strategy), ("side", side), ("p", purpose), ("q", quantity),
                ("k", ClientOrderIds.Key(decision)), ("r", decimal.Round(reference, 6)), ("st", "done"), ("at", at), ("t", now)).ConfigureAwait(false);
        }
        // The entry decision passes strategy, correctives and risk one minute before opening; its
        // reference price is set a little below the fill, at bought / quantity / 1.0002.
        var buy = ids.Next();
        await stage(buy, "strategy", "proposed", [entry], opened.AddMinutes(-1)).ConfigureAwait(false);
        await stage(buy, "correctives", "passed", [], opened.AddMinutes(-1)).ConfigureAwait(false);
        await stage(buy, "risk", "passed", [], opened.AddMinutes(-1)).ConfigureAwait(false);
        await exec("buy", "entry", buy, bought / quantity / 1.0002m, opened).ConfigureAwait(false);
        // A stop-out gets a protective sell whose decision id has no decision rows; a signal exit
        // first logs an exit proposal one minute before the close.
        if (stopped)
        { await exec("sell", "protective", ids.Next(), sold / quantity * 1.0003m, closed).ConfigureAwait(false); }
        else
        {
            var sale = ids.Next();
            await stage(sale, "strategy", "proposed", [exit], closed.AddMinutes(-1)).ConfigureAwait(false);
            await exec("sell", "exit", sale, sold / quantity * 1.0001m, closed).ConfigureAwait(false);
        }
    }

    private static async Task SeedStopsAndChecksAsync(DbSession s, IdSource ids, Guid alpaca, List<(string Symbol, Guid Instrument, Guid Account, string Strategy, decimal Quantity, decimal Price, decimal Stop, DateTimeOffset Opened)> held, TimeZoneInfo rome, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Places a Rome local time on the day that lies daysAgo before the demo's day, then
        // converts it to UTC.
        DateTimeOffset at(int daysAgo, int hour, int minute)
        {
            var day = DateOnly.FromDateTime(Now.DateTime).AddDays(-daysAgo);
            var local = day.ToDateTime(new TimeOnly(hour, minute));
            return new DateTimeOffset(local, rome.GetUtcOffset(local)).ToUniversalTime();
        }
        // Placement and last-update times of the okx stop orders. Every held okx symbol must have
        // an entry here, otherwise the lookup fails.
        var okxSince = new Dictionary<string, (DateTimeOffset Placed, DateTimeOffset Updated)>
        {
            ["BTC/EUR"] = (at(4, 2, 6), at(0, 2, 6)),
            ["ETH/EUR"] = (at(2, 9, 14), at(2, 9, 14)),
            ["SOL/EUR"] = (at(6, 11, 40), at(6, 11, 40)),
        };
        var position = 0;
        foreach (var holding in held)
        {
            // Alpaca stops cover whole shares only: 12.4 becomes 12, and a holding under one share
            // gets no stop order.
            if (holding.Account == alpaca && decimal.Truncate(holding.Quantity) == 0m) { continue; }
            var (placed, updated) = holding.Account == alpaca ? (holding.Opened, holding.Opened) : okxSince[holding.Symbol];
            // The prefix increment numbers stop orders from 01 upward in the order of held, and
            // the broker id reuses the same number.
            await s.ExecuteAsync(
                "INSERT INTO orders (id, account_id, instrument_id, strategy, client_order_id, broker_order_id, side, order_type, quantity, stop_price, status, purpose, time_in_force, filled_quantity, submitted_at, created_at, updated_at) VALUES (@id, @a, @i, @s, @c, @b, 'sell', 'stop', @q, @st, 'submitted', 'stop', 'gtc', 0, @cr, @cr, @up)",
                cancellationToken, ("id", ids.Next()), ("a", holding.Account), ("i", holding.Instrument), ("s", holding.Strategy), ("c", $"ANU-DEMO-STOP-{++position:00}"),
                ("b", $"demo-{position:00}"), ("q", holding.Account == alpaca ? decimal.Truncate(holding.Quantity) : holding.Quantity), ("st", holding.Stop), ("cr", placed), ("up", updated)).ConfigureAwait(false);
        }
        var checkedAt = at(0, 8, 20);
        // One status row per account that has positions, checked at 08:20 on the demo's day, with
        // a key that can trade but not withdraw.
        foreach (var account in held.Select(h => h.Account).Distinct())
        {
            await s.ExecuteAsync(
                "INSERT INTO account_status (id, account_id, mode, last_reconciled_at, last_outcome, key_can_trade, key_can_withdraw, key_checked_at, created_at, updated_at) VALUES (@id, @a, 'normal', @at, 'clean', @yes, @no, @at, @t, @t)",
                cancellationToken, ("id", ids.Next()), ("a", account), ("at", checkedAt), ("yes", true), ("no", false), ("t", now)).ConfigureAwait(false);
        }
    }

    /// <summary>Reads the aggregates file written by <see cref="SeedAsync"/>, or null when there is none.</summary>
    public static JsonDocument? ReadAggregates(DataDirectory data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var path = Path.Combine(data.Root, AggregatesFile);
        // The caller owns the returned JsonDocument and must dispose it; a file that is not valid
        // JSON makes Parse throw.
        return File.Exists(path) ? JsonDocument.Parse(File.ReadAllText(path)) : null;
    }

    /// <summary>
    /// Keeps only ASCII digits and signs: a comma becomes the decimal point, and dots, spaces and
    /// symbols are dropped. So 1.234,56 € reads as 1234.56 and −12,5% as -12.5; text with no digits
    /// fails to parse.
    /// </summary>
    private static decimal Number(string text)
    {
        var digits = new StringBuilder();
        foreach (var c in text)
        {
            if (char.IsAsciiDigit(c) || c == ',') { digits.Append(c == ',' ? '.' : c); }
            else if (c is '-' or '\u2212') { digits.Append('-'); }
        }
        return decimal.Parse(digits.ToString(), NumberStyles.Number, _it);
    }

    /// <summary>
    /// Splits on semicolons and drops empty lines; the header row stays and is skipped by each
    /// caller.
    /// </summary>
    private static IEnumerable<string[]> Csv(string name) => Resource(name).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r').Split(';'));

    private static string Resource(string name)
    {
        // Resources are looked up by the Torlefen.Demo.Data prefix plus the file name; a missing
        // one stops the seed with an error.
        using var stream = typeof(DemoMode).Assembly.GetManifestResourceStream("Torlefen.Demo.Data." + name)
            ?? throw new InvalidOperationException("Missing demo resource " + name);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Time-ordered ids, one millisecond apart.</summary>
    private sealed class IdSource(DateTimeOffset at)
    {
        /// <summary>
        /// Each call advances the timestamp by one millisecond, so ids taken in sequence sort in
        /// that order.
        /// </summary>
        private int _n;
        public Guid Next() => Guid.CreateVersion7(at.AddMilliseconds(_n++));
    }
}
