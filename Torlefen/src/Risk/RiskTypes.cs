namespace Torlefen.Risk;

/// <summary>The alert kinds.</summary>
public static class RiskAlertKinds
{
    public const string DailyLoss = "daily_loss";
    public const string WeeklyLoss = "weekly_loss";
    public const string DrawdownHalf = "drawdown_half";
    public const string DrawdownStop = "drawdown_stop";
    /// <summary>
    /// Same text as RiskSeverities.Warning. An alert kind and a severity are different things even
    /// when the word matches.
    /// </summary>
    public const string Warning = "warning";
}

/// <summary>Severities an evaluation can carry.</summary>
public static class RiskSeverities
{
    public const string Info = "info";
    public const string Warning = "warning";
    public const string High = "high";
    public const string Critical = "critical";
}

/// <summary>Machine reasons recorded with risk refusals.</summary>
public static class RiskReasons
{
    public const string Reduction = "risk_reduction";
    public const string DailyLossBlock = "daily_loss_block";
    public const string SwitchTripped = "switch_tripped";

    /// <summary>The user paused the bot: no new entries, existing stops untouched.</summary>
    public const string BotPaused = "bot_paused";

    /// <summary>The user stopped the bot: nothing is submitted at all.</summary>
    public const string BotStopped = "bot_stopped";
    public const string InvestedLimit = "invested_limit";
    public const string PositionLimit = "position_limit";
    public const string CryptoLimit = "crypto_limit";
    public const string TradeRiskLimit = "trade_risk_limit";
    public const string StopAbovePrice = "stop_above_price";
    public const string StalePrice = "stale_price";
    public const string PriceGap = "price_gap";
    public const string ClockSkew = "clock_skew";
    public const string OwnedByOther = "owned_by_other_strategy";
    /// <summary>
    /// Same text as BacktestReasons.NoShortSelling, so the string alone does not tell which layer
    /// refused.
    /// </summary>
    public const string NoShortSelling = "no_short_selling";
    public const string NoLeverage = "no_leverage";
    public const string NotOwned = "not_owned_by_bot";
    public const string LiveNotConfirmed = "live_not_confirmed";
    public const string ExitOnly = "exit_only";
    /// <summary>
    /// The value "live_not_allowed" differs from the name, and LiveNotConfirmed is a separate
    /// reason. Search by constant, not by text.
    /// </summary>
    public const string NoConsent = "live_not_allowed";

    /// <summary>Recorded for observation only.</summary>
    public const string Observation = "observation";

    /// <summary>The order rate limit was reached.</summary>
    public const string OrdersPerMinute = "orders_per_minute";
}
