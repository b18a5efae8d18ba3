using System.Globalization;
using System.Text.Json;
using Torlefen.Core;
using Torlefen.Db;

namespace Torlefen.Platform;

/// <summary>
/// Installation fingerprint.
///
/// The value is sufficient to end the loss of identity between engine and
/// database: if the container is deleted and recreated, the new container has
/// a new value, while the file restored from a volume backup still carries the
/// old one. The divergence stops automatic writes.
///
/// One deliberate limit: if the backup contains both the file and the database,
/// the check succeeds even if the volume already completed a long reset. Making
/// that impossible requires storing the agreement elsewhere (OS keychain or an
/// external file), not a database property.
/// </summary>
public static class Installation
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively. The same options serve
    /// both directions, so a file written here reads back with the same field names.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>Reads the file, or null if it does not exist.</summary>
    public static InstallationFile? ReadFile(DataDirectory data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // A missing file yields null. Malformed JSON throws from the deserializer instead of being
        // treated as missing.
        if (!File.Exists(data.InstallationFile))
        {
            return null;
        }

        return JsonSerializer.Deserialize<InstallationFile>(File.ReadAllText(data.InstallationFile), _json);
    }

    public static void WriteFile(DataDirectory data, InstallationFile file)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Creating the root first lets the temporary file be written on a first start, before the
        // data directory exists.
        Directory.CreateDirectory(data.Root);

        // Write then rename, so an interruption cannot leave a half-written file.
        var temporary = data.InstallationFile + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(file, _json));
        // The move replaces the target in one step. An interruption before it leaves the old file
        // intact, plus at worst a stray .tmp file.
        File.Move(temporary, data.InstallationFile, overwrite: true);
    }

    public static async Task<InstallationRow?> ReadRowAsync(Database db, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        // The table holds at most one row, because RenewAsync deletes before inserting. Null means
        // the table is empty.
        return await db.ReadAsync(
            static s => s.FirstOrDefaultAsync(
                "SELECT id, fingerprint, engine, protected_restart, created_at, renewed_at FROM installation",
                static r => new InstallationRow(
                    r.Id("id"),
                    r.Text("fingerprint"),
                    r.Text("engine"),
                    r.Bool("protected_restart"),
                    r.Moment("created_at"),
                    r.Moment("renewed_at"))),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs at startup, before any bot operation. It checks which relation
    /// holds between what the engine remembers and what the database shows.
    ///
    /// A missing file is restored from the database, when the database still
    /// holds its identity: that is the case when the volume restored the data
    /// but the data directory is unmapped in the deployment.
    /// </summary>
    public static async Task<IdentityCheck> CheckAsync(
        Database db,
        DataDirectory data,
        IClock clock,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(clock);

        var file = ReadFile(data);
        var row = await ReadRowAsync(db, cancellationToken).ConfigureAwait(false);

        // Verdicts: no row and no file gives Created. No row with a file gives EmptyDatabase. A
        // row without a file gives FileRestored. Different identifiers give DifferentInstallation.
        // Otherwise, equal fingerprints give Match and unequal ones give StaleDatabase.
        if (row is null)
        {
            if (file is null)
            {
                // This is the only branch that writes to the database. Besides it, only
                // FileRestored writes anything, and that is the file.
                var created = await CreateAsync(db, data, clock, cancellationToken).ConfigureAwait(false);
                return new IdentityCheck(IdentityVerdict.Created, created.File, created.Row);
            }

            // File of a previous installation but empty database: most often a
            // restored volume. The file carries the history of this bot: not
            // to be deleted, not to be silently replaced.
            return new IdentityCheck(IdentityVerdict.EmptyDatabase, file, null);
        }

        if (file is null)
        {
            // Restored volume with the file missing: rebuild from the database.
            var restored = new InstallationFile(row.Id, row.Fingerprint, row.Engine, row.CreatedAt, row.RenewedAt);
            WriteFile(data, restored);
            return new IdentityCheck(IdentityVerdict.FileRestored, restored, row);
        }

        // The identifier is compared before the fingerprint. A fingerprint difference only means
        // staleness when both sides share one history.
        if (row.Id != file.InstallationId)
        {
            // Two different histories: one data directory cannot hold both.
            return new IdentityCheck(IdentityVerdict.DifferentInstallation, file, row);
        }

        // Same identifier but different fingerprints means one side missed a renewal.
        return row.Fingerprint == file.Fingerprint
            ? new IdentityCheck(IdentityVerdict.Match, file, row)
            : new IdentityCheck(IdentityVerdict.StaleDatabase, file, row);
    }

    /// <summary>
    /// First installation: a new identifier and a fingerprint, stored in the
    /// database and then on file.
    /// </summary>
    private static async Task<(InstallationFile File, InstallationRow Row)> CreateAsync(
        Database db,
        DataDirectory data,
        IClock clock,
        CancellationToken cancellationToken)
    {
        var now = clock.UtcNow;
        var row = new InstallationRow(
            Ids.NewId(clock),
            Ids.NewToken(32),
            db.Engine.ToString().ToLowerInvariant(),
            ProtectedRestart: false,
            now,
            now);

        // The database is written before the file. If the insert fails, no file exists and the
        // next start creates afresh. If the file write fails after the insert, the next start
        // finds a row without a file and rebuilds the file.
        await db.WriteAsync(
                s => s.ExecuteAsync(
                    """
                    INSERT INTO installation
                        (id, fingerprint, engine, protected_restart, created_at, renewed_at)
                    VALUES (@id, @f, @e, @p, @c, @r)
                    """,
                    cancellationToken,
                    ("id", row.Id),
                    ("f", row.Fingerprint),
                    ("e", row.Engine),
                    ("p", false),
                    ("c", now),
                    ("r", now)),
                cancellationToken)
            .ConfigureAwait(false);

        var file = new InstallationFile(row.Id, row.Fingerprint, row.Engine, now, now);
        WriteFile(data, file);
        return (file, row);
    }

    /// <summary>
    /// Replaces the agreement between engine and database with a new one. Two
    /// cases:
    ///
    /// - <paramref name="adoptDatabaseIdentity"/> false: keeps the identifier
    ///   of the file when there is one.
    /// - <paramref name="adoptDatabaseIdentity"/> true (volume restored
    ///   without the mapped file): takes over the database identifier.
    ///
    /// In both cases: a new fingerprint on both sides (the old engine becomes
    /// stale), the installation row is replaced with the protection raised,
    /// sessions are cleared and the bot is stopped; then the file is written.
    /// </summary>
    public static async Task<InstallationFile> RenewAsync(
        Database db,
        DataDirectory data,
        IClock clock,
        bool adoptDatabaseIdentity,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(clock);

        var now = clock.UtcNow;
        var fingerprint = Ids.NewToken(32);
        var current = ReadFile(data);
        var row = await ReadRowAsync(db, cancellationToken).ConfigureAwait(false);
        // With adoptDatabaseIdentity true, or no file, the row's identifier is used, and a fresh
        // one if there is no row. With false and a file present, the file's identifier wins even
        // over a different row identifier.
        var id = adoptDatabaseIdentity || current is null ? (row?.Id ?? Ids.NewId(clock)) : current.InstallationId;
        // The creation moment comes from the row first, then the file, then now. Renewing
        // therefore never moves it forward while either side remembers it.
        var createdAt = row?.CreatedAt ?? current?.CreatedAt ?? now;
        var engine = db.Engine.ToString().ToLowerInvariant();

        // The whole database change is issued before the file is written. If this call throws, the
        // file keeps its old fingerprint.
        await db.WriteAsync(
                async s =>
                {
                    // Deleting every row before inserting keeps the table at one row, whatever
                    // identifier was there.
                    await s.ExecuteAsync("DELETE FROM installation", cancellationToken).ConfigureAwait(false);
                    await s.ExecuteAsync(
                            """
                            INSERT INTO installation
                                (id, fingerprint, engine, protected_restart, created_at, renewed_at)
                            VALUES (@id, @f, @e, @p, @c, @r)
                            """,
                            cancellationToken,
                            ("id", id),
                            ("f", fingerprint),
                            ("e", engine),
                            ("p", true),
                            ("c", createdAt),
                            ("r", now))
                        .ConfigureAwait(false);

                    // Every session row is removed, so no session from before the renewal
                    // survives.
                    await s.ExecuteAsync("DELETE FROM sessions", cancellationToken).ConfigureAwait(false);

                    // The bot waits to be re-enabled instead of resuming, and
                    // the configuration audit keeps the trace of the
                    // transition, with the reason where the usual changer is
                    // recorded.
                    var botStateKey = SettingsStore.BotState.Key;
                    // The value is stored as JSON text, so the string carries its quotes, and the
                    // comparison with the old value is on that JSON text.
                    var stopped = new DbJson(JsonSerializer.Serialize("stopped"));
                    var old = await s.FirstOrDefaultAsync(
                        "SELECT value FROM config WHERE key = @k", static r => r.Json("value").Text,
                        ("k", botStateKey)).ConfigureAwait(false);
                    // When the bot is already stopped, neither the setting nor the audit is
                    // touched. Repeated renewals therefore add no duplicate history entries.
                    if (old != stopped.Text)
                    {
                        // A null old value means the key has no config row yet, so one is
                        // inserted. Otherwise the existing row is updated.
                        await s.ExecuteAsync(
                                old is null
                                    ? "INSERT INTO config (id, key, value, created_at, updated_at) VALUES (@id, @k, @v, @t, @t)"
                                    : "UPDATE config SET value = @v, updated_at = @t WHERE key = @k",
                                cancellationToken,
                                ("id", Ids.NewId(clock)), ("k", botStateKey), ("v", stopped), ("t", now))
                            .ConfigureAwait(false);
                        // When no row existed, the audit records the setting's default as the old
                        // value instead of null.
                        await s.ExecuteAsync(
                                "INSERT INTO config_history (id, key, old_value, new_value, changed_by, created_at) VALUES (@id, @k, @o, @n, @by, @t)",
                                cancellationToken,
                                ("id", Ids.NewId(clock)), ("k", botStateKey),
                                ("o", new DbJson(old ?? JsonSerializer.Serialize(SettingsStore.BotState.Default))),
                                ("n", stopped), ("by", "ripartenza protetta"), ("t", now))
                            .ConfigureAwait(false);
                    }
                },
                cancellationToken)
            .ConfigureAwait(false);

        // If this write fails after the database change, the next CheckAsync sees one identifier
        // with two fingerprints.
        var file = new InstallationFile(id, fingerprint, engine, createdAt, now);
        WriteFile(data, file);
        return file;
    }

    /// <summary>
    /// Starts over without converging: the file is renamed with a date, never
    /// deleted, and historical state is kept. The next start finds no file.
    /// Nothing here touches the database.
    /// </summary>
    public static void StartOver(DataDirectory data, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(clock);

        // Without a file there is nothing to rename, and no error is raised.
        if (File.Exists(data.InstallationFile))
        {
            // The UTC stamp has second resolution. A second call within the same second targets an
            // existing name, and File.Move without overwrite throws.
            var stamp = clock.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            File.Move(data.InstallationFile, data.InstallationFile + ".precedente-" + stamp);
        }
    }

    /// <summary>
    /// Removes the protection, keeps the identifier and the fingerprint. If
    /// this write fails the flag stays up.
    /// </summary>
    public static Task ClearProtectedRestartAsync(Database db, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        // No WHERE clause is needed, since the table holds at most one row. An empty table simply
        // matches nothing.
        return db.WriteAsync(
            s => s.ExecuteAsync(
                "UPDATE installation SET protected_restart = @p",
                cancellationToken, ("p", false)),
            cancellationToken);
    }
}
