namespace Torlefen.Db;

/// <summary>
/// The archive's <c>index.json</c>: which format and schema version it holds, when and from which
/// engine it was exported, one entry per table file and the accounting totals that must match after an import.
/// </summary>
public sealed record ArchiveIndex(
    string Format,
    int FormatVersion,
    int SchemaVersion,
    DateTimeOffset ExportedAt,
    string Engine,
    IReadOnlyList<ArchiveTable> Tables,
    IReadOnlyDictionary<string, string> AccountingTotals);

/// <summary>One table of an archive: its JSON Lines file and how many rows it holds.</summary>
public sealed record ArchiveTable(string Name, string File, long Count);
