using System.Globalization;
using Torlefen.Platform;

namespace Torlefen.Db;

/// <summary>
/// Conversions between CLR values and what each engine stores.
/// SQLite has no DECIMAL: money is stored as <c>TEXT</c> and read back exactly, so there
/// is no floating point in the path; money is never summed in SQL. Moments are stored on
/// SQLite as fixed-width UTC text.
/// </summary>
public static class DbValues
{
    /// <summary>Decimal places kept for money, as in NUMERIC(38,18).</summary>
    public const int Scale = 18;

    /// <summary>Largest magnitude NUMERIC(38,18) holds: 20 integer digits.</summary>
    public static readonly decimal MaxMagnitude = 99999999999999999999m;

    /// <summary>
    /// Normalize a decimal for storage: refuse what NUMERIC(38,18) cannot hold, round
    /// half away from zero to 18 decimals, and strip trailing zeros so equal values
    /// always have the same shape.
    /// </summary>
    public static decimal Money(decimal value)
    {
        // Checked before rounding. Any magnitude above 99999999999999999999, such as
        // 100000000000000000000, throws.
        if (decimal.Abs(value) > MaxMagnitude)
        {
            throw new OverflowException("Value " + value.ToString(CultureInfo.InvariantCulture) + " exceeds NUMERIC(38,18).");
        }

        // Example: 1.2345678901234567895 has 19 decimals; rounding at 18 gives
        // 1.234567890123456790, and stripping the trailing zero gives 1.23456789012345679.
        return Normalize(decimal.Round(value, Scale, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Strip trailing zeros from <paramref name="value"/>, keeping its exact value,
    /// so that equal amounts read back with the same scale.
    /// </summary>
    public static decimal Normalize(decimal value) =>
        value / new decimal(268435456, 1042612833, 542101086, isNegative: false, scale: 28); // 1.0000000000000000000000000000m

    /// <summary>Exact text form (invariant culture; NUMERIC(38,18) has no exponent).</summary>
    public static string MoneyText(decimal value) => Money(value).ToString(CultureInfo.InvariantCulture);

    /// <summary>Exact parse of a stored value.</summary>
    public static decimal ParseMoney(string text) =>
        Normalize(decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture));

    // --- Moments in SQLite: fixed-width UTC text with microsecond precision, so text
    //     comparisons order them correctly.

    private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'";

    /// <summary>The moment in UTC, truncated to whole microseconds.</summary>
    public static DateTimeOffset Moment(DateTimeOffset value)
    {
        // Converted to UTC first, so equal instants given with different offsets produce the same
        // value and text.
        var utc = value.ToUniversalTime();
        // TicksPerMicrosecond is 10, so the last tick digit is dropped: 12:00:00.1234567Z becomes
        // 12:00:00.123456Z. UTC ticks are never negative, so % always moves toward the earlier
        // microsecond.
        return new DateTimeOffset(utc.UtcTicks - utc.UtcTicks % TimeSpan.TicksPerMicrosecond, TimeSpan.Zero);
    }

    /// <summary>Exact text form: UTC, fixed width, so digit count and separators stay constant.</summary>
    public static string MomentText(DateTimeOffset value) =>
        Moment(value).ToString(TimestampFormat, CultureInfo.InvariantCulture);

    /// <summary>Parse of a stored moment — always UTC text in this store.</summary>
    public static DateTimeOffset ParseMoment(string text)
    {
        // Text without a trailing Z is refused rather than read as UTC or as local time.
        if (!text.EndsWith('Z'))
        {
            throw new FormatException("A stored moment has no time zone: " + text);
        }
        // AssumeUniversal together with AdjustToUniversal returns an offset of zero.
        return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    /// <summary>Convert a CLR value to what the chosen engine expects (SQLite has no native decimal/guid/datetimeoffset).</summary>
    public static object? ToProvider(object? value, DbEngine engine) => value switch
    {
        null => DBNull.Value,
        decimal d when engine is DbEngine.Sqlite => MoneyText(d),
        decimal d => Money(d),
        DateTimeOffset w when engine is DbEngine.Sqlite => MomentText(w),
        DateTimeOffset w => Moment(w),
        DateTime t when t.Kind is DateTimeKind.Utc => ToProvider(new DateTimeOffset(t), engine),
        DateTime t => throw new ArgumentException("Moments must carry a time zone: use DateTimeOffset or a UTC DateTime."),
        Guid g when engine is DbEngine.Sqlite => g.ToString("D"),
        Guid g => g,
        bool b when engine is DbEngine.Sqlite => b ? 1L : 0L,
        bool b => b,
        DbJson j => j.Text,
        int i => (long)i,
        _ => value
    };

    /// <summary>
    /// The column type declared for a type token on the given engine.
    /// </summary>
    public static string ColumnType(string token, DbEngine engine) => token switch
    {
        "money" => engine switch { DbEngine.Postgres => "NUMERIC(38,18)", _ => "TEXT" },
        "uuid" => engine switch { DbEngine.Postgres => "UUID", _ => "TEXT" },
        "timestamp" => engine switch { DbEngine.Postgres => "TIMESTAMPTZ", _ => "TEXT" },
        "json" => engine switch { DbEngine.Postgres => "JSON", _ => "TEXT" },
        "bool" => engine switch { DbEngine.Postgres => "BOOLEAN", _ => "INTEGER" },
        "bytes" => engine switch { DbEngine.Postgres => "BYTEA", _ => "BLOB" },
        "long" => engine switch { DbEngine.Postgres => "BIGINT", _ => "INTEGER" },
        "float" => engine switch { DbEngine.Postgres => "DOUBLE PRECISION", _ => "REAL" },
        // SQLite's STRICT table option, which refuses values of the wrong type instead of
        // coercing them; PostgreSQL needs none.
        "strict" => engine switch { DbEngine.Postgres => "", _ => " STRICT" },
        _ => throw new InvalidOperationException("Unknown column type token '" + token + "'.")
    };
}
