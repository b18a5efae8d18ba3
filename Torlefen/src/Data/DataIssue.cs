namespace Torlefen.Data;

/// <summary>
/// Un'anomalia di una serie dati dettagliata nel tempo: una lacuna, la barra duplicata,
/// il salto di prezzo, e simili.
/// </summary>
public sealed record DataIssue(
    Guid Id,
    Guid? InstrumentId,
    string Timeframe,
    string Kind,
    DateTimeOffset StartsAt,
    DateTimeOffset EndsAt,
    string Status,
    int Attempts,
    string? Detail,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
