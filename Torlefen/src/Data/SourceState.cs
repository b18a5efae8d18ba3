/*
 * Keeps one row per external data source in the source_state table and reads them back as
 * SourceState records. RecordAsync creates the row the first time a source is seen, then stamps
 * the request time. A success also stamps the success time and clears the error. A failure stores
 * the error and leaves the last success time as it was.
 */
using Torlefen.Db;

namespace Torlefen.Data;

/// <summary>
/// Lo stato di una sorgente dati esterna, visibile nelle impostazioni: quando è stata interrogata
/// l'ultima volta e se ha risposto bene.
/// </summary>
public sealed record SourceState(
    string Source,
    bool Enabled,
    DateTimeOffset? LastRequestAt,
    DateTimeOffset? LastSuccessAt,
    string? LastError,
    string? Note);

public sealed class SourceStateStore
{
    private readonly Db.Database _db;
    private readonly Core.IClock _clock;

    public SourceStateStore(Db.Database db, Core.IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>
    /// Annota un'interrogazione di una sorgente. Il riferimento esterno non fa mai cadere il sistema:
    /// si annota lo stato e si riprende al giro successivo.
    /// </summary>
    public Task RecordAsync(
        string source, bool enabled, bool success, string? error, string? note,
        CancellationToken cancellationToken)
    {
        // The clock is read once, so created_at, updated_at, last_request_at and, on success,
        // last_success_at all get the same instant.
        var now = _clock.UtcNow;
        return _db.WriteAsync(async s =>
        {
            // The count check inserts a bare row only for an unseen source, so the UPDATE below
            // always finds a row to change.
            var count = await s.CountAsync(
                "SELECT COUNT(*) FROM source_state WHERE source = @s", ("s", source)).ConfigureAwait(false);
            if (count == 0)
                await s.ExecuteAsync(
                    """
                    INSERT INTO source_state (id, source, enabled, created_at, updated_at)
                    VALUES (@id, @s, @e, @now, @now)
                    """, cancellationToken:
                    cancellationToken, args: [("id", Core.Ids.NewId(_clock)), ("s", source),
                        ("e", enabled), ("now", now)]).ConfigureAwait(false);

            // The failure branch leaves last_success_at alone, so it still holds the previous good
            // run. The note column is overwritten in both branches, so passing a null note clears
            // it.
            await s.ExecuteAsync(
                success
                    ? """
                      UPDATE source_state
                      SET enabled = @e, last_request_at = @now, last_success_at = @now,
                          last_error = NULL, note = @n, updated_at = @now
                      WHERE source = @s
                      """
                    : """
                      UPDATE source_state
                      SET enabled = @e, last_request_at = @now, last_error = @err, note = @n,
                          updated_at = @now
                      WHERE source = @s
                      """,
                cancellationToken, success
                    ? [("e", enabled), ("now", now), ("n", note), ("s", source)]
                    : [("e", enabled), ("now", now), ("err", error), ("n", note), ("s", source)])
                .ConfigureAwait(false);
        }, cancellationToken);
    }

    /// <summary>
    /// Rows come back sorted by source name, and NULL columns map to null properties.
    /// </summary>
    public async Task<IReadOnlyList<SourceState>> ListAsync(CancellationToken cancellationToken) =>
        await _db.ReadAsync(s => s.QueryAsync(
            """
            SELECT source, enabled, last_request_at, last_success_at, last_error, note
            FROM source_state ORDER BY source
            """,
            r => new SourceState(r.Text("source"), r.Bool("enabled"),
                r.MomentOrNull("last_request_at"), r.MomentOrNull("last_success_at"),
                r.TextOrNull("last_error"), r.TextOrNull("note"))), cancellationToken)
            .ConfigureAwait(false);
}
