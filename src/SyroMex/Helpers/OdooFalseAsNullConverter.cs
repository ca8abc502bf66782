using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyroMex.Helpers;

/// <summary>Reads Odoo's <c>false</c> (its empty char, many2one or binary value) as null; anything else as usual.</summary>
public sealed class OdooFalseAsNullConverter<T> : JsonConverter<T?> where T : class
{
    public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.False ? null : JsonSerializer.Deserialize<T>(ref reader, options);

    public override void Write(Utf8JsonWriter writer, T? value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, options);
}
