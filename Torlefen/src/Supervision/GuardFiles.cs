namespace Torlefen.Supervision;

/// <summary>
/// Persistence of the watcher's own files, one place so the watcher and the panel read the same shapes.
/// </summary>
public static class GuardFiles
{
    /// <summary>
    /// Records what the host said about itself.
    /// </summary>
    /// <param name="paths">Where the files are.</param>
    /// <param name="state">The state.</param>
    public static void WriteState(GuardPaths paths, GuardState state)
    {
        ArgumentNullException.ThrowIfNull(paths);
        Write(paths.StateFile, System.Text.Json.JsonSerializer.Serialize(state, GuardChannel.Json));
    }

    /// <summary>
    /// Reads what the host last said about itself.
    /// </summary>
    /// <param name="paths">Where the files are.</param>
    /// <returns>The state, or null if there has never been a host.</returns>
    public static GuardState? ReadState(GuardPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return Read<GuardState>(paths.StateFile);
    }

    /// <summary>
    /// Leaves an alert where a human will find it.
    /// </summary>
    /// <param name="paths">Where the files are.</param>
    /// <param name="note">The note.</param>
    /// <returns>The path written.</returns>
    public static string WriteNote(GuardPaths paths, GuardNote note)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(note);
        // The UTC stamp is fixed-width and zero-padded, so sorting the file names by ordinal order
        // also sorts the notes by time. ReadNotes relies on this.
        var path = Path.Combine(paths.NotesFolder, note.At.UtcDateTime.ToString("yyyyMMdd'T'HHmmssfff'Z'", System.Globalization.CultureInfo.InvariantCulture) + ".json");
        Write(path, System.Text.Json.JsonSerializer.Serialize(note, GuardChannel.Json));
        return path;
    }

    /// <summary>
    /// Reads the alerts, oldest first.
    /// </summary>
    /// <param name="paths">Where the files are.</param>
    /// <returns>The notes, with the file each was read from.</returns>
    public static IReadOnlyList<(string Path, GuardNote Note)> ReadNotes(GuardPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (!Directory.Exists(paths.NotesFolder))
        {
            return [];
        }

        var result = new List<(string Path, GuardNote Note)>();
        // Only names ending in .json match, so a .tmp file left by an interrupted Write is not
        // read. A note that fails to read is skipped and the rest of the list is still returned.
        foreach (var path in Directory.GetFiles(paths.NotesFolder, "*.json").OrderBy(p => p, StringComparer.Ordinal))
        {
            var note = Read<GuardNote>(path);
            if (note is not null)
            {
                result.Add((path, note));
            }
        }
        return result;
    }

    private static T? Read<T>(string path)
        where T : class
    {
        try
        {
            // A missing, locked, unreadable or malformed file all come back as null, the same as
            // one never written. Any other exception propagates.
            return File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(path), GuardChannel.Json) : null;
        }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing beside the target and then moving over it means a reader finds either the old
        // file or the whole new one, never a half-written file.
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite: true);
    }
}
