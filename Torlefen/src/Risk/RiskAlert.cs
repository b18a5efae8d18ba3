namespace Torlefen.Risk;

/// <summary>What one alert says: a switched threshold or an early warning.</summary>
/// <param name="Kind">"daily_loss" · "weekly_loss" · "drawdown_half" · "drawdown_stop" · "warning".</param>
/// <param name="Severity">"warning" · "high" · "critical".</param>
/// <param name="Message">The ready-to-send text (Italian).</param>
/// <param name="Value">The measure that triggered it.</param>
/// <param name="Threshold">The threshold it was compared against.</param>
public sealed record RiskAlert(string Kind, string Severity, string Message, decimal Value, decimal Threshold);

/// <summary>One step of the monitor: the new remembered state, the measures just read, the alerts just raised.</summary>
public sealed record RiskReading(
    RiskMonitorState State,
    RiskMeasures Measures,
    IReadOnlyList<RiskAlert> Alerts);
