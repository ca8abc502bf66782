using System.Text.Json.Serialization;
using SyroMex.Helpers;

namespace SyroMex.Models;

/// <summary>A repository record (pelvonia.repostories).</summary>
public sealed class PelvoniaRepository
{
    /// <summary>Record id.</summary>
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>Short repository name.</summary>
    [JsonPropertyName("repo_name"), JsonConverter(typeof(OdooFalseAsNullConverter<string>))]
    public string? RepoName { get; set; }

    /// <summary>Name shown in the pickers.</summary>
    [JsonPropertyName("repository_full_name"), JsonConverter(typeof(OdooFalseAsNullConverter<string>))]
    public string? RepositoryFullName { get; set; }

    /// <summary>Subcode as Odoo's many2one pair <c>[id, name]</c>; null when none.</summary>
    [JsonPropertyName("subcode_id"), JsonConverter(typeof(OdooFalseAsNullConverter<object[]>))]
    public object[]? SubcodeId { get; set; }
}
