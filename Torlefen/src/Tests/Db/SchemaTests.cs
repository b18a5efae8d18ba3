/*
 * Tests that the migrations bring a fresh SQLite or PostgreSQL database to Migrations.Latest
 * exactly once. They also check that an archive carried from one engine to the other and back
 * keeps row counts, accounting totals and the exported file text unchanged. Each SQLite database
 * is a file under a temp folder owned by the test instance, and each PostgreSQL database is a new
 * schema on the server named by TORLEFEN_TEST_PG, recorded in _schemas. DisposeAsync drops every
 * recorded schema and deletes the folder. FillAsync needs the tables, so it runs only after
 * MigrateAsync.
 */
using Npgsql;
using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Platform;

namespace Torlefen.Tests.Db;

/// <summary>
/// The migrations on both engines, and the archive that carries a database from one to the
/// other. PostgreSQL is the server .ci/run starts; its connection is in TORLEFEN_TEST_PG.
/// </summary>
public sealed class SchemaTests : IAsyncLifetime
{
    /// <summary>
    /// A new Guid per test instance, so tests never share SQLite files or archive folders.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "torlefen-schema-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// PostgresAsync adds every schema it creates here, so DisposeAsync can drop it with CASCADE
    /// along with its tables.
    /// </summary>
    private readonly List<string> _schemas = [];
    /// <summary>
    /// A fixed clock, so the migration and archive timestamps do not depend on the real time.
    /// </summary>
    private readonly ManualClock _clock = new(new DateTimeOffset(2026, 3, 2, 9, 30, 0, TimeSpan.Zero));

    /// <summary>
    /// Null when the variable is unset; the PostgreSQL tests then return at once and pass without
    /// touching a server.
    /// </summary>
    private static string? PostgresConnection => Environment.GetEnvironmentVariable("TORLEFEN_TEST_PG");

    [Fact]
    public async Task Sqlite_migra_all_ultima_versione_una_volta_sola()
    {
        await using var db = Sqlite("migrazioni");
        await MigratesOnceAsync(db);
    }

    [Fact]
    public async Task Postgres_migra_all_ultima_versione_una_volta_sola()
    {
        // Outside CI there may be no server; in CI .ci/run always sets the variable.
        if (PostgresConnection is null) return;
        await using var db = await PostgresAsync();
        await MigratesOnceAsync(db);
    }

    [Fact]
    public async Task L_archivio_passa_da_sqlite_a_postgres_e_torna_con_righe_e_totali()
    {
        if (PostgresConnection is null) return;
        await using var source = Sqlite("origine");
        // The source is migrated to the latest version and filled before it is exported; the
        // returned index carries the schema version, the totals and one file per table.
        await Migrations.MigrateAsync(source, _clock, cancellationToken: CancellationToken.None);
        await FillAsync(source);

        string first = Path.Combine(_folder, "da-sqlite");
        // First hop: SQLite into the folder first, then into a fresh PostgreSQL schema. Second
        // hop: PostgreSQL into the folder second, then into a new SQLite file.
        ArchiveIndex exported = await Archive.ExportAsync(source, first, _clock);
        await using var postgres = await PostgresAsync();
        await Archive.ImportAsync(postgres, first, _clock);

        string second = Path.Combine(_folder, "da-postgres");
        await Archive.ExportAsync(postgres, second, _clock);
        await using var back = Sqlite("ritorno");
        await Archive.ImportAsync(back, second, _clock);

        Assert.Equal(Migrations.Latest, exported.SchemaVersion);
        // The three cash_ledger amounts sum exactly: 10000 + (-9999.000000000000000001) =
        // 0.999999999999999999, plus 0.000000000000000002 gives 1.000000000000000001. The total is
        // compared as text, so a change in the eighteenth decimal place would show.
        Assert.Equal("1.000000000000000001", exported.AccountingTotals["cash_ledger.amount"]);
        foreach (Database db in new[] { postgres, back })
        {
            // Both destinations are compared with the untouched source rather than with each
            // other, so a loss on either hop fails here.
            Assert.Equal(await Archive.CountsAsync(source), await Archive.CountsAsync(db));
            Assert.Equal(await Archive.AccountingTotalsAsync(source), await Archive.AccountingTotalsAsync(db));
            Assert.Equal(Migrations.Latest, (await Migrations.StatusAsync(db, CancellationToken.None)).Current);
        }
        // Every value came back as it left: the rows PostgreSQL gives back are those SQLite wrote.
        foreach (ArchiveTable table in exported.Tables)
            Assert.Equal(File.ReadAllText(Path.Combine(first, table.File)), File.ReadAllText(Path.Combine(second, table.File)));
    }

    [Fact]
    public async Task L_archivio_non_si_importa_in_un_database_con_dati()
    {
        await using var source = Sqlite("piena");
        await Migrations.MigrateAsync(source, _clock, cancellationToken: CancellationToken.None);
        await FillAsync(source);
        string folder = Path.Combine(_folder, "archivio");
        await Archive.ExportAsync(source, folder, _clock);

        // The source already holds the rows it just exported, so importing into it must throw
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Archive.ImportAsync(source, folder, _clock));

        // An empty database made by an earlier release, at an older version of the schema, takes it.
        await using var older = Sqlite("vecchia");
        // upTo: 1 stops after version 1 and leaves the schema behind Latest. The import that
        // follows must bring it forward, as the next assertion checks.
        await Migrations.MigrateAsync(older, _clock, cancellationToken: CancellationToken.None, upTo: 1);
        await Archive.ImportAsync(older, folder, _clock);
        Assert.Equal(Migrations.Latest, (await Migrations.StatusAsync(older, CancellationToken.None)).Current);
    }

    /// <summary>A fresh database reaches the latest version, every table the schema reads out of
    /// the files is there with its columns, and a second run changes nothing.</summary>
    private async Task MigratesOnceAsync(Database db)
    {
        // A database no migration has touched must report IsEmpty.
        Assert.True((await Migrations.StatusAsync(db, CancellationToken.None)).IsEmpty);

        // The first run returns how many migrations it applied, which must be the whole of
        // Migrations.All.
        Assert.Equal(Migrations.All.Count, await Migrations.MigrateAsync(db, _clock, cancellationToken: CancellationToken.None));
        SchemaStatus status = await Migrations.StatusAsync(db, CancellationToken.None);
        Assert.Equal(Migrations.Latest, status.Current);
        Assert.Empty(status.Pending);

        // A second run applies none, because the migrations already recorded are skipped.
        Assert.Equal(0, await Migrations.MigrateAsync(db, _clock, cancellationToken: CancellationToken.None));
        Assert.NotEmpty(Schema.Tables);
        await db.ReadAsync(async s =>
        {
            foreach (Table table in Schema.Tables)
            {
                // Every table's first column must be named id.
                Assert.Equal("id", table.Columns[0].Name);
                // Naming every listed column makes the query fail if any of them is missing from
                // the real table. The count that comes back is not checked.
                await s.CountAsync($"SELECT COUNT(*) FROM (SELECT {string.Join(", ", table.Columns.Select(c => c.Name))} FROM {table.Name}) t");
            }
            // The read callback has to return a value; this one is ignored.
            return true;
        });
    }

    /// <summary>Rows with every kind of value: money at full scale in the accounting tables, ids,
    /// moments, JSON, flags, bytes, measures and large counts.</summary>
    private async Task FillAsync(Database db)
    {
        // AddTicks(1234567) adds 0.1234567 s, so the stored moments carry a fraction of a second
        // through the round trip.
        DateTimeOffset at = new DateTimeOffset(2026, 3, 2, 9, 30, 1, TimeSpan.Zero).AddTicks(1234567);
        // All three come from the same moment, yet they differ because version 7 GUIDs carry
        // random bits besides the timestamp.
        Guid account = Guid.CreateVersion7(at), instrument = Guid.CreateVersion7(at), fill = Guid.CreateVersion7(at);
        await db.WriteAsync(async s =>
        {
            // The quantity has 18 decimal places and the price has 20 integer digits, covering
            // both ends of the money scale.
            await s.ExecuteAsync(
                "INSERT INTO fills (id, account_id, instrument_id, execution_id, strategy, side, quantity, price, fee, fee_currency, executed_at, created_at) " +
                "VALUES (@id, @a, @i, 'E-1', 'crypto_trend', 'buy', @q, @p, @f, 'EUR', @t, @t)",
                ("id", fill), ("a", account), ("i", instrument), ("q", 0.123456789012345678m), ("p", 99999999999999999999m), ("f", 0.5m), ("t", at));
            await s.ExecuteAsync(
                "INSERT INTO lots (id, account_id, instrument_id, strategy, fill_id, quantity, price, created_at) VALUES (@id, @a, @i, 'crypto_trend', @f, @q, @p, @t)",
                ("id", Guid.CreateVersion7(at)), ("a", account), ("i", instrument), ("f", fill), ("q", 0.123456789012345678m), ("p", 61234.5m), ("t", at));
            // These are the three amounts whose sum the round-trip test asserts for
            // cash_ledger.amount.
            foreach (decimal amount in new[] { 10000m, -9999.000000000000000001m, 0.000000000000000002m })
                await s.ExecuteAsync(
                    "INSERT INTO cash_ledger (id, account_id, strategy, currency, kind, amount, fill_id, occurred_at, created_at) VALUES (@id, @a, 'crypto_trend', 'EUR', 'capital', @m, @f, @t, @t)",
                    ("id", Guid.NewGuid()), ("a", account), ("m", amount), ("f", fill), ("t", at));
            // Bytes 0, 1, 254 and 255 cover both ends of the byte range in a binary column, next
            // to a boolean flag.
            await s.ExecuteAsync(
                "INSERT INTO users (id, username, password_hash, must_change_password, totp_secret, created_at, updated_at) VALUES (@id, 'admin', 'h', @m, @b, @t, @t)",
                ("id", Guid.CreateVersion7(at)), ("m", true), ("b", new byte[] { 0, 1, 254, 255 }), ("t", at));
            // The JSON has a non-ASCII key and a fractional number inside an array, and it is
            // wrapped in DbJson.
            await s.ExecuteAsync(
                "INSERT INTO config (id, key, value, created_at, updated_at) VALUES (@id, 'bot.state', @v, @t, @t)",
                ("id", Guid.CreateVersion7(at)), ("v", new DbJson("{\"stato\": \"attivo\", \"città\": [1, 2.5]}")), ("t", at));
            // 1.0 / 3.0 is a double with a long binary expansion, so every one of its digits has
            // to survive export and import.
            await s.ExecuteAsync(
                "INSERT INTO spread_samples (id, instrument_id, sampled_at, spread_bp, created_at) VALUES (@id, @i, @t, @bp, @t)",
                ("id", Guid.CreateVersion7(at)), ("i", instrument), ("t", at), ("bp", 1.0 / 3.0));
            // int.MaxValue, 2147483647, is the largest rank a 32-bit integer holds.
            await s.ExecuteAsync(
                "INSERT INTO universe_members (id, universe, as_of, instrument_id, rank, created_at) VALUES (@id, 'crypto', '2026-03-02', @i, @r, @t)",
                ("id", Guid.CreateVersion7(at)), ("i", instrument), ("r", int.MaxValue), ("t", at));
        });
    }

    /// <summary>
    /// Each name becomes its own .sqlite3 file in _folder, which is removed with the folder in
    /// DisposeAsync.
    /// </summary>
    private Database Sqlite(string name)
        => Database.Open(new DbSettings { Engine = DbEngine.Sqlite, SqlitePath = Path.Combine(_folder, name + ".sqlite3") });

    /// <summary>A database in its own new schema on the test server, dropped at the end.</summary>
    private async Task<Database> PostgresAsync()
    {
        // A letter followed by 32 hex digits, so the name can be used unquoted in CREATE SCHEMA
        // and DROP SCHEMA.
        string schema = "t" + Guid.NewGuid().ToString("N");
        // This connection only creates the schema, and it is closed before the Database is opened.
        await using (var connection = new NpgsqlConnection(PostgresConnection))
        {
            await connection.OpenAsync();
            await using var create = new NpgsqlCommand($"CREATE SCHEMA {schema}", connection);
            await create.ExecuteNonQueryAsync();
        }
        _schemas.Add(schema);
        // Appending Search Path makes the unqualified table names in this Database's queries
        // resolve to the new schema, so the test starts on empty tables.
        return Database.Open(new DbSettings { Engine = DbEngine.Postgres, Url = PostgresConnection + ";Search Path=" + schema });
    }

    /// <summary>
    /// Nothing is prepared ahead of time; folders and schemas are made when a test asks for them.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // If no PostgreSQL database was opened, no connection is made, so disposal also works with
        // TORLEFEN_TEST_PG unset.
        if (_schemas.Count > 0)
        {
            await using var connection = new NpgsqlConnection(PostgresConnection);
            await connection.OpenAsync();
            foreach (string schema in _schemas)
            {
                await using var drop = new NpgsqlCommand($"DROP SCHEMA {schema} CASCADE", connection);
                await drop.ExecuteNonQueryAsync();
            }
        }
        // Checked first because a test may have written nothing into the folder.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }
}
