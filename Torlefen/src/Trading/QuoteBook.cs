using System.Collections.Concurrent;
using System.Net.Http;
using Torlefen.Core;
using Torlefen.Data;

namespace Torlefen.Trading;

/// <summary>
/// The quotes as the broker gives them, on the way to the daemon.
/// </summary>
/// <remarks>
/// The book keeps the latest quote of each symbol, and asks the source when the
/// one it keeps is older than <see cref="MaxAge"/> or when it keeps none.
/// </remarks>
public sealed class QuoteBook
{
    private readonly IClock clock;
    private readonly Func<string, CancellationToken, Task<Quote?>>? fetch;
    /// <summary>
    /// Symbols match case-sensitively, so "btc" and "BTC" are kept apart.
    /// </summary>
    private readonly ConcurrentDictionary<string, Quote> _quotes
        = new(StringComparer.Ordinal);

    /// <summary>The age up to which a kept quote is given back without asking the source.</summary>
    public TimeSpan MaxAge { get; init; } = TimeSpan.FromSeconds(60);

    /// <param name="fetch">
    /// Where the quote of a symbol is read, when the book holds none fresh enough.
    /// </param>
    public QuoteBook(IClock clock, Func<string, CancellationToken, Task<Quote?>>? fetch = null)
    {
        this.clock = clock;
        this.fetch = fetch;
    }

    /// <summary>Keeps a quote, when it is the latest of its symbol.</summary>
    public void Put(Quote quote)
    {
        ArgumentNullException.ThrowIfNull(quote);
        // A quote older than the one kept is dropped, so a late answer never overwrites a newer
        // one. A quote with an equal timestamp replaces the kept one.
        _quotes.AddOrUpdate(quote.Symbol, quote,
            (_, old) => quote.At >= old.At ? quote : old);
    }

    /// <summary>
    /// The quote cached, when it is fresh, otherwise the source asked, and what it
    /// held before when it answers with nothing newer.
    /// </summary>
    public async Task<Quote?> GetAsync(string symbol, CancellationToken cancellationToken)
    {
        // The bound is inclusive, so a quote exactly MaxAge old is still served.
        if (_quotes.TryGetValue(symbol, out Quote? cached)
            && clock.UtcNow - cached.At <= MaxAge)
        {
            return cached;
        }

        Quote? asked = await ConfirmAsync(symbol, cancellationToken).ConfigureAwait(false);
        // When the source gives nothing, the stale quote is returned. The result is null only when
        // neither exists.
        return asked ?? cached;
    }

    /// <summary>
    /// The source asked, regardless of the quotes held; the quote it gives is kept.
    /// Null when there is no source or when it fails.
    /// </summary>
    public async Task<Quote?> ConfirmAsync(string symbol, CancellationToken cancellationToken)
    {
        if (fetch is null)
        {
            return null;
        }

        // The cancellation test covers all three types, so once the caller cancels, none of them
        // is swallowed. Any other exception propagates too.
        try
        {
            Quote? asked = await fetch(symbol, cancellationToken).ConfigureAwait(false);
            if (asked is not null)
            {
                Put(asked);
            }
            return asked;
        }
        catch (Exception exception) when (exception is MarketDataException
            or HttpRequestException or TaskCanceledException
            && !cancellationToken.IsCancellationRequested)
        {
            // The caller falls back to the quote cached.
            return null;
        }
    }
}
