using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Torlefen.Core;

/// <summary>JSON text through source-generated type information.</summary>
public static class Json
{
    public static string Serialize<T>(T value, JsonTypeInfo<T> info) => JsonSerializer.Serialize(value, info);
}
