using System;

namespace Torlefen.Data;

/// <summary>Price bar with decimal precision used for research.</summary>
public sealed record ResearchBar(DateTimeOffset OpensAt, decimal Open, decimal High, decimal Low, decimal Close, decimal Volume)
{
    /// <summary>Optional quote volume.</summary>
    public decimal? QuoteVolume { get; init; }

    /// <summary>Optional trade count.</summary>
    public long? Trades { get; init; }

    /// <summary>Converts to a bar with double values.</summary>
    public Bar ToBar()
        => new(OpensAt, (double)Open, (double)High, (double)Low, (double)Close, (double)Volume)
        { QuoteVolume = QuoteVolume is null ? null : (double)QuoteVolume.Value };
}
