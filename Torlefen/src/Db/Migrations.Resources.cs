namespace Torlefen.Db;

using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Torlefen.Core;
using Torlefen.Platform;

public static partial class Migrations
  {
  /// <summary>The migrations are the resources of this assembly, they are always sorted and there
  /// are no gaps: the databases of old versions knew them by these same numbers.</summary>
  private static readonly Lazy<IReadOnlyList<Migration>> _all = new(Load);

  private static List<Migration> Load()
    {
    Assembly assembly = typeof(Migrations).Assembly;
    List<Migration> result = new();

    // Only resources under this prefix are migrations. The prefix is stripped to leave the bare
    // file name.
    foreach (String resource in assembly.GetManifestResourceNames()
      .Where(n => n.StartsWith("Torlefen.Db.Migrations.", StringComparison.Ordinal)))
      {
      // Each file must be named "0001_account.sql" and not something else: a typo would
      // be a row that is never applied and that a user only discovers in production.
      String file = resource.Substring("Torlefen.Db.Migrations.".Length);
      Match match = FileName().Match(file);
      if (!match.Success)
        throw new InvalidOperationException("Badly named migration: " + resource);

      using (Stream stream = assembly.GetManifestResourceStream(resource)!)
      using (var reader = new StreamReader(stream, Encoding.UTF8))
        result.Add(new Migration(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), match.Groups[2].Value, reader.ReadToEnd()));
      }

    // The order of manifest resources is not relied on. The list is sorted before the numbering
    // check.
    result.Sort((a, b) => a.Version.CompareTo(b.Version));
    // A gap or a duplicate number fails here, at first load. Example: 0001, 0002, 0004 expects 3
    // at index 2 and throws.
    for (Int32 i = 0; i < result.Count; i++)
      if (result[i].Version != i + 1)
        throw new InvalidOperationException("Migration numbers must be consecutive from 0001.");

    return result;
    }
  }
