namespace Torlefen.Brokers;

/// <summary>Total open‑interest figures reported by a derivatives broker, as raw coins and USD.</summary>
public sealed record OpenInterest(string InstrumentId, double Coins, double Usd, DateTimeOffset At);
