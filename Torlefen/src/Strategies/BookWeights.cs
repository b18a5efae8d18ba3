namespace Torlefen.Strategies;

/// <summary>
/// The weighting layer's shared helpers: an instrument's price, its current share of the
/// account, and the reduction of an intent's target weight by a multiplier.
/// </summary>
public static class BookWeights
{
    /// <summary>
    /// The instrument's last close, or the held average price where no bars have been
    /// read for it, or zero where it is not held either.
    /// </summary>
    public static decimal Price(StrategyContext context, string symbol)
    {
        ArgumentNullException.ThrowIfNull(context);

        var bars = context.Bars(symbol);
        // The last bar's close is cast to decimal. Only when no bars have been read does the held
        // average price stand in.
        return bars.Count > 0 ? (decimal) bars.Close(bars.Count - 1) : context.Portfolio.Of(symbol)?.AveragePrice ?? 0m;
    }

    /// <summary>
    /// Each instrument's current share of the account, at its current price. Zero where
    /// nothing is held or the account's equity is not positive.
    /// </summary>
    public static decimal Current(StrategyContext context, string symbol)
    {
        ArgumentNullException.ThrowIfNull(context);

        var current = context.Portfolio.Of(symbol);
        var equity = context.Portfolio.Equity;
        // Only a positive quantity counts, so a short or empty position gives a share of zero.
        return current is not null && current.Quantity > 0 && equity > 0
            ? current.Quantity * Price(context, symbol) / equity
            : 0m;
    }

    /// <summary>
    /// The intent with <paramref name="multiplier" /> of its own target weight, or unchanged
    /// where that is no reduction or the target is no increase on what is already held.
    /// </summary>
    public static Intent Reduce(StrategyContext context, Intent intent, decimal multiplier, string code)
    {
        ArgumentNullException.ThrowIfNull(intent);

        // A multiplier of 1 or more would not reduce the weight, so the intent is returned as it
        // is.
        if (intent.TargetWeight is not { } target || multiplier >= 1m) return intent;

        var current = Current(context, intent.Symbol);
        // Only increases are reduced. A target at or below the held share is returned unchanged.
        if (target <= current) return intent;

        // The reduced weight is truncated to six decimals and never goes below what is
        // already held.
        var kept = Math.Max(current, Math.Round(Math.Max(0m, multiplier) * target, 6, MidpointRounding.ToZero));
        // Since kept is never below current, this means the reduced target adds nothing. Example:
        // target 0.10, held 0.04, multiplier 0.3 gives 0.03, kept at 0.04; with multiplier 0.5 it
        // gives 0.05.
        if (kept <= current)
        {
            // A slot already held needs no order; a slot not yet held loses its stop too.
            if (intent.Stop is not null || intent.StopOffset is not null)
            {
                // With nothing held, the stops are dropped along with the target. With something
                // held, they stay on the position.
                return current <= 0m
                    ? (intent with {TargetWeight = null, Stop = null, StopOffset = null}).Adjusted("no_orders")
                    : (intent with {TargetWeight = null}).Adjusted("no_orders");
            }
            // Without stops, the target is pinned to the held share, so no order follows.
            return (intent with {TargetWeight = current}).Adjusted(code);
        }
        return (intent with {TargetWeight = kept}).Adjusted(code);
    }
}
