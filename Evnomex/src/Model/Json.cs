using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evnomex.Model;

/// <summary>The one JSON setup: camelCase names, case-insensitive reading, enums as camelCase strings.</summary>
public static class Json
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) } };
    public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);
}
