namespace Torlefen.Backtest;

/// <summary>Result of <see cref="Validation.Combinatorial"/>: the variant chosen in each split and the Sharpe of every held-out path built from those choices.</summary>
public sealed record CombinatorialResult(
    int Groups,
    int TestGroups,
    int Splits,
    int Purge,
    int Embargo,
    IReadOnlyList<int> Chosen,
    IReadOnlyList<double> PathSharpes)
{
    /// <summary>Number of held-out paths.</summary>
    public int Paths => PathSharpes.Count;

    /// <summary>Mean path Sharpe.</summary>
    public double MeanSharpe => PathSharpes.Count > 0 ? PathSharpes.Average() : 0;

    /// <summary>Worst path Sharpe.</summary>
    public double WorstSharpe => PathSharpes.Count > 0 ? PathSharpes.Min() : 0;

    /// <summary>Share of held-out paths with a positive Sharpe.</summary>
    public double PositiveShare => PathSharpes.Count > 0 ? (double)PathSharpes.Count(s => s > 0) / PathSharpes.Count : 0;
}

/// <summary>Result of <see cref="Validation.Overfitting"/>: the share of halvings in which the variant best in sample ranks no better than the median out of sample, with the logit of its rank in each.</summary>
public sealed record OverfittingResult(int Groups, int Combinations, int Variants, double Probability, IReadOnlyList<double> Logits);

/// <summary>Out-of-sample checks for choosing among variants.</summary>
public static class Validation
{
    /// <summary>Each variant's value, capped at the mean over its neighbourhood: the variants whose every position is within one step of its own, itself included.</summary>
    public static double[] PlateauScores(IReadOnlyList<Variant> variants, IReadOnlyList<double> values)
    {
        ArgumentNullException.ThrowIfNull(variants);
        ArgumentNullException.ThrowIfNull(values);

        var scores = new double[variants.Count];
        for (var v = 0; v < variants.Count; v++)
        {
            var sum = 0d;
            var count = 0;
            for (var n = 0; n < variants.Count; n++)
            {
                if (Neighbours(variants[v].Position, variants[n].Position))
                {
                    sum += values[n];
                    count++;
                }
            }
            // The neighbourhood always includes the variant itself, so count is at least one. A
            // lone peak is pulled down to its surroundings: value 1.0 with neighbourhood mean 0.6
            // scores 0.6, while a variant below its neighbourhood mean keeps its own value.
            scores[v] = Math.Min(values[v], sum / count);
        }
        return scores;
    }

    /// <summary>Index of the variant with the highest plateau score; the first one wins a tie.</summary>
    public static int ChoosePlateau(IReadOnlyList<Variant> variants, IReadOnlyList<double> values)
    {
        var scores = PlateauScores(variants, values);
        var best = 0;
        // Strict comparison keeps the earliest index on ties.
        for (var v = 1; v < scores.Length; v++)
            if (scores[v] > scores[best])
                best = v;
        return best;
    }

    /// <summary>1% of the series, rounded up, and at least one bar.</summary>
    public static int DefaultGap(int observations) => Math.Max(1, (int)Math.Ceiling(observations * 0.01));

    /// <summary>Anchored walk-forward: the series is cut into <paramref name="windows"/> + 1 equal parts, and for each part after the first the plateau variant is chosen on everything before it, less <paramref name="purge"/> bars, then scored over that part. The last window runs to the end of the series.</summary>
    /// <param name="purge">Bars left out between training and the window scored. Defaults to <see cref="DefaultGap"/>.</param>
    public static WalkForwardResult WalkForward(IReadOnlyList<Variant> variants, IReadOnlyList<double[]> returns, int windows = 4, int? purge = null)
    {
        int observations = CheckShape(variants, returns);

        int gap = purge ?? DefaultGap(observations);
        // With 1000 bars and 4 windows, size is 200 and the gap is 10. The first window scores
        // bars 200..400 after training on 0..190. The remainder of the division goes to the last
        // window.
        int size = observations / (windows + 1);
        if (windows < 1 || size < 2 + gap)
            return null;

        var results = new List<WalkForwardWindow>();
        var chained = new List<double>();
        for (var w = 0; w < windows; w++)
        {
            var from = (w + 1) * size;
            var to = w == windows - 1 ? observations : from + size;
            // The size check keeps at least two training bars even in the first window.
            var trainTo = from - gap;

            var scores = returns.Select(r => ReturnSums.Of(r, 0, trainTo).Sharpe).ToArray();
            var chosen = ChoosePlateau(variants, scores);
            var tested = returns[chosen][from..to];
            // Only the scored pieces are joined, each chosen without seeing its own bars.
            chained.AddRange(tested);
            results.Add(new WalkForwardWindow(w + 1, 0, trainTo, from, to, chosen, Compound(tested), ReturnSums.Of(tested, 0, tested.Length).Sharpe));
        }

        var all = chained.ToArray();
        return new WalkForwardResult(results, gap, Compound(all), ReturnSums.Of(all, 0, all.Length).Sharpe);
    }

    /// <summary>Combinatorial purged cross-validation: the series is cut into <paramref name="groups"/> contiguous blocks and every choice of <paramref name="testGroups"/> of them is held out in turn. The plateau variant is chosen on the remaining bars and its returns over the held-out blocks are joined into paths. Returns null when a block is too short for the gaps.</summary>
    /// <param name="purge">Training bars dropped before each held-out block. Defaults to <see cref="DefaultGap"/>.</param>
    /// <param name="embargo">Training bars dropped after each held-out block. Defaults to <see cref="DefaultGap"/>.</param>
    public static CombinatorialResult Combinatorial(IReadOnlyList<Variant> variants, IReadOnlyList<double[]> returns, int groups = 6, int testGroups = 2, int? purge = null, int? embargo = null)
    {
        int observations = CheckShape(variants, returns);

        ArgumentOutOfRangeException.ThrowIfLessThan(groups, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(testGroups, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(testGroups, groups);

        int before = purge ?? DefaultGap(observations);
        int after = embargo ?? DefaultGap(observations);
        var bounds = Bounds(observations, groups);
        // Every block needs at least 2 + purge + embargo bars.
        if (bounds.Any(b => b.To - b.From < 2 + before + after))
            return null;

        var splits = Combinations(groups, testGroups);
        var chosen = new int[splits.Count];
        // Each block is held out in C(groups - 1, testGroups - 1) splits, so every list ends up
        // the same length. Path p joins the p-th piece of every block, so 6 groups with 2 held out
        // give 15 splits and 5 paths.
        var paths = Enumerable.Range(0, groups).Select(_ => new List<double[]>()).ToArray();

        for (var c = 0; c < splits.Count; c++)
        {
            var held = splits[c];
            var train = new bool[observations];
            for (var g = 0; g < groups; g++)
            {
                if (Array.IndexOf(held, g) >= 0)
                    continue;
                for (var i = bounds[g].From; i < bounds[g].To; i++)
                    train[i] = true;
            }
            // Gaps are cleared only after all training blocks are set, so a later block cannot
            // mark them again. The gaps are clamped to the ends of the series.
            foreach (var g in held)
            {
                for (var i = Math.Max(0, bounds[g].From - before); i < bounds[g].From; i++) train[i] = false;
                for (var i = bounds[g].To; i < Math.Min(observations, bounds[g].To + after); i++) train[i] = false;
            }

            var scored = returns.Select(r => Masked(r, train)).ToArray();
            chosen[c] = Validation.ChoosePlateau(variants, scored.Select(s => s.Sharpe).ToArray());
            foreach (var g in held)
                paths[g].Add(returns[chosen[c]][bounds[g].From..bounds[g].To]);
        }

        // Every block's list has the same length, so block 0 gives the path count.
        var sharpes = new double[paths[0].Count];
        for (var p = 0; p < sharpes.Length; p++)
        {
            var path = paths.SelectMany(g => g[p]).ToArray();
            sharpes[p] = ReturnSums.Of(path, 0, path.Length).Sharpe;
        }
        return new CombinatorialResult(groups, testGroups, splits.Count, before, after, chosen, sharpes);
    }

    /// <summary>Probability of backtest overfitting: for every halving of <paramref name="groups"/> blocks, the variant with the best in-sample Sharpe is ranked among all variants on the other half, and the result is the share of halvings whose rank logit is not above zero. Returns null with fewer than two variants or fewer than four blocks.</summary>
    public static OverfittingResult Overfitting(IReadOnlyList<double[]> returns, int groups = 16)
    {
        ArgumentNullException.ThrowIfNull(returns);
        if (returns.Count < 2)
            return null;
        var observations = returns[0].Length;
        if (returns.Any(r => r.Length != observations))
            throw new ArgumentException("Every variant needs returns on the same sessions", nameof(returns));

        // Each block gets at least four bars, and the count is made even so the halves are equal.
        // With 30 bars, min(16, 7) = 7 becomes 6.
        groups = Math.Min(groups, observations / 4) / 2 * 2;
        if (groups < 4)
            return null;

        var bounds = Bounds(observations, groups);
        // Per-block sums are computed once so each halving is built by adding them rather than
        // rescanning the returns.
        var blocks = new ReturnSums[returns.Count, groups];
        for (var v = 0; v < returns.Count; v++)
            for (var g = 0; g < groups; g++)
                blocks[v, g] = ReturnSums.Of(returns[v], bounds[g].From, bounds[g].To);

        var logits = new List<double>();
        var outOfSample = new double[returns.Count];
        // Both a halving and its complement are visited. With 16 blocks that is C(16, 8) = 12870
        // halvings.
        foreach (var held in Combinations(groups, groups / 2))
        {
            var inSample = new bool[groups];
            foreach (var g in held)
                inSample[g] = true;

            var chosen = -1;
            var best = double.NegativeInfinity;
            for (var v = 0; v < returns.Count; v++)
            {
                var inSampleSums = default(ReturnSums);
                var outOfSampleSums = default(ReturnSums);
                for (var g = 0; g < groups; g++)
                    if (inSample[g]) inSampleSums += blocks[v, g];
                    else { outOfSampleSums += blocks[v, g]; outOfSample[v] = outOfSampleSums.Sharpe; }

                // Strict comparison keeps the first variant on an equal in-sample Sharpe.
                if (inSampleSums.Sharpe > best)
                {
                    best = inSampleSums.Sharpe;
                    chosen = v;
                }
            }

            // below, then tied. ties count half so an exact tie sits at the 50% line rather than being read as being beaten.
            var worse = 0d;
            var ties = 0d;
            for (var v = 0; v < returns.Count; v++)
            {
                if (v == chosen)
                    continue;
                if (outOfSample[v] < outOfSample[chosen])
                    worse++;
                else if (outOfSample[v] == outOfSample[chosen])
                    ties++;
            }
            // The rank is kept strictly inside 0 and 1, from 1/(N+1) to N/(N+1), so the logit
            // stays finite. With 5 variants, beating 2 and tying none gives (1 + 2) / 6 = 0.5, a
            // logit of 0, which counts as overfit.
            var omega = (1 + worse + ties / 2) / (returns.Count + 1);
            logits.Add(Math.Log(omega / (1 - omega)));
        }

        return new OverfittingResult(
            groups,
            logits.Count,
            returns.Count,
            logits.Count(l => l <= 0) / (double)logits.Count,
            logits);
    }

    /// <summary>What the stream of returns would grow to, compounded rather than summed.</summary>
    public static double Compound(IEnumerable<double> returns)
    {
        ArgumentNullException.ThrowIfNull(returns);
        var equity = 1d;
        foreach (var r in returns)
            equity *= 1 + r;
        // An empty stream gives 0.
        return equity - 1;
    }

    /// <summary>The C(<paramref name="n"/>, <paramref name="k"/>) subsets of 0 .. <paramref name="n"/> - 1, in lexicographic order.</summary>
    internal static List<int[]> Combinations(int n, int k)
    {
        var all = new List<int[]>();
        var picked = new int[k];
        for (var i = 0; i < k; i++)
            picked[i] = i;

        while (true)
        {
            // A copy is stored because picked is changed in place. For n = 4 and k = 2 the order
            // is 01, 02, 03, 12, 13, 23.
            all.Add(picked.ToArray());
            var next = k - 1;
            // Position i can reach at most n - k + i. This finds the rightmost position that can
            // still move up.
            while (next >= 0 && picked[next] == n - k + next)
                next--;
            // With k = 0 the single empty subset is returned.
            if (next < 0)
                return all;

            picked[next]++;
            for (var i = next + 1; i < k; i++)
                picked[i] = picked[i - 1] + 1;
        }
    }

    // proportional, so block sizes differ by at most one bar.
    private static (int From, int To)[] Bounds(int length, int groups)
    {
        var bounds = new (int, int)[groups];
        for (var g = 0; g < groups; g++)
            bounds[g] = ((int)((long)length * g / groups), (int)((long)length * (g + 1) / groups));
        return bounds;
    }

    private static ReturnSums Masked(double[] returns, bool[] mask)
    {
        var sums = default(ReturnSums);
        for (var i = 0; i < returns.Length; i++)
            if (mask[i])
                sums += new ReturnSums(1, returns[i], returns[i] * returns[i]);
        return sums;
    }

    private static bool Neighbours(IReadOnlyList<int> a, IReadOnlyList<int> b)
    {
        for (var i = 0; i < a.Count; i++)
            if (Math.Abs(a[i] - b[i]) > 1)
                return false;
        return true;
    }

    private static int CheckShape(IReadOnlyList<Variant> variants, IReadOnlyList<double[]> returns)
    {
        ArgumentNullException.ThrowIfNull(variants);
        ArgumentNullException.ThrowIfNull(returns);
        // A non-empty list guarantees returns[0] exists.
        if (variants.Count == 0 || variants.Count != returns.Count)
            throw new ArgumentException("One return series per variant", nameof(returns));
        var observations = returns[0].Length;
        if (returns.Any(r => r.Length != observations))
            throw new ArgumentException("Every variant needs returns on the same sessions", nameof(returns));
        return observations;
    }
}
