using System.Text.Json.Serialization;
using SyroMex.Helpers;

namespace SyroMex.Models;

/// <summary>An attachment (ir.attachment) with its content.</summary>
public sealed class OdooAttachment
{
    /// <summary>Content, base64; null when empty.</summary>
    [JsonPropertyName("datas"), JsonConverter(typeof(OdooFalseAsNullConverter<string>))]
    public string? Datas { get; set; }
}
