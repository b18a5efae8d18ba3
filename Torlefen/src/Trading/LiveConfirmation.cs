namespace Torlefen.Trading;

/// <summary>The second claim on a live account, and the proof of it.</summary>
public sealed record LiveConfirmation(
    string Strategy,
    Guid LiveAccountId,
    string Phrase,
    string Password,
    string Code,
    string By);

/// <summary>Why a live activation was refused — a machine reason, and a human one.</summary>
public sealed class LiveConfirmationException(string code, string message) : InvalidOperationException(message)
{
    /// <summary>
    /// Holds the machine reason, so callers can branch on it without reading the message.
    /// </summary>
    public string Code { get; } = code;
}
