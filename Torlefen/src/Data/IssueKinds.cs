namespace Torlefen.Data;

/// <summary>
/// Tipi di anomalia di una serie dati, fissati qui perché i controlli che li riconoscono e
/// l'archivio che li registra restino d'accordo su cosa significano.
/// </summary>
public static class IssueKinds
{
    /// <summary>Due barre per lo stesso giorno o minuto.</summary>
    public const string Duplicate = "duplicate";
    /// <summary>Manca una barra attesa.</summary>
    public const string Gap = "gap";
    /// <summary>Un valore nullo, negativo o non finito.</summary>
    public const string NonPositive = "non_positive";
    /// <summary>Massimo inferiore al minimo o prezzi fuori dall'intervallo.</summary>
    public const string HighBelowLow = "high_below_low";
    /// <summary>Salto anomalo rispetto ai rendimenti recenti.</summary>
    public const string Jump = "jump";
    /// <summary>Serie ferma mentre nella finestra di mercato il prezzo cambia.</summary>
    public const string Stale = "stale";

    /// <summary>
    /// Le anomalie che invalidano il dato e rendono sospetto ciò che lo usa; le altre sono
    /// informazioni utili ma non mettono in discussione i valori presenti.
    /// </summary>
    public static bool MakesSuspect(string kind) =>
        kind is NonPositive or HighBelowLow or Jump or Duplicate;
}

/// <summary>Un'anomalia trovata nella serie, con l'intervallo di dati che coinvolge.</summary>
public sealed record QualityFinding(string Kind, DateTimeOffset StartsAt, DateTimeOffset EndsAt, string Detail);
