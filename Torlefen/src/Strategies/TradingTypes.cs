using System.Globalization;

namespace Torlefen.Strategies;

/// <summary>
/// Quando la strategia decide, con l'offset dall'ancora.
/// </summary>
public sealed record DecisionTime(DecisionAnchor Anchor, TimeSpan Offset)
{
    public static DecisionTime AfterClose { get; } = new(DecisionAnchor.Close, TimeSpan.Zero);
}

/// <summary>
/// Una direzione di mercato, non un ordine. Peso di portafoglio; null conserva
/// la posizione attuale. Stop è un prezzo di protezione; StopOffset è la forma
/// indipendente dal prezzo, come frazione dall'ultima chiusura. Adjustments elenca
/// le correzioni applicate all'intento.
/// </summary>
public sealed record Intent(string Symbol, decimal? TargetWeight, string Reason)
{
    public decimal? Stop { get; init; }

    public decimal? StopOffset { get; init; }

    public bool AtClose { get; init; }

    public IReadOnlyList<string> Adjustments { get; init; } = [];

    /// <summary>
    /// Returns a copy with the code appended last. The original intent keeps its list.
    /// </summary>
    public Intent Adjusted(string code) => this with { Adjustments = [.. Adjustments, code] };

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator. A null weight prints "keep", and a
    /// missing stop prints "-".
    /// </summary>
    public override string ToString() =>
        string.Create(
            CultureInfo.InvariantCulture,
            $"{Symbol} {TargetWeight?.ToString(CultureInfo.InvariantCulture) ?? "keep"} stop {Stop?.ToString(CultureInfo.InvariantCulture) ?? "-"} ({Reason})");
}

/// <summary>
/// Posizione netta con la data d'ingresso.
/// La strategia non vede mai prezzi d'ingresso, consegne di ordini o percentuali di P&amp;L:
/// solo la sua quantità, il prezzo medio della posizione, lo stop in vigore e da quando c'è.
/// </summary>
public sealed record Holding(decimal Quantity, decimal AveragePrice, decimal? Stop, DateOnly EnteredOn);

/// <summary>
/// Il portafoglio come lo vede una strategia quando decide: contanti, valore totale e posizioni.
/// </summary>
public sealed class PortfolioView
{
    public PortfolioView(decimal cash, decimal equity, IReadOnlyDictionary<string, Holding> holdings)
    {
        Cash = cash;
        Equity = equity;
        Holdings = holdings;
    }

    public decimal Cash { get; }

    public decimal Equity { get; }

    public IReadOnlyDictionary<string, Holding> Holdings { get; }

    /// <summary>
    /// Returns entries even with zero or negative quantity. Holds counts only positive quantities.
    /// </summary>
    public Holding? Of(string symbol) => Holdings.GetValueOrDefault(symbol);

    public bool Holds(string symbol) => Holdings.TryGetValue(symbol, out var holding) && holding.Quantity > 0m;
}

/// <summary>
/// Barre in ordine crescente, non modificabili; i prezzi arrivano già adattati alla data
/// di decisione con i fattori cumulativi.
/// </summary>
public sealed class BarSeries
{
    /// <summary>
    /// Only the first count bars are visible. Prices scale by each bar's factor over the last
    /// visible one, so the last visible bar stays unscaled. With factors 0.5, 0.5, 1 and count 3,
    /// the first two closes are halved.
    /// </summary>
    internal BarSeries(IReadOnlyList<Torlefen.Data.DailyBar> bars, double[] factors, int count)
    {
        _bars = bars;
        _factors = factors;
        Count = count;
        // An empty series uses 1 to avoid reading index -1.
        _anchor = count > 0 ? factors[count - 1] : 1d;
    }

    private readonly IReadOnlyList<Torlefen.Data.DailyBar> _bars;
    private readonly double[] _factors;
    private readonly double _anchor;

    public static BarSeries Empty { get; } = new([], [], 0);

    public int Count { get; }

    public DateOnly Day(int index) => Bar(index).Day;

    /// Prezzi dello strumento adattati alla data di decisione.
    public Torlefen.Data.Ohlc Prices(int index) => Bar(index).Prices.Scale(_factors[index] / _anchor);

    public double Close(int index) => Bar(index).Close * (_factors[index] / _anchor);

    public double High(int index) => Bar(index).High * (_factors[index] / _anchor);

    public double Low(int index) => Bar(index).Low * (_factors[index] / _anchor);

    /// <summary>
    /// Volume is not scaled by the factors.
    /// </summary>
    public double Volume(int index) => Bar(index).Volume;

    /// Controvalore nella quote della coppia, o chiusura per volume se la barra non lo porta.
    public double Value(int index)
    {
        var bar = Bar(index);
        // Uses the unscaled close, so the value matches the bar's own day.
        return bar.QuoteVolume ?? bar.Close * bar.Volume;
    }

    /// Chiusura non adattata.
    public double RealClose(int index) => Bar(index).Close;

    /// <summary>
    /// Binary search over the visible bars, relying on ascending days. Returns the last index with
    /// Day on or before day, or -1 if every bar is later.
    /// </summary>
    public int IndexThrough(DateOnly day)
    {
        var low = 0;
        var high = Count;

        while (low < high)
        {
            var middle = (low + high) / 2;

            if (_bars[middle].Day <= day)
                low = middle + 1;
            else
                high = middle;
        }

        return low - 1;
    }

    public DateOnly? FirstDay => Count > 0 ? _bars[0].Day : null;

    public DateOnly? LastDay => Count > 0 ? _bars[Count - 1].Day : null;

    /// <summary>
    /// Oldest first, ending at the last visible bar. Returns fewer than length values when Count is
    /// smaller.
    /// </summary>
    public double[] Closes(int length)
    {
        var usable = Math.Min(length, Count);
        var values = new double[usable];

        for (var i = 0; i < usable; i++)
            values[i] = Close(Count - usable + i);

        return values;
    }

    /// <summary>
    /// Bounds come from Count, so bars past it stay unreachable.
    /// </summary>
    private Torlefen.Data.DailyBar Bar(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Count);
        return _bars[index];
    }
}
