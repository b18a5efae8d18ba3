using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Data;

/// <summary>
/// What the data owes integrity. Detection runs at a <b>window</b> boundary, where finding a
/// problem is normal rather than an incident: repair every boundary and the service spends its spare
/// time hammering an upstream that has nothing to give.
/// </summary>
/// <remarks>
/// Columns and status reads go through <see cref="Columns"/> and <see cref="Read"/>, so a reorder or
/// a new field breaks here and in nothing else — a positional read elsewhere answers the wrong column.
/// </remarks>
public sealed class DataIssueStore(Database db, IClock clock)
{
    /// <summary>Returns the existing issue when there is one: the same finding on the next pass updates
    /// its <c>attempts</c> rather than adding a row per boundary.</summary>
    public async Task<Guid> RecordAsync(Guid? instrumentId, string timeframe, QualityFinding finding, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(finding);
        // Read once so created_at and updated_at of a new row are the same moment.
        var now = clock.UtcNow;

        return await db.WriteAsync(async s =>
        {
            // SQL never matches "= NULL", so a market-wide finding needs IS NULL, and its
            // parameter list leaves out @i. Only open rows are matched, so once an issue is
            // resolved the same finding adds a new row.
            var existing = await s.FirstOrDefaultAsync(
                "SELECT id FROM data_issues WHERE " + (instrumentId is not null ? "instrument_id = @i" : "instrument_id IS NULL") +
                    " AND timeframe = @tf AND kind = @k AND starts_at = @s AND status = @open",
                r => (Guid?)r.Id("id"),
                instrumentId is null ? [("tf", timeframe), ("k", finding.Kind), ("s", finding.StartsAt), ("open", "open")]
                                     : [("tf", timeframe), ("k", finding.Kind), ("s", finding.StartsAt), ("open", "open"), ("i", instrumentId)])
                .ConfigureAwait(false);
            // The existing row is returned as it stands; nothing here touches its attempts or
            // detail.
            if (existing is Guid found) return found;

            var id = Ids.NewId(clock);
            // A new issue starts with zero attempts, counted only by AttemptAsync.
            await s.ExecuteAsync(
                    "INSERT INTO data_issues (id, instrument_id, timeframe, kind, starts_at, ends_at, status, attempts, detail, created_at, updated_at) " +
                    "VALUES (@id, @i, @tf, @k, @s, @e, @open, 0, @d, @now, @now)",
                    cancellationToken,
                    ("id", id), ("i", instrumentId), ("tf", timeframe), ("k", finding.Kind), ("s", finding.StartsAt),
                    ("e", finding.EndsAt), ("open", "open"), ("d", finding.Detail), ("now", now)).ConfigureAwait(false);
            return id;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Counts the attempt and otherwise changes nothing. Detection rediscovers the window, so
    /// the counter is the only thing that must not reset.</summary>
    public Task AttemptAsync(Guid id, CancellationToken cancellationToken)
        => db.WriteAsync(s => s.ExecuteAsync(
            "UPDATE data_issues SET attempts = attempts + 1, updated_at = @now WHERE id = @id", cancellationToken,
            ("now", clock.UtcNow), ("id", id)), cancellationToken);

    /// <summary>Carries a detail only with a real outcome: a bulk update to "corrected" should not
    /// erase the reason an issue was made suspect.</summary>
    public Task ResolveAsync(Guid id, string status, string? detail, CancellationToken cancellationToken)
        => db.WriteAsync(s => detail is null
            ? s.ExecuteAsync("UPDATE data_issues SET status = @st, updated_at = @now WHERE id = @id", cancellationToken,
                ("st", status), ("now", clock.UtcNow), ("id", id))
            : s.ExecuteAsync("UPDATE data_issues SET status = @st, detail = @d, updated_at = @now WHERE id = @id", cancellationToken,
                ("st", status), ("d", detail), ("now", clock.UtcNow), ("id", id)),
            cancellationToken);

    /// <summary>Oldest first, which is the order a user can act on: a gap closes the range above it.</summary>
    public async Task<IReadOnlyList<DataIssue>> OpenAsync(Guid? instrumentId, CancellationToken cancellationToken)
    {
        // A null instrumentId lists open issues of every instrument and the market-wide ones too,
        // not only the market-wide ones.
        return await db.ReadAsync(s => instrumentId is null
            ? s.QueryAsync("SELECT " + Columns + " FROM data_issues WHERE status = @open ORDER BY starts_at", Read, ("open", "open"))
            : s.QueryAsync("SELECT " + Columns + " FROM data_issues WHERE status = @open AND instrument_id = @i ORDER BY starts_at",
                Read, ("open", "open"), ("i", instrumentId.Value)), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The activity window; issues carry no visibility, because the problems are the shared
    /// instruments'.</summary>
    public async Task<IReadOnlyList<DataIssue>> SinceAsync(DateTimeOffset since, CancellationToken cancellationToken)
    {
        // Filters on updated_at but sorts by created_at, so an old issue resolved inside the
        // window appears at its creation position.
        return await db.ReadAsync(s => s.QueryAsync(
            "SELECT " + Columns + " FROM data_issues WHERE updated_at >= @t ORDER BY created_at", Read, ("t", since)), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Instruments an open problem makes suspect — the ones to keep per-user bars off.</summary>
    public async Task<IReadOnlySet<Guid>> BlockedInstrumentsAsync(CancellationToken cancellationToken)
    {
        var issues = await OpenAsync(null, cancellationToken).ConfigureAwait(false);
        // Market-wide issues have no instrument and so block none. Several open issues on one
        // instrument collapse to one entry.
        return issues.Where(i => i.InstrumentId is not null && IssueKinds.MakesSuspect(i.Kind)).Select(i => i.InstrumentId!.Value).ToHashSet();
    }

    private static DataIssue Read(DbRow r)
        => new(r.Id("id"), r.IdOrNull("instrument_id"), r.Text("timeframe"),
               r.Text("kind"), r.Moment("starts_at"), r.Moment("ends_at"),
               r.Text("status"), (int)r.Number("attempts"), r.Text("detail"),
               r.Moment("created_at"), r.Moment("updated_at"));

    /// <summary>
    /// Must name every column Read asks for; a missing one fails the read.
    /// </summary>
    private const string Columns =
        "id, instrument_id, timeframe, kind, starts_at, ends_at, status, attempts, detail, created_at, updated_at";
}
