/*
 * Takes copies of the database and keeps the most recent ones. TakeAsync exports an archive (plus
 * a file copy under SQLite) into a ".partial" folder, renames it to its final name only once
 * complete, then prunes. List and Describe recognise a copy by the timestamp at the start of its
 * folder name and by the presence of the archive's index.json, ignoring unfinished folders.
 */
using System.Globalization;
using Torlefen.Core;
using Torlefen.Platform;

namespace Torlefen.Db;

/// <summary>Una copia di sicurezza: una cartella con database e file, e quando e perché è stata fatta.</summary>
public sealed record BackupInfo(string Folder, string Name, DateTimeOffset TakenAt, string Reason, bool HasSqliteCopy);

/// <summary>
/// Copie di sicurezza. Ogni copia è una cartella col nome <c>AAAAMMGG-HHMMSS-motivo</c>, con l'archivio
/// del database e, col motore embedded, una copia intera del file.
/// </summary>
public sealed class Backups(DataDirectory data, IClock clock)
{
    /// <summary>
    /// Number of copies Prune leaves on disk.
    /// </summary>
    public const int Keep = 14;
    public const string ArchiveFolder = "archivio";
    public const string SqliteCopy = "torlefen.sqlite3";

    public async Task<BackupInfo> TakeAsync(Database db, string reason, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        Directory.CreateDirectory(data.Backups);
        DateTimeOffset now = clock.UtcNow;
        // The reason goes into the folder name unchanged, so it must be valid in a path.
        string name = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + reason;
        string folder = Path.Combine(data.Backups, name);
        // Two copies in the same second with reason "x" get names ending "-x" and "-x-2".
        int salt = 2;
        while (Directory.Exists(folder))
            folder = Path.Combine(data.Backups, name + "-" + salt++.ToString(CultureInfo.InvariantCulture));

        // Everything is written under the temporary name and moved in one rename, so a failed copy
        // never looks finished.
        string temp = folder + ".partial";
        try
        {
            await Archive.ExportAsync(db, Path.Combine(temp, ArchiveFolder), clock, cancellationToken).ConfigureAwait(false);
            if (db.Engine == DbEngine.Sqlite)
                await db.BackupSqliteFileAsync(Path.Combine(temp, SqliteCopy), cancellationToken).ConfigureAwait(false);
            Directory.Move(temp, folder);
        }
        catch
        {
            // The partial folder is removed and the original exception is rethrown.
            if (Directory.Exists(temp)) Directory.Delete(temp, recursive: true);
            throw;
        }
        Prune();
        return Describe(folder)!;
    }

    public IReadOnlyList<BackupInfo> List()
    {
        if (!Directory.Exists(data.Backups)) return [];
        return Directory.EnumerateDirectories(data.Backups)
            .Where(d => !d.EndsWith(".partial", StringComparison.Ordinal)) // incompiuto: non è una copia
            .Select(Describe)
            .OfType<BackupInfo>()
            .OrderByDescending(b => b.TakenAt)
            .ThenByDescending(b => b.Name, StringComparer.Ordinal)
            .ToList();
    }

    private void Prune()
    {
        // List is sorted newest first, so skipping the first 14 deletes only the older copies.
        foreach (var old in List().Skip(Keep))
            Directory.Delete(old.Folder, recursive: true);
    }

    private static BackupInfo? Describe(string folder)
    {
        string name = Path.GetFileName(folder);
        // The first 15 characters must parse as the UTC timestamp and character 16 is the
        // separator; shorter names are rejected.
        if (name.Length < 16
            || !File.Exists(Path.Combine(folder, ArchiveFolder, Archive.IndexFile))
            || !DateTime.TryParseExact(name[..15], "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime when))
            return null; // o non è una nostra copia, o non è completa

        // A collision suffix stays in the reason, for example "x-2".
        string reason = name.Length > 16 ? name[16..] : "";
        return new BackupInfo(folder, name, new DateTimeOffset(when, TimeSpan.Zero), reason,
            File.Exists(Path.Combine(folder, SqliteCopy)));
    }
}
