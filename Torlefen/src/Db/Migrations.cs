namespace Torlefen.Db;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using Torlefen.Core;
using Torlefen.Platform;

public static partial class Migrations
  {
  /// <summary>Reads the applied versions and checks them against the migrations of this build.</summary>
  public static async Task<SchemaStatus> StatusAsync (Database db, CancellationToken cancellationToken)
    {
    ArgumentNullException.ThrowIfNull(db);

    return await db.ReadAsync(async s =>
      {
        // Without the version table nothing has been applied, so Current is 0 and every migration
        // is pending.
        if (!await TableExistsAsync(s, VersionTable).ConfigureAwait(false))
          return new SchemaStatus(0, Latest, All);

        List<(Int32 Version, String Checksum)> applied =
          await s.QueryAsync("SELECT version, checksum FROM schema_versions ORDER BY version",
            r => ((Int32)r.Number("version"), r.Text("checksum"))).ConfigureAwait(false);

        foreach ((Int32 version, String checksum) in applied)
          {
          // This check runs before the checksum one, so All[version - 1] below stays in range for
          // versions up to Latest.
          if (version > Latest)
            throw new SchemaException(
              $"Il database è alla versione {version}, più recente di questa versione di Torlefen (che arriva alla {Latest}). Aggiorna Torlefen prima di usarlo.");
          // Indexing by version - 1 relies on Load, which guarantees All[i].Version == i + 1.
          if (All[version - 1].Checksum != checksum)
            throw new SchemaException(
              $"La migrazione {version:D4} applicata al database è diversa da quella di questa versione di Torlefen.");
          }

        // The rows are ordered by version, so the last one is the highest. Pending skips that
        // many, assuming 1..current are all applied. Example: applied 1..12 with Latest 14 leaves
        // 13 and 14 pending.
        Int32 current = applied.Count == 0 ? 0 : applied[applied.Count - 1].Version;
        return new SchemaStatus(current, Latest, All.Skip(current).ToList());
      }, cancellationToken).ConfigureAwait(false);
    }

  /// <summary>Whether the table exists in the current database.</summary>
  public static async Task<Boolean> TableExistsAsync (DbSession session, String table)
    {
    ArgumentNullException.ThrowIfNull(session);

    // Each engine lists its tables in its own catalog.
    String existing = session.Engine == DbEngine.Sqlite
      ? "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @t"
      : "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = current_schema() AND table_name = @t";

    // The table name is bound as a parameter rather than spliced into the SQL.
    return await session.CountAsync(existing, ("t", table)).ConfigureAwait(false) > 0;
    }

  /// <summary>Applies the pending migrations, each in a transaction, and returns how many it has done.</summary>
  /// <param name="db">The database.</param>
  /// <param name="clock">Dates: when the version table is written, the moment is recorded.</param>
  /// <param name="backupBeforeMigrating">If we are about to migrate away from a previous schema,
  /// this function is given the chance to snapshot it first.</param>
  /// <param name="upTo">The last version to apply; all of them when null.</param>
  public static async Task<Int32> MigrateAsync (
    Database db, IClock clock,
    Func<CancellationToken, Task>? backupBeforeMigrating = null,
    CancellationToken cancellationToken = default,
    Int32? upTo = null)
    {
    ArgumentNullException.ThrowIfNull(db);
    ArgumentNullException.ThrowIfNull(clock);

    SchemaStatus status = await StatusAsync(db, cancellationToken).ConfigureAwait(false);
    // If upTo is below the current version, nothing is left and the method returns 0 without a
    // backup.
    List<Migration> pending = status.Pending.Where(m => !upTo.HasValue || m.Version <= upTo.Value).ToList();
    if (pending.Count == 0)
      return 0;

    // The backup runs once, before any change, and only when the database already holds a schema.
    // A fresh database has nothing to save.
    if (!status.IsEmpty && backupBeforeMigrating != null)
      await backupBeforeMigrating(cancellationToken).ConfigureAwait(false);

    foreach (Migration migration in pending)
      {
      // Each migration gets its own write call, and its version row is inserted in that same call
      // after the script. A failure stops the loop and leaves the earlier migrations recorded.
      await db.WriteAsync(async s =>
        {
          // The version table arrives with the first migration.
          if (migration.Version == 1)
            await s.ExecuteAsync(
              $"CREATE TABLE {VersionTable} (version INTEGER PRIMARY KEY, name TEXT NOT NULL, checksum TEXT NOT NULL, applied_at {DbValues.ColumnType("timestamp", db.Engine)} NOT NULL){DbValues.ColumnType("strict", db.Engine)}",
              cancellationToken).ConfigureAwait(false);

          await s.ExecuteAsync(migration.SqlFor(db.Engine), cancellationToken).ConfigureAwait(false);
          await s.ExecuteAsync(
            "INSERT INTO schema_versions (version, name, checksum, applied_at) VALUES (@v, @n, @c, @t)",
            cancellationToken,
            ("v", migration.Version), ("n", migration.Name), ("c", migration.Checksum),
            ("t", clock.UtcNow)).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
      }

    return pending.Count;
    }
  }
