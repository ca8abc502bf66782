using System.Text.Json.Nodes;

namespace SyroMex.Helpers;

/// <summary>Reads values out of Odoo's JSON (where <c>false</c> stands for empty) and checks call arguments.</summary>
public static class OdooJsonHelpers
{
    /// <summary>The string held by <paramref name="node"/>; null for <c>false</c>, null or any other kind.</summary>
    public static string? GetStringOrNull(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>The integer held by <paramref name="node"/>, else <paramref name="fallback"/>.</summary>
    public static int GetInt(JsonNode? node, int fallback) =>
        node is JsonValue v && v.TryGetValue<int>(out var i) ? i : fallback;

    /// <summary>The boolean held by <paramref name="node"/>, else <paramref name="fallback"/>.</summary>
    public static bool GetBool(JsonNode? node, bool fallback) =>
        node is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    /// <summary>At most <paramref name="maxLen"/> characters of <paramref name="text"/> on one line, for error messages.</summary>
    public static string SafeSnippet(string? text, int maxLen)
    {
        var flat = (text ?? "").ReplaceLineEndings(" ").Trim();
        return flat.Length <= maxLen ? flat : flat[..maxLen] + "...";
    }

    /// <summary>Throws when the database, uid or password of an Odoo call is missing.</summary>
    public static void ValidateCredentials(string db, int uid, string password)
    {
        if (string.IsNullOrWhiteSpace(db)) throw new ArgumentException("Database is required.", nameof(db));
        if (uid <= 0) throw new ArgumentOutOfRangeException(nameof(uid), "uid must be > 0.");
        if (password is null) throw new ArgumentNullException(nameof(password));
    }
}
