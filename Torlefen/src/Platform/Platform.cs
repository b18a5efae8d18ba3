/*
 * Reads and writes the desktop startup configuration and decides where secrets are kept. Load
 * parses config.toml from the data directory into a StartupConfig and records each content mistake
 * as a ConfigProblem instead of throwing, while WriteConfig writes a file that Load can read back
 * and puts the PostgreSQL password in the protected store rather than in the file. A secret key
 * comes either from an environment value stretched with HKDF or from a random 32-byte key kept in
 * an IProtectedStore. DefaultStore picks DPAPI on Windows and an owner-only base64 file elsewhere,
 * both in the data directory's keys folder.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Torlefen.Core;

namespace Torlefen.Platform;

/// <summary>Sul computer: config.toml nella cartella dei dati, chiave in portachiavi.</summary>
public static class DesktopPlatform
{
    /// <summary>
    /// WriteConfig stores the PostgreSQL password under this name and Load reads it back under the
    /// same name.
    /// </summary>
    public const string DbPasswordName = "db-password";

    /// <summary>
    /// A missing file returns NeedsFirstRun, and an unparsable file returns early with a single
    /// problem. Any other mistake is added to Problems while loading carries on with defaults, so
    /// callers must check Problems. Db stays null when the engine is missing or unknown, or when
    /// postgres has no host.
    /// </summary>
    public static StartupConfig Load(DataDirectory data, IProtectedStore store)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(store);
        var problems = new List<ConfigProblem>();
        // This is built before any file check, so every returned config carries it, including the
        // early returns.
        var secrets = new ProtectedSecretKey(store);

        // No problems and no Db: the flag tells the caller to run first-time setup.
        if (!File.Exists(data.ConfigFile))
            return new StartupConfig { Platform = PlatformKind.Desktop, Data = data, TimeZone = TimeZoneInfo.Local, SecretKey = secrets, NeedsFirstRun = true };

        IReadOnlyDictionary<string, object?> toml;
        // Only FormatException is caught, so an I/O error while reading the file reaches the
        // caller.
        try { toml = Toml.Parse(File.ReadAllText(data.ConfigFile)); }
        catch (FormatException x)
        {
            problems.Add(new ConfigProblem("config.toml", "Il file di configurazione non si legge: " + x.Message,
                $"Correggi il file {data.ConfigFile} oppure rinominalo per ripetere la procedura di primo avvio."));
            return new StartupConfig { Platform = PlatformKind.Desktop, Data = data, TimeZone = TimeZoneInfo.Local, SecretKey = secrets, Problems = problems };
        }

        // An explicit zone goes to the shared resolver together with the problem list and a label
        // for its messages. An absent key falls back to the machine's zone.
        var tz = GetString("timezone") is { } zone ? DockerPlatform.ResolveTimeZone(zone, problems, "config.toml: timezone") : TimeZoneInfo.Local;

        DbSettings? db = null;
        var engine = GetString("database.engine");
        switch (engine)
        {
            case "sqlite":
                db = new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = data.SqliteFile };
                break;
            case "postgres":
                // The password comes from the store, never from the TOML. It is registered with
                // Redactor before any check, so registration happens even when the host is
                // missing.
                var password = store.Read(DbPasswordName) is { } bytes ? Encoding.UTF8.GetString(bytes) : null;
                Redactor.Register(password);
                var host = GetString("database.host");
                // A missing host ends this case with db still null, so the password check below
                // runs only when a host is present.
                if (host is null)
                { problems.Add(new ConfigProblem("config.toml", "Manca l'indirizzo del server PostgreSQL (database.host).", "Correggi " + data.ConfigFile + " e riavvia.")); break; }
                // A missing password is reported, but a Db is still built with Password null.
                if (password is null)
                    problems.Add(new ConfigProblem("Password del database", "La password di PostgreSQL non è nel portachiavi.",
                        "Ripeti la procedura di primo avvio rinominando config.toml, oppure torna a SQLite."));
                // Unset keys get defaults: port 5432, and torlefen for both database and user.
                // TOML integers arrive as long, which is why there is a cast.
                db = new DbSettings { Engine = DbEngine.Postgres, Host = host, Port = (int)(GetInt("database.port") ?? 5432), Database = GetString("database.name") ?? "torlefen", User = GetString("database.user") ?? "torlefen", Password = password };
                break;
            // Also reached when engine exists but is not a string. GetString records its own
            // problem and returns null, so that case reports two problems.
            case null:
                problems.Add(new ConfigProblem("config.toml", "Non è indicato quale database usare (database.engine).", $"Scrivi engine = \"sqlite\" oppure \"postgres\" nella sezione [database] di {data.ConfigFile}."));
                break;
            default:
                problems.Add(new ConfigProblem("config.toml", $"Il database '{engine}' non è conosciuto.", "Usa \"sqlite\" oppure \"postgres\"."));
                break;
        }

        // A wrong type records a problem and yields null, so it also falls back to 8787.
        var port = GetInt("port") ?? 8787;
        // Values such as 0 or 70000 are reported and replaced by 8787, so the int cast below only
        // ever sees 1..65535.
        if (port is < 1 or > 65535) { problems.Add(new ConfigProblem("config.toml", "La porta non è valida.", "Usa un numero tra 1 e 65535.")); port = 8787; }

        // allow_network and allow_live are false when absent or of the wrong type.
        return new StartupConfig
        {
            Platform = PlatformKind.Desktop, Data = data, Db = db, TimeZone = tz, Port = (int)port,
            AllowNetwork = GetBool("allow_network") ?? false, AllowLive = GetBool("allow_live") ?? false,
            SecretKey = secrets, Problems = problems,
        };

        // An absent key returns null silently. A present key of the wrong type records a problem
        // and also returns null, so callers treat both as unset.
        string? GetString(string key) => toml.TryGetValue(key, out var v) ? v as string ?? Bad<string?>(key, "testo tra virgolette") : null;
        long? GetInt(string key) => toml.TryGetValue(key, out var v) ? v as long? ?? Bad<long?>(key, "un numero intero") : null;
        bool? GetBool(string key) => toml.TryGetValue(key, out var v) ? v as bool? ?? Bad<bool?>(key, "true o false") : null;
        // It returns default so the getter's ?? yields null; for the nullable types used here that
        // value is always null.
        T Bad<T>(string key, string expected) { problems.Add(new ConfigProblem("config.toml", $"La voce '{key}' deve essere {expected}.", "Correggi " + data.ConfigFile + " e riavvia.")); return default!; }
    }

    /// <summary>Scrive config.toml e mette la password nel portachiavi, che è il luogo del primo avvio.</summary>
    public static void WriteConfig(DataDirectory data, IProtectedStore store, DbSettings db, int port = 8787, bool allowNetwork = false)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(db);
        var sb = new StringBuilder();
        sb.AppendLine("# Torlefen: configurazione d'avvio (SPEC 15.6). Scritta dalla procedura di primo avvio.");
        sb.AppendLine("# La chiave dei segreti e la password del database non stanno qui: sono nel portachiavi.");
        sb.AppendLine();
        sb.AppendLine("# Soldi veri: false. Si cambia solo a mano, mai dall'interfaccia.");
        // allow_live is always written as false, and WriteConfig has no parameter to change it.
        sb.AppendLine(CultureInfo.InvariantCulture, $"allow_live = false");
        sb.AppendLine(CultureInfo.InvariantCulture, $"port = {port}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"allow_network = {(allowNetwork ? "true" : "false")}");
        sb.AppendLine();
        sb.AppendLine("[database]");
        // Any engine other than Sqlite is written as postgres.
        if (db.Engine == DbEngine.Sqlite)
        {
            sb.AppendLine("engine = \"sqlite\"");
        }
        else
        {
            sb.AppendLine("engine = \"postgres\"");
            // A null Host is passed to Toml.Quote as an empty string.
            sb.AppendLine(CultureInfo.InvariantCulture, $"host = {Toml.Quote(db.Host ?? "")}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"port = {db.Port}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"name = {Toml.Quote(db.Database)}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"user = {Toml.Quote(db.User)}");
            // The password reaches the store before config.toml exists. A null password is stored
            // as zero bytes, which Load decodes as an empty string, not null.
            store.Write(DbPasswordName, Encoding.UTF8.GetBytes(db.Password ?? ""));
        }

        // The temp file sits next to the target, so Move replaces config.toml in a single step. If
        // the write fails, the previous file stays untouched.
        data.Ensure();
        var target = data.ConfigFile;
        var temp = target + ".tmp";
        // Line endings are forced to LF on every OS.
        File.WriteAllText(temp, sb.ToString().ReplaceLineEndings("\n"));
        File.Move(temp, target, overwrite: true);
    }
}

/// <summary>In Docker la chiave è già nell'ambiente e non ha nessun file da scrivere.</summary>
public sealed class EnvironmentSecretKey(string? value) : ISecretKeyStore
{
    public const int MinimumLength = 32;
    public string Description => "Variabile d'ambiente TORLEFEN_SECRET_KEY del container";
    /// <summary>
    /// Length counts UTF-16 characters, not bytes; a value that is shorter or missing means no key.
    /// </summary>
    public bool HasKey => value is not null && value.Length >= MinimumLength;
    public byte[] GetOrCreateKey()
    {
        if (!HasKey) throw new InvalidOperationException($"TORLEFEN_SECRET_KEY is missing or shorter than {MinimumLength} characters.");
        // HKDF-SHA256 with an empty salt and a fixed info label turns the value into a 32-byte
        // key. The same value always gives the same key, so the key survives container restarts.
        // MinimumLength doubles as the output length.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(value!), MinimumLength, Array.Empty<byte>(), "torlefen-secrets-v1"u8.ToArray());
    }
}

/// <summary>Windows: DPAPI, cifrato con il profilo dell'utente. Solo dove esiste.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiStore(string folder) : IProtectedStore
{
    public string Description => "Protetta da Windows per il tuo utente (DPAPI), nella cartella dei dati";
    public byte[]? Read(string name)
    {
        var path = PathOf(name);
        // A missing file means no secret. Unprotect succeeds only for the same Windows user and
        // with the same entropy bytes that protected the data.
        return File.Exists(path) ? ProtectedData.Unprotect(File.ReadAllBytes(path), _entropy, DataProtectionScope.CurrentUser) : null;
    }
    public void Write(string name, byte[] value)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(PathOf(name), ProtectedData.Protect(value, _entropy, DataProtectionScope.CurrentUser));
    }
    private string PathOf(string name) => Path.Combine(folder, name + ".dpapi");
    /// <summary>
    /// Mixed into every Protect and Unprotect call, so changing it makes existing files unreadable.
    /// </summary>
    private static readonly byte[] _entropy = "Torlefen protected store v1"u8.ToArray();
}

/// <summary>Senza portachiavi: file con permessi ristretti.</summary>
public sealed class RestrictedFileStore(string folder) : IProtectedStore
{
    public string Description => "File con permessi ristretti nella cartella dei dati (nessun portachiavi disponibile)";
    public byte[]? Read(string name)
    {
        var path = PathOf(name);
        // The file holds base64 text. Trim lets surrounding whitespace, such as a trailing
        // newline, pass.
        return File.Exists(path) ? Convert.FromBase64String(File.ReadAllText(path).Trim()) : null;
    }
    public void Write(string name, byte[] value)
    {
        Directory.CreateDirectory(folder);
        var path = PathOf(name);
        // Unix modes do not apply on Windows, so the file gets default permissions.
        if (OperatingSystem.IsWindows())
        { File.WriteAllText(path, Convert.ToBase64String(value)); return; }
        // UnixCreateMode gives owner read/write (0600) when the file is created. FileMode.Create
        // truncates an existing file.
        using var stream = new FileStream(path, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
        stream.Write(Encoding.ASCII.GetBytes(Convert.ToBase64String(value)));
    }
    private string PathOf(string name) => Path.Combine(folder, name + ".key");
}

/// <summary>La chiave in macchina: in portachiavi del sistema se c'è, altrimenti in un file ristretto.</summary>
public sealed class ProtectedSecretKey(IProtectedStore store) : ISecretKeyStore
{
    private const string Name = "secret-key";
    public string Description => store.Description;
    /// <summary>
    /// Only a stored value of exactly 32 bytes counts as a key.
    /// </summary>
    public bool HasKey => store.Read(Name) is { Length: 32 };

    public byte[] GetOrCreateKey()
    {
        // The store is read on every call and nothing is cached. A stored value of any other
        // length is replaced with a new random key.
        if (store.Read(Name) is { Length: 32 } key) return key;
        var fresh = RandomNumberGenerator.GetBytes(32);
        store.Write(Name, fresh);
        return fresh;
    }

    /// <summary>Dove sta la chiave su quel computer.</summary>
    public static IProtectedStore DefaultStore(DataDirectory data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var folder = Path.Combine(data.Root, "keys");
        // The platform check also satisfies the SupportedOSPlatform annotation on DpapiStore.
        return OperatingSystem.IsWindows() ? new DpapiStore(folder) : new RestrictedFileStore(folder);
    }
}

/// <summary>La scelta del database (SPEC 3.3 e 3.4). SQLite è la scelta predefinita e non chiede una password.</summary>
public sealed record DbSettings
{
    public required DbEngine Engine { get; init; }
    public string? SqlitePath { get; init; }
    public string? Host { get; init; }
    /// <summary>
    /// These defaults match the ones Load applies when the keys are absent.
    /// </summary>
    public int Port { get; init; } = 5432;
    public string Database { get; init; } = "torlefen";
    public string User { get; init; } = "torlefen";
    public string? Password { get; init; }
    /// <summary>Per Docker: indirizzo completo, quello che basta per un fornitore gestito.</summary>
    public string? Url { get; init; }
    public int ConnectTimeoutSeconds { get; init; } = 5;

    /// <summary>
    /// For PostgreSQL, Url wins over the host fields. The password is never included, and ToString
    /// reuses this text, so printing the record does not reveal it as the default record ToString
    /// would.
    /// </summary>
    public string Describe() => Engine == DbEngine.Sqlite
        ? "SQLite, " + SqlitePath
        : Url is not null ? "PostgreSQL, indirizzo completo da TORLEFEN_DB_URL" : $"PostgreSQL, {Host}:{Port}/{Database} come {User}";
    public override string ToString() => Describe();
}
