using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Trading;

/// <summary>A time the bot was off: from its last sign of life to the start that followed.</summary>
public sealed record Absence(Guid Id, DateTimeOffset StartedAt, DateTimeOffset EndedAt)
{
    public TimeSpan Length => EndedAt - StartedAt;
}

/// <summary>
/// The times the bot was off, recorded at start, told once in the diary and shown on the
/// overview until the user says it was seen.
/// </summary>
public sealed class AbsenceBook(Database db, IClock clock)
{
    /// <summary>
    /// A silence up to this long is a restart, not an absence: the same silence the soak report
    /// still counts as working.
    /// </summary>
    public static readonly TimeSpan Noticeable = TimeSpan.FromMinutes(15);

    /// <summary>The latest absence the user has not yet marked as seen.</summary>
    public Task<Absence?> DeclaredAsync(CancellationToken cancellationToken)
        => db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT id, started_at, ended_at FROM absences WHERE acknowledged_at IS NULL ORDER BY ended_at DESC LIMIT 1",
            r => new Absence(r.Id("id"), r.Moment("started_at"), r.Moment("ended_at"))), cancellationToken);

    /// <summary>Marks an absence as seen, so the overview stops showing it.</summary>
    public Task AcknowledgeAsync(Guid id, CancellationToken cancellationToken)
        => db.WriteAsync(s => s.ExecuteAsync(
            "UPDATE absences SET acknowledged_at = @now WHERE id = @id AND acknowledged_at IS NULL",
            cancellationToken, ("now", clock.UtcNow), ("id", id)), cancellationToken);

    /// <summary>
    /// Called at start with the last sign of life before it: a silence longer than
    /// <see cref="Noticeable"/> is recorded as an absence and told in the diary.
    /// </summary>
    /// <returns>The absence recorded, or null when the silence was too short to be one.</returns>
    public async Task<Absence?> RecordAsync(DateTimeOffset lastSeen, CancellationToken cancellationToken)
    {
        var now = clock.UtcNow;
        if (now - lastSeen <= Noticeable)
        {
            return null;
        }

        var absence = new Absence(Ids.NewId(clock), lastSeen, now);
        await db.WriteAsync(async s =>
        {
            await s.ExecuteAsync(
                "INSERT INTO absences (id, started_at, ended_at, created_at) VALUES (@id, @from, @to, @to)",
                cancellationToken, ("id", absence.Id), ("from", lastSeen), ("to", now)).ConfigureAwait(false);
            await Diary.WriteAsync(s, clock, DiaryKinds.System, "absence", DiaryText.Absence(absence.Length),
                new { absence = absence.Id }, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        return absence;
    }
}
