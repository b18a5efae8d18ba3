namespace Torlefen.Core;

/// <summary>
/// Hides registered secrets (passwords, keys, tokens) in any text that leaves the process:
/// logs, error messages, reports.
/// </summary>
public static class Redactor
{
    public const string Mask = "***";

    // Shorter values would mask ordinary words and numbers.
    private const int MinimumLength = 4;

    private static readonly Lock _gate = new();
    private static string[] _secrets = [];

    /// <summary>Null, blank and very short values are ignored.</summary>
    public static void Register(string? secret)
    {
        if (string.IsNullOrWhiteSpace(secret) || secret.Length < MinimumLength) return;
        lock (_gate)
        {
            if (_secrets.Contains(secret, StringComparer.Ordinal)) return;
            // Longest first, so a secret that contains another is masked whole.
            _secrets = [.. _secrets.Append(secret).OrderByDescending(s => s.Length)];
        }
    }

    /// <summary>The text with every registered secret replaced by <see cref="Mask"/>; null gives "".</summary>
    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        foreach (var secret in Volatile.Read(ref _secrets))
            text = text.Replace(secret, Mask, StringComparison.Ordinal);
        return text;
    }
}
