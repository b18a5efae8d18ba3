namespace Torlefen.Trading;

/// <summary>The two world words.</summary>
public static class Worlds
{
    /// <summary>Operates an actual session.</summary>
    public const string Real = "real";

    /// <summary>Simulates everything.</summary>
    public const string Simulated = "simulated";
}

/// <summary>The kinds of cash movement on an account.</summary>
public static class CashActivityKinds
{
    public const string Deposit = "deposit";
    public const string Withdrawal = "withdrawal";
    public const string Dividend = "dividend";
    /// <summary>
    /// Same text as BacktestReasons.Dividend. A cash kind and a backtest reason share the word.
    /// </summary>
    public const string Fee = "fee";
    public const string Other = "other";
}

/// <summary>How much a decision run is allowed to do.</summary>
public static class DecisionModes
{
    public const string Full = "full";
    public const string ExitsOnly = "exits_only";
    public const string Observation = "observation";
    public const string NoData = "no_data";
}

/// <summary>What a decision stage did with an intent.</summary>
public static class DecisionOutcomes
{
    public const string Proposed = "proposed";
    public const string Passed = "passed";
    public const string Reduced = "reduced";
    public const string Refused = "refused";
    public const string Same = "same";
    public const string Different = "different";
}

/// <summary>The stages a decision passes through.</summary>
public static class DecisionStages
{
    public const string Strategy = "strategy";
    public const string Correctives = "correctives";
    public const string Sizing = "sizing";
    public const string Risk = "risk";
    public const string Order = "order";
    public const string OneStep = "one_step";
}

/// <summary>The kinds of difference a reconciliation can find.</summary>
public static class DifferenceKinds
{
    public const string Position = "position";
    /// <summary>
    /// "order" is also DecisionStages.Order. A difference kind and a stage name share the word.
    /// </summary>
    public const string Order = "order";
    public const string Cash = "cash";
    public const string Stop = "stop";
    public const string Ledger = "ledger";
    public const string Key = "key";
}
