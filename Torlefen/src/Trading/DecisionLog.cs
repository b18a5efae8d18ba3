using System.Text.Json;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Trading;

// One row per (decision, stage) explaining why a candidate was bought, held, cut or
// skipped (ADR 0031). Rows sharing a decision_id are the complete story of one
// symbol at one evaluation run. Kind 'Decisioni' in the Diary centre; the Strategies
// view of one decision reads these rows.
public sealed record DecisionRow(
    Guid DecisionId, string Strategy, Guid? AccountId, string? Symbol, string Stage,
    string Outcome, IReadOnlyList<string> Reasons,
    IReadOnlyDictionary<string, object?>? Data, DateTimeOffset At);

/// <summary>
/// Stores and reads DecisionRow values in the decisions table. Each write adds one row, so the
/// several stages of one decision are several inserts under the same DecisionId.
/// </summary>
public sealed class DecisionLog
{
    private readonly Database db;
    private readonly IClock clock;

    public DecisionLog(Database db, IClock clock)
    {
        this.db = db;
        this.clock = clock;
    }

    public Task WriteAsync(DecisionRow row, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Opens its own write through the database and runs the static form inside it. Callers
        // already holding a session should use that form so the row joins their write.
        return db.WriteAsync(
            s => WriteAsync(s, clock, row, cancellationToken),
            cancellationToken);
    }

    // Composable form for callers already inside a write transaction.
    public static Task<int> WriteAsync(DbSession s, IClock clock, DecisionRow row, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(s);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(row);
        // created_at takes the row's own At, not the clock; the clock only feeds the new row id.
        // OfAsync orders by created_at then id, so stages written with equal At fall back to id
        // order.
        return s.ExecuteAsync(
            """
            INSERT INTO decisions (id, decision_id, strategy, account_id, symbol, stage, outcome, reasons, data, created_at)
            VALUES (@id, @d, @s, @a, @sym, @st, @o, @r, @data, @t)
            """,
            cancellationToken,
            ("id", Ids.NewId(clock)),
            ("d", row.DecisionId),
            ("s", row.Strategy),
            ("a", row.AccountId),
            ("sym", row.Symbol),
            ("st", row.Stage),
            ("o", row.Outcome),
            ("r", new DbJson(JsonSerializer.Serialize((IReadOnlyList<string>)row.Reasons))),
            ("data", row.Data is null ? null : new DbJson(JsonSerializer.Serialize((IReadOnlyDictionary<string, object?>)row.Data))),
            ("t", row.At));
    }

    // All rows of one decision, in the order they were written.
    public Task<List<DecisionRow>> OfAsync(Guid decisionId, CancellationToken cancellationToken)
        => db.ReadAsync(
            s => s.QueryAsync(
                """
                SELECT decision_id, strategy, account_id, symbol, stage, outcome, reasons, data, created_at
                FROM decisions WHERE decision_id = @d ORDER BY created_at, id
                """,
                Read,
                ("d", decisionId)),
            cancellationToken);

    // The newest decisions, optionally of one strategy, newest first.
    public Task<List<DecisionRow>> RecentAsync(string? strategy, int limit, CancellationToken cancellationToken)
        => db.ReadAsync(
            s => s.QueryAsync(
                "SELECT decision_id, strategy, account_id, symbol, stage, outcome, reasons, data, created_at "
                + "FROM decisions" + (strategy is null ? "" : " WHERE strategy = @s")
                + " ORDER BY created_at DESC, id DESC LIMIT @n",
                Read,
                strategy is null
                    ? [("n", limit)]
                    : [("s", strategy), ("n", limit)]),
            cancellationToken);

    private static DecisionRow Read(DbRow r)
    {
        // Data stays null when the column is null, because a null dictionary is stored as SQL null
        // rather than as JSON. Dictionary values come back as JsonElement, not as the types that
        // were written.
        var data = r.TextOrNull("data");
        return new DecisionRow(
            r.Id("decision_id"),
            r.Text("strategy"),
            r.IdOrNull("account_id"),
            r.TextOrNull("symbol"),
            r.Text("stage"),
            r.Text("outcome"),
            JsonSerializer.Deserialize<List<string>>(r.Text("reasons")) ?? [],
            data is null
                ? null
                : JsonSerializer.Deserialize<Dictionary<string, object?>>(data),
            r.Moment("created_at"));
    }
}
