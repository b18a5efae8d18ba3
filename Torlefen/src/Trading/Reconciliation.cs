/*
 * Describes how an account's own ledger is compared with its broker. Each AccountDifference pairs
 * the two amounts for one subject. A ReconcileReport collects the differences together with the
 * outcome and the healed items. AccountState holds the account's mode and last results, starting
 * from Initial.
 */
namespace Torlefen.Trading;

using System.Globalization;

public sealed record AccountDifference(
    string Kind,
    string Subject,
    decimal Ledger,
    decimal Broker,
    string Message)
{
    public Guid? InstrumentId { get; init; }

    /// <summary>
    /// Invariant culture keeps the decimal separator a dot on any machine. Message and InstrumentId
    /// are left out of the fingerprint. Decimals keep their scale, so amounts of 1.0 and 1.00 give
    /// different fingerprints.
    /// </summary>
    public string Fingerprint => string.Create(CultureInfo.InvariantCulture,
        $"{Kind}:{Subject}:{Ledger}:{Broker}");
}

public sealed record ReconcileReport(
    Guid AccountId,
    string Outcome,
    IReadOnlyList<AccountDifference> Differences,
    IReadOnlyList<string> Healed,
    string Mode);

public sealed record AccountState(
    Guid AccountId,
    string Mode,
    DateTimeOffset? ModeSince,
    string? ModeReason,
    IReadOnlyList<AccountDifference> Differences,
    IReadOnlyList<string> Excluded,
    DateTimeOffset? LastReconciledAt,
    string? LastOutcome,
    bool? KeyCanTrade,
    bool? KeyCanWithdraw,
    DateTimeOffset? KeyCheckedAt)
{
    /// <summary>
    /// Starts in "normal" mode with nothing recorded, so both IsPrudent and WaitsForUser are false.
    /// </summary>
    public static AccountState Initial(Guid accountId) => new(accountId, "normal", null, null,
        Array.Empty<AccountDifference>(), Array.Empty<string>(), null, null, null, null, null);

    public bool IsPrudent => Mode == "prudent";

    /// A violation is waited on only while its cause is still open: prudent, not the key,
    /// and past the grace period.
    public bool WaitsForUser(DateTimeOffset now, TimeSpan grace) =>
        IsPrudent
        && ModeReason != "key_can_withdraw"
        && Differences.Count > 0
        && ModeSince is { } since && now - since >= grace;
}
