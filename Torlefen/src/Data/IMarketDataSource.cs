using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Torlefen.Data;

/// <summary>Asset class names as they are stored next to instruments and exchanges.</summary>
public static class AssetClasses
{
    /// <summary>
    /// Asset classes are not universe names: "equity" here, "equity_us" in Universes. Don't pass
    /// one where the other is expected.
    /// </summary>
    public const string Crypto = "crypto";
    public const string Equity = "equity";
}

/// <summary>The universes instruments are grouped into.</summary>
public static class Universes
{
    public const string Equity = "equity_us";
    public const string Crypto = "crypto_eur";
}

/// <summary>Venue identifiers.</summary>
public static class Venues
{
    /// <summary>
    /// These must equal IBrokerAccount.Venue for the matching account, which is documented to match
    /// the data source's venue.
    /// </summary>
    public const string Okx = "okx";
    public const string Alpaca = "alpaca";
    public const string Binance = "binance";
}

/// <summary>A read-mostly market data provider behind one canonical contract.</summary>
public interface IMarketDataSource
{
    /// <summary>Venue identifier stamped on everything this source yields.</summary>
    string Venue { get; }

    /// <summary>The tradable instruments this venue offers right now.</summary>
    Task<IReadOnlyList<InstrumentSpec>> ListInstrumentsAsync(CancellationToken cancellationToken);

    /// <summary>Daily bars for one instrument over an inclusive date range.</summary>
    Task<IReadOnlyList<DailyBar>> FetchDailyBarsAsync(
        string symbol, DateOnly first, DateOnly last, CancellationToken cancellationToken);

    /// <summary>Minute bars from a start through an end, for intraday evaluation.</summary>
    Task<IReadOnlyList<Bar>> FetchMinuteBarsAsync(
        string symbol, DateTimeOffset start, DateTimeOffset until, CancellationToken cancellationToken);

    /// <summary>The freshest quote the venue will give for one instrument.</summary>
    Task<Quote> FetchQuoteAsync(string symbol, CancellationToken cancellationToken);

    /// <summary>Live events for an open session. Ends when cancelled.</summary>
    IAsyncEnumerable<MarketEvent> StreamAsync(
        IReadOnlyCollection<string> symbols, CancellationToken cancellationToken);
}
