using System.Text.Json.Serialization;
using SyroMex.Helpers;

namespace SyroMex.Models;

/// <summary>A file of a repository (pelvonia.repository.files).</summary>
public sealed class PelvoniaRepositoryFile
{
    /// <summary>Record id.</summary>
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>File name.</summary>
    [JsonPropertyName("name"), JsonConverter(typeof(OdooFalseAsNullConverter<string>))]
    public string? Name { get; set; }

    /// <summary>Ids of the linked attachments (ir.attachment, many2many).</summary>
    [JsonPropertyName("file_attachment")]
    public List<int> FileAttachment { get; set; } = new();
}
