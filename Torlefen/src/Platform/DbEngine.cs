namespace Torlefen.Platform;

/// <summary>Which engine the service talks to.</summary>
public enum DbEngine
{
    /// <summary>A local database file: the zero-setup default.</summary>
    Sqlite,

    /// <summary>A PostgreSQL the operator manages alongside the service.</summary>
    Postgres,
}
