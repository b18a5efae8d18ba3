using Torlefen.Db;
using Torlefen.Platform;

namespace Torlefen.Server;

/// <summary>What the identity choices on <c>/servizio</c> offer from the disk.</summary>
internal static class ServiceChoices
{
    /// <summary>
    /// The exported archives put in the data folder's import folder (the folder itself or one of
    /// its sub-folders holding an archive index), full paths, by name.
    /// </summary>
    public static IReadOnlyList<string> ImportFolders(DataDirectory data)
    {
        if (!Directory.Exists(data.Import)) return [];
        return [.. Directory.EnumerateDirectories(data.Import).Prepend(data.Import)
            .Where(folder => File.Exists(Path.Combine(folder, Archive.IndexFile)))
            .Order(StringComparer.Ordinal)];
    }
}
