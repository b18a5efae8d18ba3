using System.Globalization;
using System.Text;
using Torlefen.Core;
using Torlefen.Db;
using Torlefen.Diagnostics;
using Torlefen.Platform;

namespace Torlefen.Server;

/// <summary>One check of <c>torlefen database check</c>: what was looked at, whether it holds, and
/// the error that stopped it, if any.</summary>
internal sealed record JsonCheck(string Name, bool Ok, string Detail, DateTimeOffset At, string? Error = null);

/// <summary>One table's rows in <c>torlefen database size</c>.</summary>
internal sealed record DbTableSize(string Name, long Rows);

/// <summary>The size of the database: its bytes where known and the rows of each table.</summary>
internal sealed record DbSizeReport(string Database, long? Bytes, IReadOnlyList<DbTableSize> Tables)
{
    public string ToHuman()
    {
        var text = new StringBuilder().Append("Database: ").AppendLine(Database)
            .AppendLine(Bytes is { } bytes ? string.Create(CultureInfo.GetCultureInfo("it-IT"), $"Spazio occupato: {bytes / 1048576.0:0.0} MB") : "Spazio occupato: non noto");
        foreach (var table in Tables.OrderByDescending(t => t.Rows).ThenBy(t => t.Name, StringComparer.Ordinal))
            text.Append(CultureInfo.InvariantCulture, $"{table.Name,-32} {table.Rows,12}").AppendLine();
        return text.ToString().TrimEnd();
    }
}

/// <summary>
/// What <c>torlefen database</c> reports: whether the database answers and carries this version's
/// schema, and how big it is.
/// </summary>
internal sealed class DatabaseReport(DbSettings settings, IClock clock)
{
    /// <summary>The database reached without creating it, its schema version and its tables.</summary>
    public async Task<JsonCheck[]> CheckAsync(CancellationToken cancellationToken = default)
    {
        var checks = new List<JsonCheck>();
        var database = Database.Open(settings, false);
        await using (database.ConfigureAwait(false))
        {
            try
            {
                await database.PingAsync(cancellationToken).ConfigureAwait(false);
                checks.Add(new("connessione", true, database.Description, clock.UtcNow));
            }
            catch (System.Data.Common.DbException e)
            {
                checks.Add(new("connessione", false, database.Description, clock.UtcNow, e.Message));
                return [.. checks];
            }
            try
            {
                var status = await Migrations.StatusAsync(database, cancellationToken).ConfigureAwait(false);
                checks.Add(new("schema", status.Current == status.Latest,
                    $"versione {status.Current} di {status.Latest}", clock.UtcNow));
                var missing = await database.ReadAsync(async s =>
                {
                    var absent = new List<string>();
                    foreach (var table in Schema.Tables)
                        if (!await Migrations.TableExistsAsync(s, table.Name).ConfigureAwait(false)) absent.Add(table.Name);
                    return absent;
                }, cancellationToken).ConfigureAwait(false);
                checks.Add(new("tabelle", missing.Count == 0, missing.Count == 0
                    ? $"{Schema.Tables.Count} tabelle presenti"
                    : "mancano " + string.Join(", ", missing), clock.UtcNow));
            }
            catch (SchemaException e)
            {
                checks.Add(new("schema", false, "diverso da questa versione", clock.UtcNow, e.Message));
            }
        }
        return [.. checks];
    }

    /// <summary>The bytes of the database and the rows of each named table.</summary>
    public async Task<DbSizeReport> SizeAsync(Database database, string[] names, CancellationToken cancellationToken = default)
    {
        var rows = await database.ReadAsync(async s =>
        {
            var tables = new List<DbTableSize>();
            // The names are the schema's own, never typed by the user.
            foreach (var name in names)
                if (await Migrations.TableExistsAsync(s, name).ConfigureAwait(false))
                    tables.Add(new(name, await s.CountAsync($"SELECT COUNT(*) FROM {name}").ConfigureAwait(false)));
            return tables;
        }, cancellationToken).ConfigureAwait(false);
        return new DbSizeReport(database.Description,
            await DiagnosticSampler.DatabaseBytesAsync(database, cancellationToken).ConfigureAwait(false), rows);
    }
}

/// <summary>What a list of checks says as a whole.</summary>
internal static class JsonChecks
{
    extension(JsonCheck[] checks)
    {
        public bool AllOk => checks.Length > 0 && checks.All(c => c.Ok);

        /// <summary>The errors that stopped a check, or null when none did.</summary>
        public List<string>? Error => checks.Where(c => c.Error is not null).Select(c => c.Name + ": " + c.Error).ToList() is { Count: > 0 } errors ? errors : null;

        public string Summary => checks.AllOk
            ? "Il database è a posto."
            : $"Il database non è a posto: {checks.Count(c => !c.Ok)} controlli su {checks.Length} non superati.";

        public string ToHuman() => string.Join(Environment.NewLine,
            checks.Select(c => $"{(c.Ok ? "ok " : "NO ")} {c.Name}: {c.Detail}{(c.Error is null ? "" : " — " + c.Error)}"));
    }
}
