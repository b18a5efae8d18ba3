namespace Torlefen.Data;

/// <summary>The kinds of calendar event the stream layer knows how to surface.</summary>
public static class CalendarEventKinds
{
    public const string Economic = "economic";
    public const string CentralBank = "central_bank";
    public const string Earnings = "earnings";
    public const string Holiday = "holiday";
}

/// <summary>The recognised corporate-action kinds.</summary>
public static class CorporateActionKinds
{
    public const string Split = "split";
    public const string CashDividend = "cash_dividend";
    public const string StockDividend = "stock_dividend";
    public const string SymbolChange = "symbol_change";
}

/// <summary>The states a quarantine issue moves through over its lifetime.</summary>
public static class IssueStatus
{
    /// <summary>
    /// "confirmed" is also a BarQuality value. An issue status and a bar stamp share the text but
    /// not the meaning.
    /// </summary>
    public const string Open = "open";
    public const string Recovered = "recovered";
    public const string Unrecoverable = "unrecoverable";
    public const string Confirmed = "confirmed";
    public const string Corrected = "corrected";
}

/// <summary>The quality stamps a stored bar or quote can carry.</summary>
public static class BarQuality
{
    public const string Ok = "ok";
    public const string Suspect = "suspect";
    public const string Confirmed = "confirmed";
}

/// <summary>The supported candle timeframes.</summary>
public static class Timeframes
{
    /// <summary>
    /// The member names fix the meaning: "1m" is the minute timeframe here.
    /// </summary>
    public const string Day = "1d";
    public const string Minute = "1m";
}

/// <summary>The mood indicator keys the stream persists.</summary>
public static class MoodIndicators
{
    public const string FearGreed = "fear_greed";
    public const string Vix = "vix";
    public const string BtcFunding = "btc_funding";
    public const string BtcOpenInterest = "btc_open_interest";
}
