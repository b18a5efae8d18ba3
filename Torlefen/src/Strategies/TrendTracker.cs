/*
 * Keeps per-period breakout state for one coin and advances it incrementally over a bar series,
 * resuming after the bars already walked. Each step first applies the previous server stop, then
 * updates every period's entry or trailing exit. It then sets Ensemble to the share of active
 * periods. ServerStop becomes the lowest active channel stop, lifted so that it sits at most
 * MaxStop below the close. CryptoTrend reads Ensemble and ServerStop after calling Advance.
 */
namespace Torlefen.Strategies;

/// <summary>
/// The breakout systems of one coin, walked forward bar by bar: each period enters on a close above
/// its earlier highs and leaves on a close below its channel middle, which only rises.
/// </summary>
public sealed class TrendTracker
{
    private bool[] _active = [];
    private double[] _stops = [];
    /// <summary>
    /// Number of bars already processed; the next Advance starts at this index.
    /// </summary>
    private int _walked;
    /// <summary>
    /// First and last days of the walked series, compared on the next call to tell whether the new
    /// series extends it.
    /// </summary>
    private DateOnly? _first;
    private DateOnly? _last;

    public double Ensemble { get; private set; }

    public double? ServerStop { get; private set; }

    public DateOnly? LastDay => _last;

    public IReadOnlyList<bool> Active => _active;

    public TrendTracker Advance(BarSeries bars, CryptoTrendSettings settings)
    {
        ArgumentNullException.ThrowIfNull(bars);
        ArgumentNullException.ThrowIfNull(settings);

        // the walk goes on only while the series still holds the bars already seen
        var continues = _active.Length == settings.Periods.Count
            && bars.Count >= _walked
            && (_walked <= 0 || (bars.FirstDay == _first && bars.Day(_walked - 1) == _last));
        // A changed period count, a shorter series, or a different first day or day at the last
        // walked index forces a replay from bar 0.
        if (!continues)
        {
            Reset(settings);
        }

        for (var i = _walked; i < bars.Count; i++)
        {
            Step(bars, i, settings);
        }

        _walked = bars.Count;
        _first = bars.FirstDay;
        _last = bars.LastDay;
        return this;
    }

    private void Reset(CryptoTrendSettings settings)
    {
        _active = new bool[settings.Periods.Count];
        _stops = new double[settings.Periods.Count];
        _walked = 0;
        _first = null;
        _last = null;
        Ensemble = 0;
        ServerStop = null;
    }

    private void Step(BarSeries bars, int i, CryptoTrendSettings settings)
    {
        var close = bars.Close(i);
        // The stop from the previous bar is checked against this bar's low before any period
        // update, and a hit clears every period. Periods may still re-enter on this same bar.
        if (Ensemble > 0 && ServerStop is { } stop && bars.Low(i) <= stop)
        {
            Array.Clear(_active);
            Ensemble = 0;
            ServerStop = null;
        }

        var entered = false;
        for (var j = 0; j < settings.Periods.Count; j++)
        {
            var period = settings.Periods[j];
            // A period needs `period` earlier bars for its channel, so a period of 5 first acts at
            // bar 5.
            if (i < period)
            {
                continue;
            }

            if (_active[j])
            {
                // Exit on a close below the period's stop; otherwise the stop ratchets up to the
                // channel middle and never falls.
                if (close < _stops[j])
                {
                    _active[j] = false;
                }
                else
                {
                    _stops[j] = Math.Max(_stops[j], Middle(bars, i, period));
                }
            }
            else if (close > HighestBefore(bars, i, period))
            {
                // Entry happens on a close above the highest of the previous `period` closes, e.g.
                // period 5 at bar 5 compares against closes 0 to 4.
                _active[j] = true;
                _stops[j] = Middle(bars, i, period);
                entered = true;
            }
        }

        var count = 0;
        var lowest = double.MaxValue;
        for (var j = 0; j < _active.Length; j++)
        {
            if (_active[j])
            {
                count++;
                lowest = Math.Min(lowest, _stops[j]);
            }
        }

        // e.g. 3 of 9 periods active gives 0.333.
        Ensemble = (double)count / _active.Length;
        if (count == 0)
        {
            ServerStop = null;
            return;
        }

        // e.g. lowest stop 80, close 100 and MaxStop 0.15 give max(80, 85) = 85.
        var floor = Math.Max(lowest, close * (1 - settings.MaxStop));
        // Without a new entry the stop only rises; a bar with a new entry resets it to the floor,
        // which can lower it.
        ServerStop = ServerStop is { } previous && !entered ? Math.Max(previous, floor) : floor;
    }

    private static double HighestBefore(BarSeries bars, int i, int n)
    {
        var highest = double.MinValue;
        // Bar i itself is excluded, so a breakout is measured against earlier closes only.
        for (var k = i - n; k < i; k++)
        {
            highest = Math.Max(highest, bars.Close(k));
        }

        return highest;
    }

    private static double Middle(BarSeries bars, int i, int n)
    {
        var highest = double.MinValue;
        var lowest = double.MaxValue;
        // Bar i is included: the midpoint of the highest and lowest close over the last n bars.
        for (var k = i - n + 1; k <= i; k++)
        {
            var close = bars.Close(k);
            highest = Math.Max(highest, close);
            lowest = Math.Min(lowest, close);
        }

        return (highest + lowest) / 2;
    }
}
