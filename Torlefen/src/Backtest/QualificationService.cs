using System.Text.Json;
using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Trading;

namespace Torlefen.Backtest;

/// <summary>
/// The qualification the bot holds now for the protocol's strategy: the outcome last applied to
/// <c>strategy_state</c>, before a new backtest writes its own.
/// </summary>
public sealed class QualificationService
{
    private readonly Database _db;

    public QualificationService(Database db, Ledger ledger, IClock clock, Telemetry telemetry)
    {
        _db = db;
    }

    /// <summary>The stored qualification of crypto_trend, or null when none was applied yet.</summary>
    public async Task<Qualification?> LoadAsync(CancellationToken cancellationToken = default)
    {
        var json = await _db.ReadAsync(s => s.FirstOrDefaultAsync(
            "SELECT qualification FROM strategy_state WHERE strategy = @s AND qualification IS NOT NULL",
            r => r.Json("qualification").Text, ("s", CryptoTrendProtocol.Strategy)), cancellationToken).ConfigureAwait(false);
        return json is null ? null : JsonSerializer.Deserialize<Qualification>(json, Qualification.Json);
    }
}
