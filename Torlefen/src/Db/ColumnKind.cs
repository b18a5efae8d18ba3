namespace Torlefen.Db;

/// <summary>The value kinds a column holds.</summary>
public enum ColumnKind
{
    /// <summary>
    /// default(ColumnKind) is Text. New kinds belong at the end so the existing numbers stay put.
    /// </summary>
    Text,
    Number,
    Money,
    Uuid,
    Moment,
    Json,
    Bool,
    Bytes,
    Measure,
}
