/*
 * Moves a whole database in and out of a folder of plain files: index.json plus one JSON Lines
 * file per table. Export reads every table inside a single read callback, writes each row, and
 * adds its money columns to the running totals; index.json is written last. Import checks the
 * index and the target database, then migrates only up to the archive's schema version and inserts
 * every row. Inside the same write callback it re-reads all tables and compares row counts and
 * totals against the index, and only then migrates to the latest version. ReadRow and FromJson are
 * the two directions of the same per-column conversion, and Totals is shared by both paths.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torlefen.Core;
using Torlefen.Platform;

namespace Torlefen.Db;

/// <summary>
/// L'archivio è il formato di scambio: <c>index.json</c> più un file JSON Lines per ogni tabella,
/// con soldi e date come testo. Serve a portare il database da un motore all'altro, a farne una
/// copia, a riportarne uno indietro. Porta anche i totali contabili: se non tornano, l'archivio non è quello che sembra.
/// </summary>
public static class Archive
{
    /// <summary>
    /// Written into every index and checked by ReadIndexAsync together with format version 1; any
    /// other value makes the folder unreadable as an archive.
    /// </summary>
    public const string FormatName = "torlefen-archive";
    public const string IndexFile = "index.json";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading of the index;
    /// indentation only affects how index.json looks.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static async Task<ArchiveIndex> ExportAsync(
        Database db,
        string folder,
        IClock clock,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(clock);
        // The folder is created if missing, but any existing entry aborts the export, so files
        // from an earlier run are never mixed into a new archive.
        Directory.CreateDirectory(folder);
        if (Directory.EnumerateFileSystemEntries(folder).Any())
            throw new IOException($"La cartella {folder} non è vuota: un archivio va scritto in una cartella nuova.");

        ArchiveIndex index = await db.ReadAsync(async s =>
        {
            // The table list comes from the migrations actually applied, not the latest schema, so
            // the files match the columns this database really has; with no schema_versions table
            // the version is 0 and the list is empty.
            int version = await CurrentVersionAsync(s).ConfigureAwait(false);
            List<ArchiveTable> tables = [];
            var totals = new Totals();
            foreach (var table in Schema.Parse(Migrations.All.Take(version)))
            {
                string file = table.Name + ".jsonl";
                long count = 0;
                // CreateNew throws rather than overwrite if the file somehow already exists.
                await using var stream = new FileStream(Path.Combine(folder, file), FileMode.CreateNew, FileAccess.Write);
                // UTF-8 without a byte order mark and "\n" line endings make the files the same on
                // every platform.
                await using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { NewLine = "\n" };
                var columns = string.Join(", ", table.Columns.Select(c => c.Name));
                // Ordering by id keeps the output deterministic between exports of the same data;
                // every exported table must have an id column.
                await s.ForEachAsync($"SELECT {columns} FROM {table.Name} ORDER BY id", async reader =>
                {
                    var row = ReadRow(reader, table, s.Engine);
                    // Totals are taken from the same JSON object that is written, so the index
                    // totals describe exactly what is in the files.
                    totals.Add(table, row);
                    await writer.WriteLineAsync(row.ToJsonString()).ConfigureAwait(false);
                    count++;
                }, cancellationToken).ConfigureAwait(false);
                tables.Add(new ArchiveTable(table.Name, file, count));
            }

            // Format version is fixed at 1, the only value ReadIndexAsync accepts; the engine name
            // is stored in lower case.
            return new ArchiveIndex(FormatName, 1, version, clock.UtcNow,
                s.Engine.ToString().ToLowerInvariant(), tables, totals.ToDictionary());
        }, cancellationToken).ConfigureAwait(false);

        // index.json is written only after every table file is complete, so a folder without it is
        // an unfinished archive; Backups.Describe relies on this.
        await File.WriteAllTextAsync(Path.Combine(folder, IndexFile), JsonSerializer.Serialize(index, _json), cancellationToken)
            .ConfigureAwait(false);
        return index;
    }

    public static async Task<ArchiveIndex> ReadIndexAsync(string folder, CancellationToken cancellationToken = default)
    {
        string file = Path.Combine(folder, IndexFile);
        if (!File.Exists(file))
            throw new FileNotFoundException("Questa cartella non contiene un archivio di Torlefen (manca index.json).", file);
        // Deserialize returns null when the file contains the JSON literal null, which is reported
        // as an empty index.
        var index = JsonSerializer.Deserialize<ArchiveIndex>(await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false), _json)
            ?? throw new InvalidDataException("index.json vuoto.");
        if (index.Format != FormatName || index.FormatVersion != 1)
            throw new InvalidDataException("Formato d'archivio sconosciuto.");
        return index;
    }

    /// <summary>
    /// Importa in un database vuoto.
    /// Niente sovrapposizioni con dati esistenti: si migra un database intero, non si fonde.
    /// </summary>
    public static async Task<ArchiveIndex> ImportAsync(
        Database db,
        string folder,
        IClock clock,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(clock);
        ArchiveIndex index = await ReadIndexAsync(folder, cancellationToken).ConfigureAwait(false);
        // An archive from a newer schema cannot be loaded: this code has no migrations that
        // describe its tables.
        if (index.SchemaVersion > Migrations.Latest)
            throw new SchemaException(
                $"L'archivio è alla versione {index.SchemaVersion} dello schema, più recente di questa versione di Torlefen.");

        SchemaStatus status = await Migrations.StatusAsync(db, cancellationToken).ConfigureAwait(false);
        // A database that already has schema but no rows still counts as empty: IsEmptyAsync
        // counts the rows of every table of the current version.
        if (!status.IsEmpty && !await IsEmptyAsync(db, cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("Il database di arrivo non è vuoto: l'importazione si fa solo in un database vuoto.");
        // The INSERT column lists come from the archive's version; a target already past that
        // version could have a different set of columns.
        if (status.Current > index.SchemaVersion)
            throw new InvalidOperationException("Il database di arrivo ha già uno schema più recente dell'archivio: usa un database vuoto.");

        // Migrating only up to the archive version makes the tables match the archive's columns
        // exactly; the later migrations then run over the imported rows at the end.
        await Migrations.MigrateAsync(db, clock, upTo: index.SchemaVersion, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        IReadOnlyList<Table> tables = Schema.Parse(Migrations.All.Take(index.SchemaVersion));

        await db.WriteAsync(async s =>
        {
            foreach (var entry in index.Tables)
            {
                // Tables named in the index must exist in that schema version; schema tables
                // missing from the index get no rows and are expected to stay empty below.
                Table table = tables.FirstOrDefault(t => t.Name == entry.Name)
                    ?? throw new InvalidDataException($"L'archivio contiene la tabella sconosciuta {entry.Name}.");
                string sql = $"INSERT INTO {table.Name} ({string.Join(", ", table.Columns.Select(c => c.Name))}) " +
                             $"VALUES ({string.Join(", ", table.Columns.Select(c => "@" + c.Name))})";
                long count = 0;
                using (var reader = new StreamReader(Path.Combine(folder, entry.File), Encoding.UTF8))
                {
                    string? line;
                    while ((line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) is not null)
                    {
                        // Blank lines, such as a trailing newline, are skipped and not counted.
                        if (line.Length == 0) continue;
                        var row = JsonNode.Parse(line)!.AsObject();
                        // A key missing from a row reads as null, so that column is inserted as
                        // NULL.
                        var parameters = table.Columns
                            .Select(c => (c.Name, FromJson(row[c.Name], c)))
                            .ToArray();
                        await s.ExecuteAsync(sql, cancellationToken, parameters).ConfigureAwait(false);
                        count++;
                    }
                }

                // The file must hold exactly the number of rows recorded in the index; a truncated
                // file stops the import here.
                if (count != entry.Count)
                    throw new InvalidDataException(
                        $"La tabella {entry.Name} ha {count} righe nel file e {entry.Count} nell'indice: archivio incompleto.");
            }

            var totals = new Totals();
            // Rows are read back from the database rather than taken from the files, so the check
            // covers the engine's storage of money, dates and the other kinds.
            foreach (Table table in tables)
            {
                string columns = string.Join(", ", table.Columns.Select(c => c.Name));
                long count = 0;
                await s.ForEachAsync($"SELECT {columns} FROM {table.Name}", reader =>
                {
                    totals.Add(table, ReadRow(reader, table, s.Engine));
                    count++;
                    return Task.CompletedTask;
                }, cancellationToken).ConfigureAwait(false);
                ArchiveTable? expected = index.Tables.FirstOrDefault(t => t.Name == table.Name);
                // A table absent from the index must end up with zero rows.
                long written = expected?.Count ?? 0;
                if (count != written)
                    throw new InvalidDataException($"Dopo l'importazione {table.Name} ha {count} righe invece di {written}.");
            }

            IReadOnlyDictionary<string, string> checksum = totals.ToDictionary();
            // Only totals listed in the index are compared, as strings; both sides come from
            // Totals.ToDictionary, so they share one formatting.
            foreach (var (name, total) in index.AccountingTotals)
                if (!checksum.TryGetValue(name, out string? actual) || actual != total)
                    throw new InvalidDataException($"Il totale {name} non coincide: {total} nell'archivio, {actual ?? "nessuno"} nel database.");
        }, cancellationToken).ConfigureAwait(false);

        // Without upTo this brings the freshly imported database to the schema this code knows.
        await Migrations.MigrateAsync(db, clock, cancellationToken: cancellationToken).ConfigureAwait(false);
        return index;
    }

    public static async Task<Dictionary<string, long>> CountsAsync(Database db, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        return await db.ReadAsync(async s =>
        {
            var counts = new Dictionary<string, long>(StringComparer.Ordinal);
            // Uses Schema.Tables rather than the list parsed from applied migrations, so every
            // table in it must exist in the database being counted.
            foreach (var table in Schema.Tables)
                counts[table.Name] = await s.CountAsync("SELECT COUNT(*) FROM " + table.Name).ConfigureAwait(false);
            return counts;
        }, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<IReadOnlyDictionary<string, string>> AccountingTotalsAsync(Database db, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        return await db.ReadAsync<IReadOnlyDictionary<string, string>>(async s =>
        {
            var totals = new Totals();
            // Same sums as an export would record, but over the tables in Schema.Tables; comparing
            // the result with an index's totals tells whether two databases agree.
            foreach (var table in Schema.Tables.Where(t => Schema.AccountingTables.Contains(t.Name)))
            {
                string columns = string.Join(", ", table.Columns.Select(c => c.Name));
                await s.ForEachAsync($"SELECT {columns} FROM {table.Name}", reader =>
                {
                    totals.Add(table, ReadRow(reader, table, s.Engine));
                    return Task.CompletedTask;
                }, cancellationToken).ConfigureAwait(false);
            }
            return totals.ToDictionary();
        }, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<bool> IsEmptyAsync(Database db, CancellationToken cancellationToken) =>
        await db.ReadAsync(async s =>
        {
            int version = await CurrentVersionAsync(s).ConfigureAwait(false);
            foreach (var table in Schema.Parse(Migrations.All.Take(version)))
                if (await s.CountAsync("SELECT COUNT(*) FROM " + table.Name).ConfigureAwait(false) != 0)
                    return false;
            return true;
        }, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Returns 0 when the schema_versions table does not exist; MAX is read through CountAsync and
    /// narrowed to int.
    /// </summary>
    private static async Task<int> CurrentVersionAsync(DbSession s) =>
        await Migrations.TableExistsAsync(s, "schema_versions").ConfigureAwait(false)
            ? (int)await s.CountAsync("SELECT COALESCE(MAX(version), 0) FROM schema_versions").ConfigureAwait(false)
            : 0;

    private static JsonObject ReadRow(DbDataReader reader, Table table, DbEngine engine)
    {
        var row = new DbRow(reader, engine);
        var json = new JsonObject();
        foreach (var column in table.Columns)
        {
            // A NULL column becomes JSON null regardless of its kind. Money and moments become
            // text through DbValues so no precision is lost; bytes become base64; unknown kinds
            // are read as text.
            JsonNode? node = row.IsNull(column.Name) ? null : column.Kind switch
            {
                ColumnKind.Money => JsonValue.Create(DbValues.MoneyText(row.Money(column.Name))),
                ColumnKind.Uuid => JsonValue.Create(row.Id(column.Name).ToString("D")),
                ColumnKind.Moment => JsonValue.Create(DbValues.MomentText(row.Moment(column.Name))),
                ColumnKind.Json => JsonValue.Create(row.Json(column.Name).Text),
                ColumnKind.Bool => JsonValue.Create(row.Bool(column.Name)),
                ColumnKind.Bytes => JsonValue.Create(Convert.ToBase64String(row.Bytes(column.Name))),
                ColumnKind.Measure => JsonValue.Create(row.Measure(column.Name)),
                ColumnKind.Number => JsonValue.Create(row.Number(column.Name)),
                _ => JsonValue.Create(row.Text(column.Name)),
            };
            json[column.Name] = node;
        }
        return json;
    }

    /// <summary>
    /// Inverse of ReadRow: a null or missing node becomes a null parameter, and a node of the wrong
    /// JSON type makes GetValue throw.
    /// </summary>
    private static object? FromJson(JsonNode? node, Column column) => node is null ? null : column.Kind switch
    {
        ColumnKind.Money => DbValues.ParseMoney(node.GetValue<string>()),
        ColumnKind.Uuid => Guid.Parse(node.GetValue<string>()),
        ColumnKind.Moment => DbValues.ParseMoment(node.GetValue<string>()),
        ColumnKind.Json => new DbJson(node.GetValue<string>()),
        ColumnKind.Bool => node.GetValue<bool>(),
        ColumnKind.Bytes => Convert.FromBase64String(node.GetValue<string>()),
        ColumnKind.Measure => node.GetValue<double>(),
        ColumnKind.Number => node.GetValue<long>(),
        _ => node.GetValue<string>(),
    };

    /// <summary>Somme delle colonne monetarie delle tabelle contabili, in ordine — per confrontare due database.</summary>
    private sealed class Totals
    {
        /// <summary>
        /// Keys are "table.column"; ordinal sorting gives the same key order on every run.
        /// </summary>
        private readonly SortedDictionary<string, decimal> _sums = new(StringComparer.Ordinal);

        public void Add(Table table, JsonObject row)
        {
            // Rows of non-accounting tables pass through without being summed.
            if (!Schema.AccountingTables.Contains(table.Name)) return;
            foreach (var column in table.Columns.Where(c => c.Kind == ColumnKind.Money))
            {
                string key = table.Name + "." + column.Name;
                // A NULL amount adds nothing. For example, rows with 10.50, NULL and 2.25 in one
                // money column sum to 12.75 under that column's key.
                decimal value = row[column.Name] is { } node
                    ? decimal.Parse(node.GetValue<string>(), System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture)
                    : 0m;
                _sums[key] = (_sums.TryGetValue(key, out decimal current) ? current : 0m) + value;
            }
        }

        /// <summary>
        /// Each sum passes through DbValues.Normalize and is formatted with the invariant culture,
        /// so export and import produce comparable strings.
        /// </summary>
        public Dictionary<string, string> ToDictionary() => _sums.ToDictionary(
            kv => kv.Key,
            kv => DbValues.Normalize(kv.Value).ToString(System.Globalization.CultureInfo.InvariantCulture),
            StringComparer.Ordinal);
    }
}
