using Torlefen.Risk;

namespace Torlefen.Trading;

/// <summary>One world's state going into a planning pass: its risk monitor
/// state, the measures behind it, the multiplier that state produced,
/// and whether new entries may be opened.</summary>
public sealed record WorldRisk(
    string World,
    RiskMonitorState State,
    RiskMeasures Measures,
    decimal Multiplier,
    bool EntriesBlocked);
