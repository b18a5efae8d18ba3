/*
 * Builds the Docker startup configuration from an environment dictionary and a data root. Load
 * never stops at the first bad value: each check appends a ConfigProblem and falls back to a
 * default or null, so the returned StartupConfig lists every problem at once. Load reads every
 * value through a local Get helper. Secrets and optional keys are registered with Redactor as they
 * are read. The private parse helpers and LoadDb share the same problems list, which is passed
 * down from Load.
 */
using System.Globalization;
using Torlefen.Core;

namespace Torlefen.Platform;

/// <summary>
/// Configuration read from environment variables, for the Docker deployment.
/// Pure function of its inputs: it reads no static state, so it is testable
/// with a fixed dictionary and a temporary directory.
///
/// The engine does not validate beyond what is needed to assemble the
/// configuration.
/// </summary>
public static class DockerPlatform
{
    /// <summary>
    /// Used when TZ is absent or blank; an unknown TZ falls back to UTC instead, in
    /// ResolveTimeZone.
    /// </summary>
    public const string DefaultTimeZone = "Europe/Rome";

    /// <summary>
    /// Optional keys read from the environment; each variable may also exist
    /// in its <c>_DEMO</c> version.
    /// </summary>
    public static readonly string[] OptionalKeys =
    {
        "ALPACA_API_KEY", "ALPACA_API_SECRET",
        "OKX_API_KEY", "OKX_API_SECRET", "OKX_API_PASSPHRASE",
        "TELEGRAM_BOT_TOKEN", "TELEGRAM_CHAT_ID",
        "LLM_API_KEY",
        "FINNHUB_API_KEY", "FRED_API_KEY",
    };

    /// <summary>
    /// Only a null env throws; every other invalid input ends up in Problems, and the caller
    /// decides whether to start.
    /// </summary>
    public static StartupConfig Load(IReadOnlyDictionary<string, string?> env, string dataRoot = "/data")
    {
        ArgumentNullException.ThrowIfNull(env);
        var problems = new List<ConfigProblem>();
        // Missing, null, empty and whitespace-only values all read as null; others are trimmed, so
        // " 8080 " reaches ParsePort as "8080" and a key's length is measured after trimming.
        string? Get(string name) => env.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

        var data = new DataDirectory(dataRoot);

        var timeZone = ResolveTimeZone(Get("TZ") ?? DefaultTimeZone, problems, "TZ");

        // Null when the engine is missing or unknown, or when postgres lacks a host or password;
        // the matching problem is already recorded.
        var db = LoadDb(Get, data, problems);

        var secretKey = Get("TORLEFEN_SECRET_KEY");
        // Only presence and length are checked, not the content of the key.
        if (secretKey is null)
        {
            problems.Add(new ConfigProblem(
                "TORLEFEN_SECRET_KEY",
                "Manca la chiave che cifra i segreti nel database.",
                "Imposta TORLEFEN_SECRET_KEY con almeno 32 caratteri casuali e riavvia il container. " +
                "Conservala: se cambia, le chiavi dei conti vanno reinserite."));
        }
        else if (secretKey.Length < EnvironmentSecretKey.MinimumLength)
        {
            problems.Add(new ConfigProblem(
                "TORLEFEN_SECRET_KEY",
                "La chiave che cifra i segreti è troppo corta.",
                "Usa almeno 32 caratteri casuali in TORLEFEN_SECRET_KEY e riavvia il container."));
        }

        var adminPassword = Get("TORLEFEN_ADMIN_PASSWORD");
        if (adminPassword is null)
        {
            problems.Add(new ConfigProblem(
                "TORLEFEN_ADMIN_PASSWORD",
                "Manca la password iniziale.",
                "Imposta TORLEFEN_ADMIN_PASSWORD e riavvia il container. " +
                "Al primo accesso ne sceglierai una nuova; questa resta la chiave delle scelte di questa pagina."));
        }

        // Registration runs whether or not each value was found, before the optional keys are
        // collected.
        Redactor.Register(secretKey);
        Redactor.Register(adminPassword);
        Redactor.Register(db?.Password);

        // Only the exact strings "0" and "1" are accepted; "true" or "yes" add a problem and give
        // false.
        var allowLive = ParseAllowLive(Get("TORLEFEN_ALLOW_LIVE"), problems);
        var port = ParsePort(Get("PORT"), 8787, "PORT", problems);
        // Unlike ports, these have no range check: any non-negative int is accepted, with 99 and
        // 100 as defaults.
        var puid = ParseInt(Get("PUID"), 99, "PUID", problems);
        var pgid = ParseInt(Get("PGID"), 100, "PGID", problems);

        // Keys and their _DEMO variant: both may be present.
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each key is tried as itself and then with the _DEMO suffix, e.g. OKX_API_KEY then
        // OKX_API_KEY_DEMO; absent names are left out of the dictionary rather than stored as
        // null.
        foreach (var name in OptionalKeys.SelectMany(k => new[] { k, k + "_DEMO" }))
        {
            var value = Get(name);
            if (value is null)
            {
                continue;
            }

            keys[name] = value;
            Redactor.Register(value);
        }

        // Problems is the same list the helpers filled, so it carries their entries too.
        return new StartupConfig
        {
            Platform = PlatformKind.Docker,
            Data = data,
            Db = db,
            TimeZone = timeZone,
            Port = port,
            AllowNetwork = true,
            AllowLive = allowLive,
            AdminPassword = adminPassword,
            SecretKey = new EnvironmentSecretKey(secretKey),
            Puid = puid,
            Pgid = pgid,
            HeartbeatUrl = Get("TORLEFEN_HEARTBEAT_URL"),
            EnvironmentKeys = keys,
            Problems = problems,
        };
    }

    /// <summary>
    /// Adds a problem and returns null on any engine or credential error; a bad port alone still
    /// yields settings with port 5432.
    /// </summary>
    private static DbSettings? LoadDb(Func<string, string?> get, DataDirectory data, List<ConfigProblem> problems)
    {
        var engine = get("TORLEFEN_DB_ENGINE");
        if (engine is null)
        {
            problems.Add(new ConfigProblem(
                "TORLEFEN_DB_ENGINE",
                "Non è indicato quale database usare.",
                "Imposta TORLEFEN_DB_ENGINE a postgres oppure a sqlite e riavvia il container."));
            return null;
        }

        // Matching is case-insensitive, so "SQLite" selects sqlite.
        switch (engine.ToLowerInvariant())
        {
            case "sqlite":
                return new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = data.SqliteFile };
            case "postgres":
                // A URL takes precedence, and the separate TORLEFEN_DB_* variables are then neither
                // read nor checked.
                var url = get("TORLEFEN_DB_URL");
                if (url is not null)
                {
                    // The URL is passed on as written, without parsing.
                    return new DbSettings { Engine = DbEngine.Postgres, Url = url };
                }

                var host = get("TORLEFEN_DB_HOST");
                var password = get("TORLEFEN_DB_PASSWORD");
                // Host and password are both checked before returning, so a maintainer sees both
                // problems together.
                if (host is null)
                {
                    problems.Add(new ConfigProblem(
                        "TORLEFEN_DB_HOST",
                        "Manca l'indirizzo del server PostgreSQL.",
                        "Imposta TORLEFEN_DB_HOST (per esempio l'indirizzo IP del server o il nome del container) e riavvia."));
                }

                if (password is null)
                {
                    problems.Add(new ConfigProblem(
                        "TORLEFEN_DB_PASSWORD",
                        "Manca la password dell'utente di PostgreSQL.",
                        "Imposta TORLEFEN_DB_PASSWORD con la password dell'utente dedicato ad Torlefen e riavvia."));
                }

                // Parsed even when host or password is missing, so a bad port is reported in the
                // same pass.
                var port = ParsePort(get("TORLEFEN_DB_PORT"), 5432, "TORLEFEN_DB_PORT", problems);
                return host is null || password is null
                    ? null
                    : new DbSettings
                    {
                        Engine = DbEngine.Postgres,
                        Host = host,
                        Port = port,
                        Database = get("TORLEFEN_DB_NAME") ?? "torlefen",
                        User = get("TORLEFEN_DB_USER") ?? "torlefen",
                        Password = password,
                    };
            default:
                problems.Add(new ConfigProblem(
                    "TORLEFEN_DB_ENGINE",
                    $"Il valore '{engine}' non è un database conosciuto.",
                    "Usa postgres oppure sqlite e riavvia il container."));
                return null;
        }
    }

    internal static TimeZoneInfo ResolveTimeZone(string id, List<ConfigProblem> problems, string setting)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            problems.Add(new ConfigProblem(setting, $"Il fuso orario '{id}' non esiste.", "Usa un nome come Europe/Rome e riavvia."));
            return TimeZoneInfo.Utc;
        }
    }

    private static bool ParseAllowLive(string? value, List<ConfigProblem> problems)
    {
        switch (value)
        {
            case null or "0":
                return false;
            case "1":
                return true;
            default:
                problems.Add(new ConfigProblem("TORLEFEN_ALLOW_LIVE", $"Il valore '{value}' non è ammesso.", "Usa 0 (predefinito) oppure 1 e riavvia."));
                return false;
        }
    }

    private static int ParseInt(string? value, int fallback, string setting, List<ConfigProblem> problems)
    {
        if (value is null)
        {
            return fallback;
        }

        // NumberStyles.None accepts digits only: "-1", "+5" and "1,000" fail, as do values beyond
        // int.MaxValue, and each gives a problem plus the fallback.
        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        problems.Add(new ConfigProblem(setting, $"Il valore '{value}' non è un numero intero.", $"Correggi {setting} e riavvia."));
        return fallback;
    }

    internal static int ParsePort(string? value, int fallback, string setting, List<ConfigProblem> problems)
    {
        var port = ParseInt(value, fallback, setting, problems);
        // A parse failure already returned the in-range fallback, so each setting adds at most one
        // problem; "0" or "70000" parse fine but fail here and return the fallback, e.g. 8787 for
        // PORT.
        if (port is < 1 or > 65535)
        {
            problems.Add(new ConfigProblem(setting, $"La porta {port.ToString(CultureInfo.InvariantCulture)} non è valida.", "Usa un numero tra 1 e 65535."));
            return fallback;
        }

        return port;
    }
}
