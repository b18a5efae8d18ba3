namespace Torlefen.Db;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Torlefen.Core;
using Torlefen.Platform;

/// <summary>One schema migration: an SQL file with tokens, each building on the last. The
/// tokens are the types that differ between engines.</summary>
/// <param name="Version">1, 2, 3… consecutive.</param>
/// <param name="Sql">The file content (still with tokens).</param>
public sealed record Migration(Int32 Version, String Name, String Sql)
  {
  /// <summary>SHA256 of the content: <see cref="Migrations.StatusAsync" /> checks that the
  /// applied ones have not been altered. <c>\r\n</c> becomes <c>\n</c>: the byte inside the file
  /// must not depend on how the resource was packaged or re-committed.</summary>
  public String Checksum { get; } =
    Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Sql.ReplaceLineEndings("\n"))));

  /// <summary>The SQL with every token replaced by the column type of the engine.</summary>
  public String SqlFor(DbEngine engine) =>
    Migrations.Tokens().Replace(Sql, m => DbValues.ColumnType(m.Groups[1].Value, engine));
  }

/// <summary>The state of the assets database against the migrations of this build.</summary>
public sealed record SchemaStatus(Int32 Current, Int32 Latest, IReadOnlyList<Migration> Pending)
  {
  /// <summary>No migration has been applied yet.</summary>
  public Boolean IsEmpty
    => Current == 0;
  }


/// <summary>The ordered list of migrations embedded as resources in this assembly, and the code
/// that applies them.</summary>
/// <remarks>
/// <para>A migration cannot be edited once published: the databases already applied it and its
/// checksum would differ (<see cref="SchemaException" />). To change a schema, add another file.</para>
/// <para>The version table (<c>schema_versions</c>) is created by this code together with
/// migration 1, not by a migration file.</para>
/// </remarks>
public static partial class Migrations
  {
  /// <summary>The name of the table that records the applied migrations.</summary>
  public const String VersionTable = "schema_versions";

  /// <summary>Every migration in the schema.</summary>
  public static IReadOnlyList<Migration> All
    => _all.Value;

  /// <summary>The most recent version.</summary>
  public static Int32 Latest
    => All[All.Count - 1].Version;


  /// <summary>Every token is a portable type.</summary>
  [GeneratedRegex(@"\{(money|uuid|timestamp|json|bool|bytes|float|long|strict)\}")]
  internal static partial Regex Tokens();


  /// <summary>0001_account.sql, 0012_bonds.sql, 0013_corporate_actions_applied.sql, …</summary>
  [GeneratedRegex(@"^(\d{4})_([a-z0-9_]+)\.sql$")]
  private static partial Regex FileName();
  }
