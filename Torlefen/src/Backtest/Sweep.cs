using Torlefen.Strategies;

namespace Torlefen.Backtest;

/// <summary>One point of a family's parameter sweep.</summary>
/// <param name="Index">Its place among the accepted variants, in the grid's enumeration order.</param>
/// <param name="Position">
/// Where each axis of the grid sits, in the order the family declares its parameters.
/// </param>
public sealed record Variant(int Index, StrategyParameters Parameters, IReadOnlyList<int> Position)
{
    public override string ToString() => Parameters.ToString();
}

public static class ParameterGrid
{
    /// <summary>
    /// The cross product of a family's grid. The order is deterministic — later parameters vary
    /// fastest — which is what keeps every seeded split reproducible even when the grid is
    /// overridden.
    /// </summary>
    /// <param name="grids">
    /// Replaces the grid for a parameter by name — how a sweep is narrowed without recompiling the
    /// family. A parameter that is not named here keeps its declared grid.
    /// </param>
    public static IReadOnlyList<Variant> Of(
        IStrategyFamily family,
        IReadOnlyDictionary<string, IReadOnlyList<decimal>>? grids = null)
    {
        ArgumentNullException.ThrowIfNull(family);

        var axes = family.Parameters
            .Select(p =>
            {
                // Duplicates collapse and values sort ascending, so an override of 3, 1, 3 sweeps
                // 1 then 3.
                IReadOnlyList<decimal> values = [.. (grids?.GetValueOrDefault(p.Name) ?? p.Grid).Distinct().Order()];
                return (p.Name, Values: values);
            })
            .ToList();

        // An empty grid, whether declared or overridden, would leave no combinations at all.
        if (axes.Any(a => a.Values.Count is 0))
        {
            throw new ArgumentException("Every parameter needs at least one value on its grid", nameof(grids));
        }

        var variants = new List<Variant>();
        var position = new int[axes.Count];

        // The check comes after each combination is built, so a family with no parameters still
        // yields exactly one variant. The loop ends once every axis has wrapped back to zero.
        do
        {
            var values = new StrategyParameters(
                axes.Select((a, i) => KeyValuePair.Create(a.Name, a.Values[position[i]])));

            // The family may reject some combinations. Only the ones it accepts become variants,
            // numbered back to back.
            if (family.Accepts(values))
            {
                // The position is copied because the counter keeps changing the array after this
                // point.
                variants.Add(new Variant(variants.Count, values, [.. position]));
            }

            // Advance the counter: the last axis ticks every time, and each wrap carries into
            // the one before it.
            for (var axis = axes.Count - 1; axis >= 0; axis--)
            {
                if (++position[axis] < axes[axis].Values.Count)
                {
                    break;
                }

                position[axis] = 0;
            }
        } while (position.Any(p => p > 0));

        return variants;
    }
}

/// <summary>
/// Count, sum, and sum of squares — the whole of a return window, in the three numbers that add.
/// Windows combine by adding their Counts, Sums and Squares.
/// </summary>
internal readonly record struct ReturnSums(int Count, double Sum, double Squares)
{
    public static ReturnSums operator +(ReturnSums a, ReturnSums b)
        => new(a.Count + b.Count, a.Sum + b.Sum, a.Squares + b.Squares);

    public static ReturnSums Of(double[] returns, int from, int to)
    {
        double sum = 0, squares = 0;

        for (var i = from; i < to; i++)
        {
            sum += returns[i];
            squares += returns[i] * returns[i];
        }

        // An inverted range sums nothing and counts zero rather than going negative.
        return new ReturnSums(Math.Max(to - from, 0), sum, squares);
    }

    /// <summary>
    /// Per-bar Sharpe, zero rather than NaN or infinity when the window is too small or has no
    /// spread — a flat window is untradeable, not infinitely good.
    /// </summary>
    public double Sharpe
    {
        get
        {
            if (Count < 2)
            {
                return 0;
            }

            var mean = Sum / Count;
            // Sample variance from the running sums. Returns 1 and 3 give mean 2, variance (10 −
            // 8) / 1 = 2, and Sharpe about 1.41.
            var variance = (Squares - Count * mean * mean) / (Count - 1);

            // Rounding can leave a tiny or even negative variance where there is no spread, so
            // anything below a small floor, or within the rounding error of the sums, counts as flat.
            return variance > 1e-30 && variance * (Count - 1) > Count * (Math.BitIncrement(1.0) - 1.0) * Squares
                ? mean / Math.Sqrt(variance)
                : 0;
        }
    }
}
