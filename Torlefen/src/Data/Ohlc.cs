namespace Torlefen.Data;

/// <summary>
/// Minimal OHLC tuple used by rolling windows and indicators.
/// </summary>
public readonly record struct Ohlc(double Open, double High, double Low, double Close)
{
    /// <summary>
    /// Multiply every leg by a scalar (instrument multiplier, aggregation factor, etc.).
    /// </summary>
    public Ohlc Scale(double factor) => new(Open * factor, High * factor, Low * factor, Close * factor);
}
