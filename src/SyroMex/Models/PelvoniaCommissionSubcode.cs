using System.Text.Json.Serialization;
using SyroMex.Helpers;

namespace SyroMex.Models;

/// <summary>A commission subcode (pelvonia.commission.subcodes) that repositories are created under.</summary>
public sealed class PelvoniaCommissionSubcode
{
    /// <summary>Record id.</summary>
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>Display name.</summary>
    [JsonPropertyName("name"), JsonConverter(typeof(OdooFalseAsNullConverter<string>))]
    public string? Name { get; set; }

    /// <summary>Subcode part of the commission code.</summary>
    [JsonPropertyName("subcode"), JsonConverter(typeof(OdooFalseAsNullConverter<string>))]
    public string? Subcode { get; set; }
}
