namespace Torlefen.Backtest;

/// <summary>Reasons a simulated fill or cash movement is recorded with.</summary>
public static class BacktestReasons
{
    public const string Stop = "stop";
    public const string StopGap = "stop_gap";
    public const string WrittenOff = "residue_written_off";
    public const string NoCash = "no_cash";
    public const string NoPrice = "no_price";
    public const string UnknownSymbol = "unknown_symbol";
    /// <summary>
    /// Same text as RiskReasons.NoShortSelling, and NoPrice matches OrderReasons.NoPrice, so the
    /// string alone does not tell which layer recorded it.
    /// </summary>
    public const string NoShortSelling = "no_short_selling";
    public const string Dividend = "dividend";
    /// <summary>
    /// Ends with a colon because it goes in front of further text. It is not a reason on its own.
    /// </summary>
    public const string AdjustedPrefix = "adjusted:";
}

/// <summary>The checks a trial report carries.</summary>
public static class ReportCheckKeys
{
    public const string DoubleCosts = "double_costs";
    public const string DeflatedSharpe = "deflated_sharpe";
    public const string Overfitting = "overfitting";
    public const string Drawdown = "drawdown";
    public const string LookAhead = "look_ahead";
}

/// <summary>The fields a trial request can be rejected on.</summary>
public static class TrialRequestErrors
{
    /// <summary>
    /// The values are Italian and the names are English. Match against the constants instead of
    /// writing the words out.
    /// </summary>
    public const string Strategy = "strategia";
    public const string Source = "origine";
    public const string Symbols = "strumenti";
    public const string Dates = "date";
    public const string Capital = "capitale";
    public const string Grid = "griglia";
    public const string Combinations = "combinazioni";
}

/// <summary>Where a trial takes its history from.</summary>
public static class TrialSources
{
    public const string Database = "database";
    public const string Research = "research";
}

/// <summary>The states a trial moves through.</summary>
public static class TrialStatuses
{
    public const string Planned = "planned";
    public const string Running = "running";
    public const string Done = "done";
    public const string Failed = "failed";
}

/// <summary>The verdicts a finished trial can carry.</summary>
public static class TrialVerdicts
{
    public const string Passed = "passed";
    public const string Rejected = "rejected";
}
