namespace Torlefen.Backtest;


/// One train-then-test window of a walk-forward study: the chosen parameter and where it
/// came out.
public sealed record ReportWindow
(
    int       Window,
    DateOnly  TrainFrom,
    DateOnly  TrainTo,
    DateOnly  TestFrom,
    DateOnly  TestTo,
    string    Chosen,
    double    Return,
    double    Sharpe
);

/// The whole walk-forward -- the windows in order, the purge that kept them apart, and the
/// stitched return and Sharpe of every test window laid end to end. There is no fixed
/// parameter to confess to here: each window carried its own train winner.
public sealed record ReportWalkForward
(
    IReadOnlyList<ReportWindow> Windows,
    int    Purge,
    double Return,
    double Sharpe
);
