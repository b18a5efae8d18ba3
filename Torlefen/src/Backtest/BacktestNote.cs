namespace Torlefen.Backtest;

/// <summary>
/// Something that happened on a particular day worth knowing about, kept out of
/// the trade log proper.
/// </summary>
public sealed record BacktestNote(DateOnly Day, string Symbol, string Reason);
