using System.Security.Cryptography;
using System.Text;
using Torlefen.Data;
using Torlefen.Strategies;

namespace Torlefen.Backtest;

/// <summary>
/// One instrument's history. A strategy is only ever handed the bars through
/// the current day (<see cref="SeriesThrough"/>), which makes look-ahead
/// impossible by construction rather than by discipline.
///
/// History is *adjusted*: every price before a split or dividend is scaled by
/// the factor that event contributes, so a share count means the same thing on
/// both sides and a 2-for-1 does not look like a 50% crash to any strategy or
/// to the accounting. Each event's factor comes from
/// <see cref="Adjustments.PriceFactor(CorporateAction, double?)"/>, given the
/// close before it.
/// </summary>
public sealed class BacktestInstrument
{
    private readonly Dictionary<DateOnly, int> _index;

    /// <summary><paramref name="source"/> names the feed behind it; empty for data shipped with the project.</summary>
    public BacktestInstrument(
        InstrumentSpec spec, IReadOnlyList<DailyBar> bars,
        IReadOnlyList<CorporateAction>? actions = null, string source = "")
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(bars);
        Spec = spec;
        // Bars are sorted here, so the caller may pass them in any order.
        Bars = [.. bars.OrderBy(b => b.Day)];
        // Actions for other symbols are dropped.
        Actions = [.. (actions ?? []).Where(a => a.Symbol == spec.Symbol).OrderBy(a => a.ExDate)];
        Source = source;
        _index = new(Bars.Count);
        for (int i = 0; i < Bars.Count; i++)
        {
            if (!_index.TryAdd(Bars[i].Day, i))
            {
                throw new ArgumentException($"Two bars on the same day for {spec.Symbol}", nameof(bars));
            }
        }
        Factors = new double[Bars.Count];
        double factor = 1.0;
        // Walk the bars newest-first, crossing each corporate action once;
        // actions after the last bar are skipped.
        int next = Actions.Count - 1;
        // An action dated after the last bar has no bar to attach to.
        while (next >= 0 && Bars.Count > 0 && Actions[next].ExDate > Bars[^1].Day)
        {
            next--;
        }
        for (int i = Bars.Count - 1; i >= 0; i--)
        {
            // This is set before crossing the bar's own actions, so the ex-date bar and everything
            // after it keep the later factor. Only earlier bars are scaled.
            Factors[i] = factor;
            // An action is taken up by the first bar on or after its ex-date. An ex-date on a
            // closed day therefore lands on the next trading bar.
            while (next >= 0
                && Actions[next].ExDate > (i > 0 ? Bars[i - 1].Day : DateOnly.MinValue)
                && Actions[next].ExDate <= Bars[i].Day)
            {
                // The close before the ex-date is passed in, or null for the first bar, where the
                // product scales no bar.
                factor *= Adjustments.PriceFactor(Actions[next], i > 0 ? Bars[i - 1].Close : null);
                next--;
            }
        }
    }

    public InstrumentSpec Spec { get; }
    public string Symbol => Spec.Symbol;
    public IReadOnlyList<DailyBar> Bars { get; }
    public IReadOnlyList<CorporateAction> Actions { get; }
    /// <summary>Where the bars came from, for the record; empty when they shipped with the project.</summary>
    public string Source { get; }

    /// <summary>Cumulative adjustment to apply to a price taken on bar <c>i</c>.</summary>
    internal double[] Factors { get; }

    /// <summary>Index of <paramref name="day"/>, or <c>-1</c> if the market was shut.</summary>
    public int IndexOf(DateOnly day) => _index.GetValueOrDefault(day, -1);

    /// <summary>Number of bars on or before <paramref name="day"/>.</summary>
    public int CountThrough(DateOnly day)
    {
        // Binary search for the first bar after the given day. A day before all bars gives 0, and
        // one after all bars gives Bars.Count.
        int lo = 0, hi = Bars.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (Bars[mid].Day <= day)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        return lo;
    }

    /// <summary>What the strategy is allowed to see at the close of <paramref name="day"/>.</summary>
    public BarSeries SeriesThrough(DateOnly day) => new(Bars, Factors, CountThrough(day));

    /// <summary>
    /// Rebuilt rather than sliced, so factors come only from actions known by that day.
    /// </summary>
    internal BacktestInstrument Through(DateOnly day)
        => new(Spec, [.. Bars.Where(b => b.Day <= day)], [.. Actions.Where(a => a.ExDate <= day)], Source);
}

/// <summary>
/// Everything a backtest runs against: every instrument, every session.
/// </summary>
public sealed class BacktestDataset
{
    private readonly Dictionary<string, BacktestInstrument> _bySymbol;

    /// <summary>
    /// <paramref name="calendar"/> is the exchange session calendar; it is
    /// merged with every day any instrument has a bar.
    /// </summary>
    /// <param name="dataOnly">
    /// Instruments carried as data but never traded; they may be quoted in
    /// another currency.
    /// </param>
    public BacktestDataset(
        IEnumerable<BacktestInstrument> instruments, string currency, IEnumerable<DateOnly>? calendar = null,
        IEnumerable<string>? dataOnly = null)
    {
        ArgumentNullException.ThrowIfNull(instruments);
        // Ordinal order makes instrument order, and so the fingerprint, independent of input order
        // and culture.
        Instruments = [.. instruments.OrderBy(i => i.Symbol, StringComparer.Ordinal)];
        Currency = currency;
        // Throws if two instruments share a symbol.
        _bySymbol = Instruments.ToDictionary(i => i.Symbol, StringComparer.Ordinal);
        Sessions = [.. Instruments.SelectMany(i => i.Bars.Select(b => b.Day)).Distinct().Order()];
        // A day with any bar is always a calendar session, even if the calendar omits it.
        Calendar = [.. (calendar ?? []).Concat(Sessions).Distinct().Order()];
        DataOnly = new SortedSet<string>(dataOnly ?? [], StringComparer.Ordinal);
        // Data-only instruments are exempt from the currency check.
        BacktestInstrument? wrong = Instruments.FirstOrDefault(
            i => i.Spec.QuoteCurrency != currency && !DataOnly.Contains(i.Symbol));
        if (wrong is not null)
        {
            throw new ArgumentException(
                $"{wrong.Symbol} is in {wrong.Spec.QuoteCurrency}, the backtest is in {currency}", nameof(instruments));
        }
    }

    public IReadOnlyList<BacktestInstrument> Instruments { get; }
    public IEnumerable<BacktestInstrument> Tradable => Instruments.Where(i => !DataOnly.Contains(i.Symbol));
    public IReadOnlySet<string> DataOnly { get; }
    public string Currency { get; }
    /// <summary>Every day any instrument traded, ascending — the union, including gaps.</summary>
    public IReadOnlyList<DateOnly> Sessions { get; }
    /// <summary>
    /// The days the venue is open, ascending — the calendar passed in together
    /// with <see cref="Sessions"/>.
    /// </summary>
    public IReadOnlyList<DateOnly> Calendar { get; }

    /// <summary>
    /// The first calendar session after <paramref name="day"/>; for crypto the
    /// next day. <c>null</c> at the end of the calendar.
    /// </summary>
    public DateOnly? NextSession(DateOnly day)
    {
        // Crypto trades every calendar day, so the calendar is not consulted.
        if (IsCrypto)
        {
            return day.AddDays(1);
        }
        int lo = 0, hi = Calendar.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (Calendar[mid] <= day)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        // Past the last calendar day there is no next session.
        return lo < Calendar.Count ? Calendar[lo] : null;
    }

    /// <summary>
    /// An empty dataset is never crypto. Data-only instruments don't count, and a dataset holding
    /// only data-only instruments counts as crypto.
    /// </summary>
    public bool IsCrypto => Instruments.Count > 0 && Tradable.All(i => i.Spec.AssetClass == "crypto");
    /// <summary>
    /// This is the annualisation factor: crypto uses every day, equities use trading days.
    /// </summary>
    public int PeriodsPerYear => IsCrypto ? 365 : 252;

    public BacktestInstrument? this[string symbol] => _bySymbol.GetValueOrDefault(symbol);

    public BacktestDataset Through(DateOnly day)
        => new(Instruments.Select(i => i.Through(day)), Currency, Calendar, DataOnly);

    /// <summary>The same universe restricted to one window, for walk-forward tests.</summary>
    public BacktestDataset Between(DateOnly from, DateOnly to) => new(
        Instruments
            .Select(i => new BacktestInstrument(
                i.Spec,
                [.. i.Bars.Where(b => b.Day >= from && b.Day <= to)],
                [.. i.Actions.Where(a => a.ExDate > from && a.ExDate <= to)],
                i.Source))
            .Where(i => i.Bars.Count > 0),
        Currency, [.. Calendar.Where(d => d >= from)], DataOnly);

    /// <summary>
    /// A digest of exactly what the run consumed: the currency, every
    /// instrument's terms, every bar, every corporate action.
    /// </summary>
    public string Fingerprint()
    {
        StringBuilder sb = new();
        sb.Append(Currency).Append('\n');
        // The calendar is recorded only when it adds days beyond the bars, and then only by its
        // count and last day.
        if (Calendar.Count > Sessions.Count)
        {
            sb.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"calendar {Calendar.Count} {Calendar[^1]:yyyy-MM-dd}\n"));
        }
        foreach (BacktestInstrument i in Instruments)
        {
            InstrumentSpec s = i.Spec;
            // Invariant culture keeps the digest identical across machine locales.
            sb.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{s.Venue}|{s.Symbol}|{s.AssetClass}|{s.QuoteCurrency}|{s.TickSize}|{s.LotSize}|{s.MinSize}|{s.MinNotional}|{s.Fractionable}"));
            sb.Append(DataOnly.Contains(i.Symbol) ? "|data\n" : "\n");
            foreach (DailyBar b in i.Bars)
            {
                // Raw bars are hashed, not adjusted prices. Factors follow from the bars and the
                // actions, which are hashed below.
                sb.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{b.Day:yyyy-MM-dd},{b.Open:R},{b.High:R},{b.Low:R},{b.Close:R},{b.Volume:R}\n"));
            }
            foreach (CorporateAction a in i.Actions)
            {
                sb.Append(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{a.Kind},{a.ExDate:yyyy-MM-dd},{a.Ratio},{a.CashAmount}\n"));
            }
        }
        // This is a lowercase hex SHA-256 of the UTF-8 text.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// Session open and close, in UTC.
    /// </summary>
    public (DateTimeOffset Open, DateTimeOffset Close) SessionTimes(DateOnly day) =>
        IsCrypto
            ? (new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero), new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).AddDays(1))
            : (NewYork(day, new TimeOnly(9, 30)), NewYork(day, new TimeOnly(16, 0)));

    private static DateTimeOffset NewYork(DateOnly day, TimeOnly time)
    {
        DateTime local = day.ToDateTime(time);
        // The offset is looked up for that date, so daylight saving is respected. For example,
        // 09:30 becomes 13:30 UTC in summer and 14:30 UTC in winter.
        return new DateTimeOffset(local, NewYorkZone.GetUtcOffset(local)).ToUniversalTime();
    }

    /// <summary>
    /// If this zone is missing on the host, the type fails to initialise.
    /// </summary>
    private static readonly TimeZoneInfo NewYorkZone =
        TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
}
