namespace Torlefen.Trading;

/// <summary>The bot's close-all flag and the moment it was set.</summary>
public sealed record BotRiskState
{
    public bool CloseAll { get; init; }

    /// <summary>
    /// Null allowed; nothing in this record keeps it in step with CloseAll.
    /// </summary>
    public DateTimeOffset? CloseAllSince { get; init; }
}
