using System.Text;
using Torlefen.Data;
using Torlefen.Trading;

namespace Torlefen.Trading;

public sealed record ClientOrderIdParts(
    string Installation,
    string Environment,
    string Strategy,
    OrderPurpose Purpose,
    string Key,
    int Sequence);

/// <summary>
/// The client order id is a label Torlefen writes on every order it sends. In this
/// order it holds: the prefix, the installation, the environment, the strategy, the
/// purpose, the key of the order and a sequence number. Its width is fixed at
/// twenty-two characters.
/// </summary>
public static class ClientOrderIds
{
    public const string Prefix = "ANU";
    /// <summary>
    /// Prefix 3, installation 4, environment 1, strategy 2, purpose 1, key 8 and sequence 3 add up
    /// to 22. Parse reads each field back at these fixed offsets.
    /// </summary>
    public const int Length = 22;

    /// <summary>
    /// The bijection between the order code and the strategy word: two strategies
    /// with the same code could not be told apart afterwards.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> StrategyCodes =
        new Dictionary<string, string>
        {
            ["crypto_trend"] = "CT",
            ["equity_momentum"] = "EM",
            ["equity_meanrev"] = "MR",
            ["system"] = "SY",
        };

    /// <summary>The digit base for the three-character sequence field.</summary>
    private const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>The largest value the three-character field can hold.</summary>
    public static int MaxSequence { get; } =
        Digits.Length * Digits.Length * Digits.Length - 1;

    /// <summary>The installation code derived from a GUID: four characters.</summary>
    public static string InstallationCode(Guid installationId)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(installationId.ToByteArray());
        // Base36 keeps only the hash value modulo 36^4, so there are 1,679,616 possible codes. The
        // same GUID always gives the same code.
        return Base36(BitConverter.ToUInt64(bytes, 0), 4);
    }

    /// <summary>
    /// The eight-character key, derived from the local order id. The same id always
    /// gives the same key, so the key does not move between submissions.
    /// </summary>
    public static string Key(Guid id)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(id.ToByteArray());
        // Only the value modulo 36^8 survives, about 2.8 trillion possible keys.
        return Base36(BitConverter.ToUInt64(bytes, 0), 8);
    }

    public static string Build(string installation, string environment,
        string strategy, OrderPurpose purpose, string key, int sequence)
    {
        ArgumentNullException.ThrowIfNull(installation);
        ArgumentNullException.ThrowIfNull(key);
        // The widths are checked before building, so the result always has exactly 22 characters.
        // Environment and purpose are checked by their letter switches, which throw.
        if (installation.Length != 4 || !IsAlphanumeric(installation))
        {
            throw new ArgumentException(
                "The installation code has four letters or digits.", nameof(installation));
        }

        if (key.Length != 8 || !IsAlphanumeric(key))
        {
            throw new ArgumentException("The key has eight letters or digits.", nameof(key));
        }

        // A null strategy makes the dictionary lookup itself throw ArgumentNullException.
        if (!StrategyCodes.TryGetValue(strategy, out var code))
        {
            throw new ArgumentException($"Strategy '{strategy}' has no order code.", nameof(strategy));
        }

        if (sequence < 0 || sequence > MaxSequence)
        {
            throw new ArgumentOutOfRangeException(nameof(sequence));
        }

        return new StringBuilder(Length)
            .Append(Prefix)
            .Append(installation.ToUpperInvariant())
            .Append(EnvironmentLetter(environment))
            .Append(code)
            .Append(PurposeLetter(purpose))
            .Append(key.ToUpperInvariant())
            .Append(Base36(unchecked((ulong)sequence), 3))
            .ToString();
    }

    /// <summary>
    /// Reads an identifier back into its parts, or returns null when it is not one
    /// of ours.
    /// </summary>
    public static ClientOrderIdParts? Parse(string? id)
    {
        if (id is null || id.Length != Length || !id.StartsWith(Prefix, StringComparison.Ordinal)
            || !IsAlphanumeric(id))
        {
            return null;
        }

        var environment = id[7] switch
        {
            'S' => TradingEnvironments.Simulation,
            'D' => TradingEnvironments.Demo,
            'L' => TradingEnvironments.Live,
            _ => null,
        };
        // When no code matches, FirstOrDefault yields a default pair whose Key is null, and the
        // check below turns that into a null result. This relies on each code appearing only once.
        var strategy = StrategyCodes.FirstOrDefault(p => p.Value == id.Substring(8, 2)).Key;
        var purpose = id[10] switch
        {
            'E' => OrderPurpose.Entry,
            'X' => OrderPurpose.Exit,
            'S' => OrderPurpose.Stop,
            'P' => OrderPurpose.Protective,
            _ => (OrderPurpose?)null,
        };
        if (environment is null || strategy is null || purpose is null)
        {
            return null;
        }

        var sequence = 0;
        foreach (var character in id[19..])
        {
            // Reads the last three characters as base 36, most significant first, mirroring
            // Base36. For example, "01A" gives 0*1296 + 1*36 + 10 = 46.
            sequence = sequence * Digits.Length + Digits.IndexOf(character, StringComparison.Ordinal);
        }

        return new ClientOrderIdParts(id.Substring(3, 4), environment, strategy,
            purpose.Value, id.Substring(11, 8), sequence);
    }

    /// <summary>Whether an order is announced by this installation at all.</summary>
    public static bool IsOurs(string? id, string installation)
    {
        var parsed = Parse(id);
        // The comparison is ordinal against the code as written in the id. Build upper-cases the
        // code, so the installation passed here must be upper case to match.
        return parsed is not null && parsed.Installation == installation;
    }

    private static char EnvironmentLetter(string environment) => environment switch
    {
        TradingEnvironments.Simulation => 'S',
        TradingEnvironments.Demo => 'D',
        TradingEnvironments.Live => 'L',
        _ => throw new ArgumentException($"Unknown environment: {environment}", nameof(environment)),
    };

    private static char PurposeLetter(OrderPurpose purpose) => purpose switch
    {
        OrderPurpose.Entry => 'E',
        OrderPurpose.Exit => 'X',
        OrderPurpose.Stop => 'S',
        OrderPurpose.Protective => 'P',
        _ => throw new ArgumentOutOfRangeException(nameof(purpose)),
    };

    /// <summary>
    /// Writes a value in base 36 with a fixed width, padding with zero: the key and
    /// the sequence keep the same length whatever their value.
    /// </summary>
    private static string Base36(ulong value, int width)
    {
        var buffer = new char[width];
        // Fills from the right, so small values get leading '0's and digits beyond the width are
        // dropped. For example, 46 at width 3 gives "01A".
        for (var i = width - 1; i >= 0; i--)
        {
            buffer[i] = Digits[(int)(value % (ulong)Digits.Length)];
            value /= (ulong)Digits.Length;
        }

        return new string(buffer);
    }

    private static bool IsAlphanumeric(string text) => text.All(char.IsAsciiLetterOrDigit);
}
