namespace Torlefen.Backtest;

/// <summary>
/// One honest prediction: the bars a parameter set was selected on, the bars it was then scored
/// on, and where each of them sits.
/// </summary>
public sealed record WalkForwardWindow(
    int Window,
    int TrainFrom, int TrainTo,
    int TestFrom, int TestTo,
    int Chosen,
    double TestReturn,
    double TestSharpe);

/// <summary>
/// Every window back to back, with the overall return and Sharpe of the test bars.
/// </summary>
public sealed record WalkForwardResult(
    IReadOnlyList<WalkForwardWindow> Windows,
    int Purge,
    double Return,
    double Sharpe);
