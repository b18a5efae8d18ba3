using System.Data.Common;
using System.Globalization;
using Torlefen.Platform;

namespace Torlefen.Db;

/// <summary>
/// A transaction-scoped view of the database with query helpers.
/// SQL dialects differ: SQLite is the default; PostgreSQL remains supported.
/// Write SQL with <c>@name</c> parameters and ANSI features shared by both
/// engines; pass CLR values, by name.
/// </summary>
public sealed class DbSession
{
    private readonly DbEngine _engine;
    private readonly DbConnection _connection;
    private readonly DbTransaction? _transaction;

    public DbSession(DbEngine engine, DbConnection connection, DbTransaction? transaction)
    {
        (_engine, _connection, _transaction) = (engine, connection, transaction);
    }

    public DbEngine Engine => _engine;
    public DbConnection Connection => _connection;

    private DbCommand Command(string sql, (string, object?)[] args)
    {
        var command = _connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with an open transaction
        // unless the command is enlisted in it, so every command gets the session's transaction.
        command.Transaction = _transaction;
        command.CommandText = sql;
        foreach (var (name, value) in args)
        {
            var parameter = command.CreateParameter();
            // "id" and "@id" both bind to @id.
            parameter.ParameterName = name.StartsWith('@') ? name : "@" + name;
            // Converted per engine by DbValues.ToProvider, so money, moments, ids and flags are
            // sent in each engine's stored form.
            parameter.Value = DbValues.ToProvider(value, _engine);
            // On PostgreSQL a JSON document is sent typed as json rather than as text.
            if (_engine is DbEngine.Postgres && value is DbJson)
            {
                ((Npgsql.NpgsqlParameter)parameter).NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Json;
            }
            command.Parameters.Add(parameter);
        }
        return command;
    }

    /// <summary>INSERT/UPDATE/DELETE; returns the affected-row count.</summary>
    public async Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken = default, params (string Name, object? Value)[] args)
    {
        await using var command = Command(sql, args);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Overload without a token; the command cannot be cancelled.
    /// </summary>
    public Task<int> ExecuteAsync(string sql, params (string Name, object? Value)[] args) =>
        ExecuteAsync(sql, CancellationToken.None, args);

    /// <summary>Query rows mapped by a function over a <see cref="DbRow"/>.</summary>
    public async Task<List<T>> QueryAsync<T>(string sql, Func<DbRow, T> map, params (string Name, object? Value)[] args)
    {
        ArgumentNullException.ThrowIfNull(map);
        await using var command = Command(sql, args);
        // QueryAsync, FirstOrDefaultAsync and CountAsync pass no cancellation token.
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        var result = new List<T>();
        // One DbRow is reused for every row and reads the reader's current position, so map must
        // copy what it needs and not keep the row.
        var row = new DbRow(reader, _engine);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            result.Add(map(row));
        }
        return result;
    }

    /// <summary>First row or default.</summary>
    public async Task<T?> FirstOrDefaultAsync<T>(string sql, Func<DbRow, T> map, params (string Name, object? Value)[] args)
    {
        // Every row the query returns is read and mapped before the first is taken.
        var rows = await QueryAsync(sql, map, args).ConfigureAwait(false);
        return rows.FirstOrDefault();
    }

    public async Task<long> CountAsync(string sql, params (string Name, object? Value)[] args)
    {
        await using var command = Command(sql, args);
        var value = await command.ExecuteScalarAsync().ConfigureAwait(false);
        // A null scalar, when no row comes back, converts to 0; a SQL NULL arrives as DBNull and
        // throws.
        return Convert.ToInt64(value!, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Row-by-row over a reader: <paramref name="onRow"/> is called once per row,
    /// without the rows being collected in memory.
    /// </summary>
    public async Task ForEachAsync(string sql, Func<DbDataReader, Task> onRow, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(onRow);
        // This helper takes no parameters.
        await using var command = Command(sql, Array.Empty<(string, object?)>());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // onRow sees the live reader, which is valid only until it returns and the next row is
            // read.
            await onRow(reader).ConfigureAwait(false);
        }
    }
}

/// <summary>A typed view over the current row.</summary>
public readonly struct DbRow
{
    private readonly DbDataReader _reader;
    private readonly DbEngine _engine;

    public DbRow(DbDataReader reader, DbEngine engine) => (_reader, _engine) = (reader, engine);

    private int Ordinal(string column) => _reader.GetOrdinal(column);

    public bool IsNull(string column) => _reader.IsDBNull(Ordinal(column));

    public string Text(string column) => _reader.GetString(Ordinal(column));
    public string? TextOrNull(string column) => IsNull(column) ? null : Text(column);

    /// <summary>
    /// Convert covers whichever integer type the provider returns for the column.
    /// </summary>
    public long Number(string column) => Convert.ToInt64(_reader.GetValue(Ordinal(column)), CultureInfo.InvariantCulture);
    public bool Bool(string column)
    {
        // SQLite stores BOOLEAN as INTEGER 0/1.
        if (_engine is DbEngine.Postgres)
        {
            return _reader.GetBoolean(Ordinal(column));
        }
        return Number(column) != 0;
    }

    public decimal Money(string column)
    {
        if (_engine is DbEngine.Postgres)
        {
            // Normalized so PostgreSQL values come back with the same shape as SQLite text: a
            // value read as 1.500000000000000000 becomes 1.5.
            return DbValues.Normalize(_reader.GetDecimal(Ordinal(column)));
        }
        // SQLite stores money as TEXT; parse it exactly.
        return DbValues.ParseMoney(_reader.GetString(Ordinal(column)));
    }

    public decimal? MoneyOrNull(string column) => IsNull(column) ? null : Money(column);

    public Guid Id(string column)
    {
        if (_engine is DbEngine.Postgres)
        {
            return _reader.GetGuid(Ordinal(column));
        }
        // SQLite keeps ids as text in the "D" form written by DbValues.ToProvider.
        return Guid.Parse(_reader.GetString(Ordinal(column)));
    }
    public Guid? IdOrNull(string column) => IsNull(column) ? null : Id(column);

    public DateTimeOffset Moment(string column)
    {
        if (_engine is DbEngine.Postgres)
        {
            // SpecifyKind fixes the offset at zero whatever Kind the reader reports; the value is
            // taken as UTC.
            return new DateTimeOffset(DateTime.SpecifyKind(_reader.GetDateTime(Ordinal(column)), DateTimeKind.Utc));
        }
        return DbValues.ParseMoment(_reader.GetString(Ordinal(column)));
    }
    public DateTimeOffset? MomentOrNull(string column) => IsNull(column) ? null : Moment(column);

    public DbJson Json(string column) => new(_reader.GetString(Ordinal(column)));
    public byte[] Bytes(string column) => (byte[])_reader.GetValue(Ordinal(column));
    public byte[]? BytesOrNull(string column) => IsNull(column) ? null : Bytes(column);

    public double Measure(string column) => Convert.ToDouble(_reader.GetValue(Ordinal(column)), CultureInfo.InvariantCulture);
}

/// <summary>
/// A JSON document, carried as text. Stored as <c>TEXT</c> on SQLite and sent
/// as <c>json</c> on PostgreSQL.
/// </summary>
public readonly record struct DbJson(string Text);
