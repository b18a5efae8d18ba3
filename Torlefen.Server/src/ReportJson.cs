using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torlefen.Server;

/// <summary>The JSON of the terminal reports (<c>--json</c>), generated at build time.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, WriteIndented = true)]
[JsonSerializable(typeof(JsonCheck[]))]
[JsonSerializable(typeof(DbSizeReport))]
internal sealed partial class ReportJson : JsonSerializerContext
{
    public static ReportJson Context => Default;
}
