using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using Torlefen.Platform;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace Torlefen.Db;

/// <summary>
/// A database, on SQLite (<c>engine: sqlite</c>) or PostgreSQL (<c>engine: postgres</c>),
/// behind one small, async data-access surface.
///
/// <para>
/// One consequence for SQLite is by design: money columns are <c>TEXT</c>.
/// Money is therefore never computed in SQL. It is read as <c>TEXT</c> (which round-trips
/// any decimal exactly) and normalized in the runtime.
/// </para>
/// </summary>
public sealed class Database : IAsyncDisposable
{
    private readonly string _connectionString;
    // The connection string used once the file has been opened: ReadWrite without create,
    // so it opens an existing file and refuses a missing one instead of creating an empty one.
    private readonly string _existingConnectionString;
    private readonly NpgsqlDataSource? _postgres;
    /// <summary>
    /// Becomes true after the first successful SQLite open and is never reset. From then on every
    /// open uses _existingConnectionString. It is volatile because opens may run on different
    /// threads.
    /// </summary>
    private volatile bool _sqliteSeen;
    private Database(DbEngine engine, string connectionString, NpgsqlDataSource? postgres, string description, string? sqlitePath = null)
    {
        Engine = engine;
        // Resolved once to an absolute path, so the File.Exists check in OpenConnectionAsync does
        // not depend on the current directory at the time it runs.
        SqlitePath = sqlitePath is null ? null : Path.GetFullPath(sqlitePath);
        _connectionString = connectionString;
        if (engine is DbEngine.Sqlite)
        {
            // Copied from the full connection string so pooling, foreign keys and timeout stay the
            // same; only Mode differs.
            var builder = new SqliteConnectionStringBuilder(connectionString)
            {
                Mode = SqliteOpenMode.ReadWrite // same file, but no ReadWriteCreate
            };
            _existingConnectionString = builder.ToString();
        }
        _postgres = postgres;
        Description = description;
    }

    /// <summary>Which engine the store is on.</summary>
    public DbEngine Engine { get; }
    /// <summary>The database file (<c>null</c> for PostgreSQL, which has no single file).</summary>
    public string? SqlitePath { get; }
    /// <summary>Description of the store (never a password).</summary>
    public string Description { get; }

    /// <summary>
    /// Open the database named by <paramref name="settings"/>.
    /// <para>
    /// A SQLite path that does not exist yet is created, with its directory, unless
    /// <paramref name="allowCreate"/> is false.
    /// </para>
    /// </summary>
    public static Database Open(DbSettings settings, bool allowCreate = true)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.Engine is DbEngine.Sqlite)
        {
            var path = settings.SqlitePath ?? throw new InvalidOperationException("SQLite path missing.");
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = allowCreate ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
                Pooling = true,
                ForeignKeys = true,
                DefaultTimeout = 5
            };
            // With allowCreate false no directory is made, and a missing file makes the first open
            // fail rather than this call.
            if (allowCreate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            }
            return new Database(DbEngine.Sqlite, builder.ToString(), null, settings.Describe(), path);
        }

        var url = settings.Url;
        var options = url is null
            ? new NpgsqlConnectionStringBuilder { Host = settings.Host, Port = settings.Port, Database = settings.Database, Username = settings.User, Password = settings.Password }
            : new NpgsqlConnectionStringBuilder(ToKeyValue(url));
        // Timeout bounds connecting only; the fixed CommandTimeout of 60 seconds applies to every
        // command run through this data source.
        options.Timeout = settings.ConnectTimeoutSeconds;
        options.CommandTimeout = 60;
        options.ApplicationName = "torlefen";
        // The data source owns the Npgsql connection pool and is disposed in DisposeAsync.
        var data = new NpgsqlDataSourceBuilder(options.ToString()).Build();
        return new Database(DbEngine.Postgres, options.ToString(), data, settings.Describe(), null);
    }

    private static string ToKeyValue(string url)
    {
        if (!url.StartsWith("postgres://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("postgresql://", StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }
        var uri = new Uri(url);
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = uri.Host,
            Port = uri.Port > 0 ? uri.Port : 5432,
            Database = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'))
        };
        // Split into at most two parts, so a password containing ':' stays whole. A URL without
        // user info yields an empty user name and no password.
        var userInfo = uri.UserInfo.Split(':', 2);
        builder.Username = Uri.UnescapeDataString(userInfo[0]);
        if (userInfo.Length > 1)
        {
            builder.Password = Uri.UnescapeDataString(userInfo[1]);
        }
        // Each query pair is unescaped and set as a builder keyword; a key without '=' is set to
        // an empty string.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            builder[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
        }
        return builder.ToString();
    }

    /// <summary>
    /// The database was seen to have gone away. While set, every open is refused with
    /// <see cref="DatabaseUnreachableException"/>. Never persisted.
    /// </summary>
    internal bool Unreachable { get; set; }

    /// <summary>Open a raw connection (caller disposes).</summary>
    public async Task<DbConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        // Checked here rather than at each call site, so callers get one typed answer.
        if (Unreachable)
        {
            throw new DatabaseUnreachableException();
        }
        if (_postgres is not null)
        {
            return await _postgres.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        }
        // A file that has disappeared is reported, not recreated: once the file has been
        // seen, opens use ReadWrite, which SQLite refuses to create with.
        if (_sqliteSeen && !File.Exists(SqlitePath))
        {
            throw new FileNotFoundException("Il file del database SQLite non c'è più: " + SqlitePath);
        }
        var connection = new SqliteConnection(_sqliteSeen ? _existingConnectionString : _connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            // Set only after an open succeeds, so a failed first open keeps using the original
            // connection string on the next try.
            _sqliteSeen = true;
            // synchronous, foreign_keys and busy_timeout are per-connection settings in SQLite, so
            // they are issued on every open, including connections reused from the pool.
            await using var pragma = connection.CreateCommand();
            // WAL with synchronous=FULL keeps committed data durable across a crash or power loss.
            pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
            await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Cheap reachability probe.</summary>
    public async Task PingAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT 1";
        await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Read inside one transaction, so every statement of the unit of work sees the same
    /// snapshot. On SQLite this is a deferred transaction; on PostgreSQL it is
    /// REPEATABLE READ, declared READ ONLY so a write from the wrong path fails.
    /// </summary>
    public async Task<T> ReadAsync<T>(Func<DbSession, Task<T>> work, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var transaction = Engine is DbEngine.Postgres
                ? await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellationToken).ConfigureAwait(false)
                : ((SqliteConnection)connection).BeginTransaction(deferred: true);
            try
            {
                var session = new DbSession(Engine, connection, transaction);
                if (Engine is DbEngine.Postgres)
                {
                    // Checking, not just declaring: a write in this transaction fails
                    // instead of silently writing from the wrong path.
                    await session.ExecuteAsync("SET TRANSACTION READ ONLY", cancellationToken).ConfigureAwait(false);
                }
                var result = await work(session).ConfigureAwait(false);
                // Reached only if work completes; if it throws, disposing the transaction rolls it
                // back.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return result;
            }
            finally
            {
                await transaction.DisposeAsync();
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Run a serialized write transaction.
    /// <para>
    /// Both engines serialize here: only one write transaction runs at a time.
    /// </para>
    /// </summary>
    public async Task<T> WriteAsync<T>(Func<DbSession, Task<T>> work, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        // Taken before a connection is opened, so queued writers hold no pooled connection while
        // they wait. A cancelled wait throws before the try, so Release never runs for a slot that
        // was not taken.
        await _writer.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var transaction = Engine is DbEngine.Postgres
                    ? await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken).ConfigureAwait(false)
                    : ((SqliteConnection)connection).BeginTransaction(deferred: false);
                try
                {
                    var result = await work(new DbSession(Engine, connection, transaction)).ConfigureAwait(false);
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return result;
                }
                finally
                {
                    await transaction.DisposeAsync();
                }
            }
            finally
            {
                await connection.DisposeAsync();
            }
        }
        finally
        {
            _writer.Release();
        }
    }

    /// <summary>Write transaction with no result.</summary>
    public Task WriteAsync(Func<DbSession, Task> work, CancellationToken cancellationToken = default) =>
        WriteAsync(async s => { await work(s).ConfigureAwait(false); return true; }, cancellationToken);

    /// <summary>Serialize an online whole-database copy to a .sqlite path.</summary>
    public async Task BackupSqliteFileAsync(string destination, CancellationToken cancellationToken)
    {
        if (Engine is not DbEngine.Sqlite)
        {
            throw new InvalidOperationException("File copies exist only for SQLite.");
        }
        var source = (SqliteConnection)await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Pooling is off so the destination file is closed as soon as target is disposed; the
            // default mode creates the file if it does not exist.
            var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = destination, Pooling = false }.ToString());
            try
            {
                await target.OpenAsync(cancellationToken).ConfigureAwait(false);
                // Copies the whole database into target with SQLite's online backup, replacing
                // what the destination held.
                source.BackupDatabase(target);
            }
            finally
            {
                await target.DisposeAsync();
            }
        }
        finally
        {
            await source.DisposeAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_postgres is not null)
        {
            await _postgres.DisposeAsync().ConfigureAwait(false);
        }
        else
        {
            // Each distinct connection string has its own pool, so both are cleared to close every
            // pooled handle on the file.
            SqliteConnection.ClearPool(new SqliteConnection(_connectionString));
            SqliteConnection.ClearPool(new SqliteConnection(_existingConnectionString));
        }
        _writer.Dispose();
    }

    /// <summary>
    /// Invariant lower-casing: DbEngine.Sqlite gives "sqlite" whatever the current culture.
    /// </summary>
    public override string ToString() => Description + " (" + Engine.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture) + ")";

    /// <summary>
    /// One slot: at most one WriteAsync body runs at a time on this instance.
    /// </summary>
    private readonly SemaphoreSlim _writer = new(1, 1);
}

/// <summary>The database was unreachable.</summary>
public sealed class DatabaseUnreachableException : DbException
{
    public DatabaseUnreachableException() : base("Database non raggiungibile.") { }
    public DatabaseUnreachableException(string message) : base(message) { }
    public DatabaseUnreachableException(string message, Exception innerException) : base(message, innerException) { }
}
