namespace Torlefen.Server;

/// <summary>Una riga ricca del giornale: quanto ciascun trade ha consumato e restituito, riga
/// per riga, con i motivi dell'acquisto e della vendita.</summary>
internal sealed record TradeRow(
    Guid Id,
    string Symbol,
    string? Name,
    string? Strategy,
    string? Account,
    string Currency,
    DateTimeOffset OpenedAt,
    DateTimeOffset ClosedAt,
    decimal Quantity,
    decimal EntryPrice,
    decimal ExitPrice,
    decimal Realized,
    decimal RealizedEur,
    decimal Fees,
    string? ExitReason,
    string? ExitCode,
    IReadOnlyList<WhyLine> Bought,
    IReadOnlyList<WhyLine> Sold,
    decimal? EntrySlipBp,
    decimal? ExitSlipBp)
{
    /// <summary>Guadagno o perdita in percentuale del controvalore d'ingresso.
    /// Calcolato, non persistito.</summary>
    public decimal Percent => (EntryPrice * Quantity) == 0m
        ? 0m
        : Realized / (EntryPrice * Quantity) * 100m;
}
