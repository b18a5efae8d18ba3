using Torlefen.Brokers;
using Torlefen.Core;
using Torlefen.Data;
using Torlefen.Trading;

namespace Torlefen.Backtest;

/// <summary>
/// <c>torlefen backtest base</c> from the archives up: the protocol's Binance archives brought into
/// the research store, re-priced in euro, then the study of <see cref="CryptoTrendProtocol"/>.
/// </summary>
public sealed class ProtocolBacktester(string researchRoot)
{
    /// <summary>The first month of Binance's daily archives.</summary>
    private const int ArchiveYear = 2017, ArchiveMonth = 8;

    /// <summary>
    /// Runs the protocol up to <paramref name="lastDay"/> (yesterday when it is
    /// <see cref="DateOnly.MaxValue"/>). Offline, only the archives already in the store are used.
    /// </summary>
    /// <param name="current">The qualification the bot holds now; the new study does not depend on it.</param>
    public async Task<ProtocolOutcome> RunAsync(DateOnly lastDay, IReadOnlyList<FxRate> rates, bool offline,
        Qualification? current, CancellationToken cancellationToken = default)
    {
        var store = new ResearchStore(researchRoot);
        var clock = new SystemClock();
        if (!offline)
        {
            using var http = new ApiHttp();
            var importer = new BinanceImporter(http, store, clock);
            // Years already complete in the store are skipped by the importer itself.
            foreach (var symbol in CryptoTrendProtocol.Archives)
                await importer.ImportAsync(symbol, "1d", ArchiveYear, ArchiveMonth, cancellationToken).ConfigureAwait(false);
        }
        await EuroHistory.ConvertAllAsync(store, rates, cancellationToken).ConfigureAwait(false);
        var now = clock.UtcNow;
        var to = lastDay == DateOnly.MaxValue ? DateOnly.FromDateTime(now.UtcDateTime).AddDays(-1) : lastDay;
        return await CryptoTrendProtocol.RunAsync(researchRoot, to, now, null, cancellationToken).ConfigureAwait(false);
    }
}
