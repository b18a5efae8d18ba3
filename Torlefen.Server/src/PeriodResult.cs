namespace Torlefen.Server;

/// <summary>The result of one period on the overview: its label, the amount in euro and the percentage.</summary>
internal sealed record PeriodResult(string Label, decimal Amount, decimal Percent);
