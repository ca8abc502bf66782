using System.Text.Json.Serialization;
using SyroMex.Helpers;

namespace SyroMex.Models;

/// <summary>An Odoo user (res.users) as read for the git identity.</summary>
public sealed class OdooUserIdentity
{
    /// <summary>Login name.</summary>
    [JsonPropertyName("login")]
    public string? Login { get; set; }

    /// <summary>E-mail; null when the user has none.</summary>
    [JsonPropertyName("email"), JsonConverter(typeof(OdooFalseAsNullConverter<string>))]
    public string? Email { get; set; }
}
