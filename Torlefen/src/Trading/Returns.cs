namespace Torlefen.Trading;

/// <summary>
/// The portfolio's return series — equity plus the cash flows between consecutive snapshots
/// yield one chain-linked figure a movement is measured against. Pure arithmetic, so the
/// time-weighting is testable without a database behind it.
/// </summary>
public static class Returns
{
    /// <summary>
    /// One period: the equity move once a flow is stripped out. A basis of zero or less
    /// (a book that opened from nothing) counts as no move.
    /// </summary>
    public static decimal Step(decimal previousEquity, decimal equity, decimal flow)
    {
        // The flow counts as arriving before the period's move. For example, 100 plus a 50 deposit
        // growing to 165 gives 1.1.
        var basis = previousEquity + flow;
        return basis <= 0m ? 1m : equity / basis;
    }

    /// <summary>
    /// Time-weighted return of a series of (equity, cumulative flows) points — the compounded
    /// <see cref="Step" />s, so deposits and withdrawals land in the denominator rather than
    /// counting as return.
    /// </summary>
    public static decimal TimeWeighted(IReadOnlyList<(decimal Equity, decimal Flows)> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        var product = 1m;
        // Fewer than two points leaves the product at 1, so the result is 0.
        for (var i = 1; i < points.Count; i++)
            product *= Step(points[i - 1].Equity, points[i].Equity,
                points[i].Flows - points[i - 1].Flows);

        return product - 1m;
    }

    /// <summary>
    /// The money a movement shows purely because the USD→EUR rate moved — every USD flow
    /// converted at the current rate instead of its own rate; flows without a positive rate
    /// are skipped.
    /// </summary>
    public static decimal FxEffect(IEnumerable<(decimal Usd, decimal Rate)> flows, decimal rateNow)
    {
        ArgumentNullException.ThrowIfNull(flows);
        // A non-positive current rate would divide by zero.
        if (rateNow <= 0m) return 0m;

        // Dividing by a rate converts USD to EUR. For example, 100 USD booked at 1.25 and now at
        // 1.0 gives 100 × (1 − 0.8) = 20.
        return flows.Where(f => f.Rate > 0m).Sum(f => f.Usd * (1m / rateNow - 1m / f.Rate));
    }
}
