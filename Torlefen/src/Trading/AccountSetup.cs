using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Db;

namespace Torlefen.Trading;

/// <summary>
/// The accounts the daemon trades under, created where the database holds none.
/// </summary>
/// <remarks>
/// Each account is a broker and an environment: the two simulations are always
/// there, and the demo of each broker when <c>--alpaca-demo</c> and
/// <c>--okx-demo</c> ask for it. Every strategy trades under its broker's
/// account, and one declared after the first start gets it the same way.
/// </remarks>
public static class AccountSetup
{
    /// <summary>The account every strategy of a broker trades under, per environment.</summary>
    public static string NameOf(string broker, string environment) => (broker, environment) switch
    {
        ("okx", "simulation") => "OKX simulatore",
        ("alpaca", "simulation") => "Alpaca simulatore",
        ("okx", "demo") => "OKX demo",
        ("alpaca", "demo") => "Alpaca paper",
        _ => broker + " " + environment,
    };

    /// <summary>
    /// Creates the missing accounts, and moves every strategy without cash movements
    /// or fills to the account of its broker; all the accounts are given back.
    /// </summary>
    public static async Task<IReadOnlyList<AccountContext>> EnsureAsync(Database db, IClock clock,
        bool alpacaDemo = false, bool okxDemo = false, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(clock);

        var wanted = new List<(string Broker, string Environment)>
        {
            ("okx", "simulation"),
            ("alpaca", "simulation"),
        };
        if (okxDemo)
        {
            wanted.Add(("okx", "demo"));
        }
        if (alpacaDemo)
        {
            wanted.Add(("alpaca", "demo"));
        }

        return await db.WriteAsync(async (s) =>
        {
            DateTimeOffset now = clock.UtcNow;
            foreach ((string broker, string environment) in wanted)
            {
                // Accounts are matched by broker and environment, not by name, so a second run
                // inserts nothing and a renamed account is kept.
                long existing = await s.CountAsync(
                    "SELECT COUNT(*) FROM accounts WHERE broker = @b AND environment = @e",
                    ("b", broker), ("e", environment)).ConfigureAwait(false);
                if (existing == 0)
                {
                    await s.ExecuteAsync(
                        "INSERT INTO accounts (id, name, broker, environment, base_currency, created_at)"
                        + " VALUES (@id, @n, @b, @e, @c, @now)",
                        cancellationToken,
                        ("id", Ids.NewId(clock)), ("n", NameOf(broker, environment)),
                        ("b", broker), ("e", environment),
                        ("c", StrategyNames.CurrencyOf(broker)), ("now", now))
                        .ConfigureAwait(false);
                }
            }

            // Every account is read, wanted or not, so demo accounts left by an earlier run come
            // back too. The order makes First below take the oldest when two accounts share a
            // broker and environment.
            IReadOnlyList<AccountContext> accounts = await s.QueryAsync(
                "SELECT id, name, broker, environment, base_currency FROM accounts ORDER BY created_at, id",
                (DbRow r) => new AccountContext(r.Id("id"), r.Text("name"), r.Text("broker"),
                    r.Text("environment"), r.Text("base_currency"))).ConfigureAwait(false);

            foreach ((string name, string broker, decimal share) in StrategyNames.Base)
            {
                // Every strategy follows the demo flag of its broker.
                string environment = (broker == "alpaca" && alpacaDemo) || (broker == "okx" && okxDemo)
                    ? "demo" : "simulation";
                // This throws when no account exists for this broker and environment.
                Guid account = accounts.First(
                    a => a.Broker == broker && a.Environment == environment).AccountId;

                Guid? current = await s.FirstOrDefaultAsync(
                    "SELECT account_id FROM strategy_state WHERE strategy = @s",
                    r => r.IdOrNull("account_id"), ("s", name)).ConfigureAwait(false);

                // Null covers both a missing row and a row whose account_id is null. The count
                // below tells them apart, and a row with a null account_id falls through to the
                // move.
                if (current is null)
                {
                    // A strategy the database has none of yet is created with its
                    // share of the broker and no capital.
                    bool created = await s.CountAsync(
                        "SELECT COUNT(*) FROM strategy_state WHERE strategy = @s", ("s", name)).ConfigureAwait(false) == 0;
                    if (created)
                    {
                        await s.ExecuteAsync(
                            "INSERT INTO strategy_state (id, strategy, account_id, stage, capital, state,"
                            + " created_at, updated_at, share)"
                            + " VALUES (@id, @s, @a, @st, 0, @j, @now, @now, @sh)", cancellationToken,
                            ("id", Ids.NewId(clock)), ("s", name), ("a", account),
                            ("st", "observation"), ("j", new DbJson("{}")),
                            ("now", now), ("sh", share)).ConfigureAwait(false);
                        // The new row already points at the right account.
                        continue;
                    }
                }

                // A strategy with any cash movement or fill stays where it is, so its history
                // stays under one account. The counts run only when the account differs.
                if (current != account && await s.CountAsync(
                    "SELECT COUNT(*) FROM cash_ledger WHERE strategy = @s", ("s", name)).ConfigureAwait(false) == 0
                    && await s.CountAsync(
                        "SELECT COUNT(*) FROM fills WHERE strategy = @s", ("s", name)).ConfigureAwait(false) == 0)
                {
                    await s.ExecuteAsync(
                        "UPDATE strategy_state SET account_id = @a, updated_at = @now WHERE strategy = @s",
                        cancellationToken, ("a", account), ("now", now), ("s", name)).ConfigureAwait(false);
                }
            }

            return accounts;
        }, cancellationToken).ConfigureAwait(false);
    }
}
