/*
 * Derives a coin's base asset, preferring the instrument's BaseCurrency and otherwise parsing the
 * symbol.
 */
using Torlefen.Data;

namespace Torlefen.Strategies;

/// <summary>
/// The base asset of an instrument, found on the instrument or the symbol itself.
/// </summary>
public static class Symbols
{
    /// <summary>
    /// Suffixes are tried in this order and the first match wins, e.g. "ETHBTC" gives "ETH".
    /// </summary>
    private static readonly string[] Quotes = ["USDT", "USDC", "EUR", "USD", "BTC"];

    public static string BaseOf(InstrumentSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return spec.BaseCurrency ?? BaseOf(spec.Symbol);
    }

    public static string BaseOf(InstrumentSpec? spec, string symbol) => spec is not null ? BaseOf(spec) : BaseOf(symbol);

    public static string BaseOf(string symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // A dash form like "BTC-EUR" gives "BTC"; a leading dash at position 0 is not split.
        var dash = symbol.IndexOf('-', StringComparison.Ordinal);
        if (dash > 0)
        {
            return symbol[..dash];
        }

        foreach (var quote in Quotes)
        {
            // The length check keeps a bare quote such as "EUR" from shrinking to an empty string;
            // matching ignores case.
            if (symbol.Length > quote.Length && symbol.EndsWith(quote, StringComparison.OrdinalIgnoreCase))
            {
                return symbol[..^quote.Length];
            }
        }

        return symbol;
    }
}
