using System.Text.Encodings.Web;
using System.Text.Json;

namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// pelvonia.cad XData form: each string value (code 1000) holds one <c>{"KEY":"value"}</c> JSON object.
/// </summary>
public static class XDataReadWriteUtilities
{
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// ("NAME", "A1") gives {"NAME":"A1"}. A null value is written as "".
    /// </summary>
    public static XDataTypedValue EncodeJsonKeyValue(string key, string value) =>
        new(1000, JsonSerializer.Serialize(new Dictionary<string, string> { [key] = value ?? "" }, JsonOptions));

    public static bool TryParseJsonKeyValue(string json, out string key, out string value)
    {
        key = "";
        value = "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            var props = doc.RootElement.EnumerateObject().ToList();
            // Exactly one property: {} or two keys are rejected.
            if (props.Count != 1) return false;
            key = props[0].Name;
            // Non-string values come back as raw JSON text, e.g. 5 as "5", true as "true".
            value = props[0].Value.ValueKind == JsonValueKind.String ? props[0].Value.GetString() ?? "" : props[0].Value.GetRawText();
            return true;
        }
        catch (JsonException)
        {
            // Invalid JSON gives false, with key and value left "".
            return false;
        }
    }

    /// <summary>Letters, digits, '-', '_' and '.'; no spaces.</summary>
    public static bool IsValidComponentName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.All(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.');

    public static string GetInvalidComponentNameMessage() =>
        "Allowed are letters, digits, '-', '_' and '.'; no spaces or other characters.";
}
