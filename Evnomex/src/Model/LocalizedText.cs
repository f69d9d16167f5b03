using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evnomex.Model;

/// <summary>
/// A text in several languages, keyed by locale code; in JSON an object such as {"en": "Play", "de": "Spielen"}.
/// </summary>
[JsonConverter(typeof(Converter))]
public sealed class LocalizedText(Dictionary<string, string> values)
{
    private readonly Dictionary<string, string> values = values;
    public static LocalizedText Of(string text) => new(new() { ["en"] = text });
    /// <summary>The language's text, else the English one, else any there is, else "".</summary>
    public string Get(string language) => values.GetValueOrDefault(language) ?? values.GetValueOrDefault("en") ?? values.Values.FirstOrDefault() ?? "";

    private sealed class Converter : JsonConverter<LocalizedText>
    {
        public override LocalizedText Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) => new(JsonSerializer.Deserialize<Dictionary<string, string>>(ref reader) ?? []);
        public override void Write(Utf8JsonWriter writer, LocalizedText value, JsonSerializerOptions options) => JsonSerializer.Serialize(writer, value.values);
    }
}
