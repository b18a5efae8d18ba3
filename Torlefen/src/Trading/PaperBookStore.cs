using System.Text.Json;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Trading;

/// <summary>
/// Keeps the simulated venue's ledger in its own database rather than in each service's memory: one JSON
/// document per simulator account, so restarting the trading service does not empty the paper portfolio.
/// The document is the whole book — at this scale its continuous write rate is negligible and a relational
/// rendering would add nothing the simulator reads back.
/// </summary>
public sealed class PaperBookStore : IPaperBookStore
{
    /// <summary>
    /// One shared options instance, because System.Text.Json caches type metadata per instance.
    /// Compact output keeps each stored document small.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = false };

    public PaperBookStore(Database db, IClock clock, Guid accountId)
    {
        _db = db;
        _clock = clock;
        _account = accountId;
    }

    public async Task<PaperBook?> LoadAsync(CancellationToken cancellationToken)
    {
        string? document = await _db.ReadAsync(s => s.FirstOrDefaultAsync<string>(
            "SELECT book FROM simulator_books WHERE account_id = @a",
            r => r.Json("book").Text, ("a", (object)_account)),
            cancellationToken).ConfigureAwait(false);

        // Null means this account has no stored book yet. Deserialize can also return null when
        // the stored JSON is the literal null.
        return document == null ? null : JsonSerializer.Deserialize<PaperBook>(document, _json);
    }

    public Task SaveAsync(PaperBook book, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(book);

        // Serialized before the write runs, so changes made to the book after this call are not
        // saved.
        DbJson json = new(JsonSerializer.Serialize(book, _json));
        // One timestamp, so a newly inserted row has equal created_at and updated_at.
        DateTimeOffset now = _clock.UtcNow;

        return _db.WriteAsync(async s =>
        {
            // Update first, and insert only when no row exists for this account. seen_until is
            // also written as its own column beside the document.
            int rows = await s.ExecuteAsync(
                "UPDATE simulator_books SET book = @b, seen_until = @u, updated_at = @now WHERE account_id = @a",
                cancellationToken,
                ("b", (object)json), ("u", (object)book.SeenUntil), ("now", (object)now), ("a", (object)_account)).ConfigureAwait(false);

            if (rows == 0)
            {
                await s.ExecuteAsync(
                    "INSERT INTO simulator_books (id, account_id, book, seen_until, created_at, updated_at)"
                    + " VALUES (@id, @a, @b, @u, @now, @now)",
                    cancellationToken,
                    ("id", (object)Ids.NewId(_clock)), ("a", (object)_account), ("b", (object)json),
                    ("u", (object)book.SeenUntil), ("now", (object)now)).ConfigureAwait(false);
            }
        }, cancellationToken);
    }

    private readonly Database _db;
    private readonly IClock _clock;
    private readonly Guid _account;
}
