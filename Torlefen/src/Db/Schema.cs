/*
 * Rebuilds a model of the database tables by reading the raw migration SQL, tokens included, with
 * regular expressions instead of asking a live database. Parse walks the migrations in the order
 * given, strips line comments, and records each CREATE TABLE with its columns. It then appends
 * each ALTER TABLE ADD COLUMN to a table created earlier. SplitTopLevel and ParseColumn turn a
 * column list into Column records. Tables computes the result once, lazily, from Migrations.All.
 */
namespace Torlefen.Db;

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Torlefen.Core;
using Torlefen.Platform;

/// <summary>The error for a database that cannot be trusted.</summary>
public sealed class SchemaException : Exception
  {
  /// <summary>Creates an instance of the object.</summary>
  public SchemaException(String message)
    : base(message)
    {
    }
  }


public sealed record Column(String Name, ColumnKind Kind, Boolean Nullable);


public sealed record Table(String Name, IReadOnlyList<Column> Columns);


/// <summary>The database model, reconstructed from the migrations: CREATE TABLE and ADD
/// COLUMN are all that each of them says.</summary>
public static partial class Schema
  {
  /// <summary>The tables of the schema.</summary>
  public static IReadOnlyList<Table> Tables
    => _tables.Value;

  /// <summary>Returns the requested table.</summary>
  public static Table Get (String name)
    => Tables.First(t => t.Name == name);


  [GeneratedRegex(@"ALTER\s+TABLE\s+(\w+)\s+ADD\s+COLUMN\s+(.+?);", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
  private static partial Regex AddColumn();


  /// <summary>
  /// Only a CREATE TABLE that ends with the {strict} token and a semicolon matches. The lazy body
  /// capture stops at the first ")" that is followed by that suffix, so nested parentheses stay
  /// inside group 2.
  /// </summary>
  [GeneratedRegex(@"CREATE\s+TABLE\s+(\w+)\s*\((.*?)\)\s*\{strict\}\s*;", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
  private static partial Regex CreateTable();


  [GeneratedRegex(@"--[^\n]*")]
  private static partial Regex Comment();

  /// <summary>How to read the schema out of the migrations.</summary>
  internal static IReadOnlyList<Table> Parse (IEnumerable<Migration> migrations)
    {
    // Mutable lists, kept in creation order, so a later ADD COLUMN can append to a table made by
    // an earlier migration.
    var tables = new List<(String Name, List<Column> Columns)>();

    foreach (Migration migration in migrations)
      {
      // The comments can contain anything.
      String sql = Comment().Replace(migration.Sql, "");

      foreach (Match created in CreateTable().Matches(sql))
        {
        // Splits by commas but not from inside parentheses (DECIMAL(18,8)).
        List<Column> columns = SplitTopLevel(created.Groups[2].Value)
          .Select(ParseColumn).OfType<Column>().ToList();
        tables.Add((created.Groups[1].Value, columns));
        }

      foreach (Match added in AddColumn().Matches(sql))
        {
        Column column = ParseColumn(added.Groups[2].Value)
          ?? throw new InvalidOperationException("Unreadable column in " + migration.Name);
        // First throws unless a CREATE TABLE for this name came earlier. Creates in the same file
        // count, because they are all collected before any ADD COLUMN.
        tables.First(t => t.Name == added.Groups[1].Value).Columns.Add(column);
        }
      }

    return tables.Select(t => new Table(t.Name, t.Columns)).ToList();
    }

  /// <summary>Returns null for the UNIQUE/PRIMARY/FOREIGN/CHECK/CONSTRAINT lines that are
  /// not columns.</summary>
  private static Column? ParseColumn (String definition)
    {
    String[] words = definition.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    // A definition with fewer than two words, such as a bare name, is also treated as not a
    // column.
    if (words.Length < 2 || words[0].ToUpperInvariant() is "UNIQUE" or "PRIMARY" or "FOREIGN" or "CHECK" or "CONSTRAINT")
      return null;

    // The type is upper-cased, so the lowercase file token {money} matches "{MONEY}" here.
    ColumnKind kind = words[1].ToUpperInvariant() switch
      {
        "{MONEY}" => ColumnKind.Money,
        "{UUID}" => ColumnKind.Uuid,
        "{TIMESTAMP}" => ColumnKind.Moment,
        "{JSON}" => ColumnKind.Json,
        "{BOOL}" => ColumnKind.Bool,
        "{BYTES}" => ColumnKind.Bytes,
        "{FLOAT}" => ColumnKind.Measure,
        "{LONG}" => ColumnKind.Number,
        "TEXT" => ColumnKind.Text,
        "INTEGER" => ColumnKind.Number,
        _ => throw new InvalidOperationException("Column type " + words[1].ToUpperInvariant() + " is not portable: use TEXT, INTEGER or a token.")
      };

    String upper = definition.ToUpperInvariant();
    // For example, "id INTEGER PRIMARY KEY" and "name TEXT NOT NULL" are both not nullable, while
    // "note TEXT" is nullable.
    Boolean nullable = !upper.Contains("NOT NULL", StringComparison.Ordinal)
      && !upper.Contains("PRIMARY KEY", StringComparison.Ordinal);

    return new Column(words[0], kind, nullable);
    }

  private static List<String> SplitTopLevel (String body)
    {
    List<String> parts = new();
    int depth = 0, start = 0;
    for (int i = 0; i < body.Length; i++)
      {
      // In "a TEXT, b {money} CHECK (b IN (1,2))", depth is 2 at the inner comma, so the split
      // gives just two parts.
      if (body[i] == '(')
        depth += 1;
      else if (body[i] == ')')
        depth -= 1;
      else if (body[i] == ',' && depth == 0)
        {
        parts.Add(body.Substring(start, i - start));
        start = i + 1;
        }
      }
    parts.Add(body.Substring(start));
    // Blank pieces, such as the one after a trailing comma, are dropped.
    return parts.Where(p => !String.IsNullOrWhiteSpace(p)).ToList();
    }

  /// <summary>The accounting tables.</summary>
  public static readonly String[] AccountingTables = { "fills", "lots", "cash_ledger" };

  private static readonly Lazy<IReadOnlyList<Table>> _tables = new(() => Parse(Migrations.All));
  }
