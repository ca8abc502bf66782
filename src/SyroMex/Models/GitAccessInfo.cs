using System.Text.Json.Serialization;

namespace SyroMex.Models;

/// <summary>Answer of <c>/api/repository/&lt;id&gt;/git-access</c>: where the repository's git lives and a token for it.</summary>
public sealed class GitAccessInfo
{
    /// <summary>Whether access was granted.</summary>
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    /// <summary>Why not, when refused.</summary>
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>Clone URL without credentials.</summary>
    [JsonPropertyName("git_url")]
    public string? GitUrl { get; set; }

    /// <summary>Access token (the password for the git URL).</summary>
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    /// <summary>User name for the git URL.</summary>
    [JsonPropertyName("username")]
    public string Username { get; set; } = "";

    /// <summary>Branch to work on.</summary>
    [JsonPropertyName("branch")]
    public string? Branch { get; set; }
}
