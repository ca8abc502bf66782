using System.Text.Json.Serialization;

namespace SyroMex.Models;

/// <summary>Answer of <c>/api/repository/&lt;id&gt;/git-sync</c>: Odoo read the pushed files into its records.</summary>
public sealed class GitSyncResult
{
    /// <summary>Whether the sync ran.</summary>
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>Why not, when it failed.</summary>
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>File records created, changed or deactivated.</summary>
    [JsonPropertyName("files_processed")]
    public int FilesProcessed { get; set; }

    /// <summary>Files handed to Odoo's postprocessing.</summary>
    [JsonPropertyName("postprocessing_triggered")]
    public int PostprocessingTriggered { get; set; }
}
