namespace Torlefen.Brokers;

/// <summary>Configurazione del broker Alpaca.</summary>
public sealed record AlpacaOptions
{
    /// <summary>Dati di mercato.</summary>
    public Uri DataUrl { get; init; } = new("https://data.alpaca.markets");

    /// <summary>Paper trading.</summary>
    public Uri TradingUrl { get; init; } = new("https://paper-api.alpaca.markets");

    /// <summary>Stream delle quotazioni in tempo reale — piano gratuito.</summary>
    public Uri StreamUrl { get; init; } = new("wss://stream.data.alpaca.markets/v2/iex");

    /// <summary>Titoli massimi sul piano gratuito.</summary>
    public int MaxStreamSymbols { get; init; } = 30;

    /// <summary>Ritardo dei dati SIP.</summary>
    public TimeSpan SipDelay { get; init; } = TimeSpan.FromMinutes(16);

    /// <summary>Chiamate ammesse per minuto — il piano gratuito le ha limitate.</summary>
    public int CallsPerMinute { get; init; } = 190;
}

/// <summary>Credenziali del broker, lette da un'origine di segreti.</summary>
public sealed record AlpacaCredentials(string KeyId, string Secret)
{
    /// <summary>Maschera il segreto.</summary>
    public override string ToString() => "AlpacaCredentials(***)";
}

/// <summary>Stato di mercato restituito dal broker.</summary>
public sealed record MarketClock(DateTimeOffset At, bool IsOpen, DateTimeOffset NextOpen, DateTimeOffset NextClose);
