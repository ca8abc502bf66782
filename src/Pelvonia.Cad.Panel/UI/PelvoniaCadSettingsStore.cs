using System.IO;
using System.Text.Json;
using Pelvonia.Cad.Panel.Models;

namespace Pelvonia.Cad.Panel.UI;

/// <summary>
/// The user's pelvonia.cad settings as stored in settings.json.
/// </summary>
internal sealed class PelvoniaCadSettings
{
    public string? Url { get; set; }
    public string? Database { get; set; }
    public string? Username { get; set; }
    public string? FolderRoot { get; set; }
    public int ActiveRepoId { get; set; }
    public string? ActiveRepoDisplay { get; set; }
    public string? ActiveRepoSubcodeName { get; set; }
    public string? ActiveRepoName { get; set; }
    public int LibraryRepoId { get; set; }
    public string? LibraryRepoDisplay { get; set; }

    /// <summary>Password encrypted by CredentialHelper.</summary>
    public string? EncryptedPassword { get; set; }

    /// <summary>When the credentials were saved or last used (UTC).</summary>
    public DateTime? CredentialsTimestampUtc { get; set; }

    public bool PaletteWasOpen { get; set; }

    /// <summary>Block selections by repository id.</summary>
    public Dictionary<int, RepoBlockSettings> RepoBlocks { get; set; } = new();
}

/// <summary>
/// Reads and writes the settings file in the user's application data folder.
/// </summary>
internal static class PelvoniaCadSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Path of settings.json, resolved on each call.</summary>
    private static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pelvonia.Cad", "settings.json");

    /// <summary>
    /// Every getter reads and parses the file again, so there is no cache and a value can change
    /// between two calls.
    /// </summary>
    public static string? GetUrl() => Load().Url;
    public static string? GetDatabase() => Load().Database;
    public static string? GetUsername() => Load().Username;
    public static string? GetFolderRoot() => Load().FolderRoot;
    public static int GetActiveRepoId() => Load().ActiveRepoId;
    public static string? GetActiveRepoDisplay() => Load().ActiveRepoDisplay;
    public static string? GetActiveRepoSubcodeName() => Load().ActiveRepoSubcodeName;
    public static string? GetActiveRepoName() => Load().ActiveRepoName;
    public static int GetLibraryRepoId() => Load().LibraryRepoId;
    public static string? GetLibraryRepoDisplay() => Load().LibraryRepoDisplay;

    /// <summary>Whether the palette was open when BricsCAD last closed or the palette last changed.</summary>
    public static bool GetPaletteWasOpen() => Load().PaletteWasOpen;

    public static void SetPaletteWasOpen(bool wasOpen) => Update(s => s.PaletteWasOpen = wasOpen);

    /// <summary>Loads the settings, applies the change and saves them.</summary>
    public static void Update(Action<PelvoniaCadSettings> mutate)
    {
        // Read-modify-write of the whole file: fields the mutation leaves alone keep whatever is
        // on disk at this moment.
        var settings = Load();
        mutate(settings);
        var path = SettingsPath;
        // Creates the Pelvonia.Cad folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions));
    }

    public static void SaveConnectionSettings(string url, string db, string user) => Update(s =>
    {
        s.Url = url;
        s.Database = db;
        s.Username = user;
    });

    /// <summary>Stores the encrypted password; its age counts from now.</summary>
    public static void SaveEncryptedPassword(string encryptedPassword) => Update(s =>
    {
        s.EncryptedPassword = encryptedPassword;
        s.CredentialsTimestampUtc = DateTime.UtcNow;
    });

    /// <summary>The stored encrypted password, or null when none is stored or it is older than maxAgeDays.</summary>
    public static string? GetEncryptedPassword(int maxAgeDays)
    {
        var settings = Load();
        if (string.IsNullOrWhiteSpace(settings.EncryptedPassword) || settings.CredentialsTimestampUtc is not DateTime savedUtc)
            return null;
        // Expired only when the age is strictly greater than the limit. With maxAgeDays 30, a
        // password saved exactly 30 days ago is still returned.
        return DateTime.UtcNow - savedUtc > TimeSpan.FromDays(maxAgeDays) ? null : settings.EncryptedPassword;
    }

    /// <summary>Restarts the stored password's age (after a login with it).</summary>
    public static void UpdateCredentialsTimestamp() => Update(s => s.CredentialsTimestampUtc = DateTime.UtcNow);

    /// <summary>Forgets the stored password.</summary>
    public static void ClearCredentials() => Update(s =>
    {
        s.EncryptedPassword = null;
        s.CredentialsTimestampUtc = null;
    });

    public static void SaveRepoBlockSelection(int repoId, string? idBlock, string? linkBlock) =>
        Update(s => s.RepoBlocks[repoId] = new RepoBlockSettings { IdentificationBlock = idBlock, LinkBlock = linkBlock });

    public static RepoBlockSettings? GetRepoBlockSelection(int repoId) =>
        Load().RepoBlocks.TryGetValue(repoId, out var selection) ? selection : null;

    /// <summary>Local folder of a repository: root\subcode\repository name (repository id when it has no name).</summary>
    public static string BuildRepositoryPath(string folderRoot, string? subcodeName, string? repoName, int repoId)
    {
        // Example: root "D:\Cad", subcode "A", blank name, id 42 give D:\Cad\A\42.
        var name = string.IsNullOrWhiteSpace(repoName) ? repoId.ToString() : repoName.Trim();
        return string.IsNullOrWhiteSpace(subcodeName)
            ? Path.Combine(folderRoot, name)
            : Path.Combine(folderRoot, subcodeName.Trim(), name);
    }

    /// <summary>Local folder of the active repository, or null when no root folder or repository is set.</summary>
    public static string? GetCurrentRepositoryPath()
    {
        var settings = Load();
        // A repository id of 0 or below means none is active.
        if (string.IsNullOrWhiteSpace(settings.FolderRoot) || settings.ActiveRepoId <= 0)
            return null;
        return BuildRepositoryPath(settings.FolderRoot, settings.ActiveRepoSubcodeName, settings.ActiveRepoName, settings.ActiveRepoId);
    }

    private static PelvoniaCadSettings Load()
    {
        var path = SettingsPath;
        // A missing file or a JSON null yields defaults. Malformed JSON throws from Deserialize.
        return File.Exists(path)
            ? JsonSerializer.Deserialize<PelvoniaCadSettings>(File.ReadAllText(path)) ?? new PelvoniaCadSettings()
            : new PelvoniaCadSettings();
    }
}
