using Pelvonia.Cad.Panel.Models;
using Pelvonia.Cad.Panel.Utilities;

namespace Pelvonia.Cad.Panel.UI;

/// <summary>
/// What pelvonia.conf defines: blocks of the [dwg] section and the static XData keys.
/// </summary>
internal sealed class PelvoniaConfData
{
    public List<string> IdentificationBlockNames { get; } = new();
    public List<string> LinkBlockNames { get; } = new();

    /// <summary>Identification blocks as Block@Tag, Tag holding the component name.</summary>
    public List<string> ComponentNameBlockMappings { get; } = new();

    /// <summary>Link blocks with the tag holding the target component name.</summary>
    public List<TargetComponentBlockMapping> TargetComponentMappings { get; } = new();

    /// <summary>Keys of [xdata] static_attribute_keys.</summary>
    public List<string> StaticAttributeKeys { get; } = new();

    /// <summary>Keys of [attribute_definitions] with their descriptions.</summary>
    public Dictionary<string, string> AttributeDefinitions { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Reads pelvonia.conf: <c>[section]</c> lines and <c>key = value</c> entries, a value in [ ] may span lines.
/// A block is <c>Name = [component_identification_block|component_link_block], [attribute=TAG, ...]</c> in [dwg].
/// </summary>
internal static class PelvoniaConfParser
{
    private const string IdentificationBlockType = "component_identification_block";
    private const string LinkBlockType = "component_link_block";
    private const string NameAttribute = "Name";
    private const string LinkNameAttribute = "codeName";

    /// <summary>Reads the pelvonia.conf in force for the repository (see PelvoniaConfigProvider).</summary>
    public static PelvoniaConfData LoadPelvoniaConf(string? repoPath, bool isLoggedIn)
    {
        var data = new PelvoniaConfData();
        foreach (var (section, key, value) in ReadEntries(PelvoniaConfigProvider.GetConfigLines(repoPath ?? "", isLoggedIn)))
        {
            if (section == "dwg" && TryParseBlock(value, out var type, out var mappings))
            {
                if (type == IdentificationBlockType)
                {
                    data.IdentificationBlockNames.Add(key);
                    if (mappings.TryGetValue(NameAttribute, out var tag))
                        data.ComponentNameBlockMappings.Add($"{key}@{tag}");
                }
                else
                {
                    data.LinkBlockNames.Add(key);
                    data.TargetComponentMappings.Add(new TargetComponentBlockMapping
                    {
                        BlockName = key,
                        NameAttributeTag = mappings.GetValueOrDefault(LinkNameAttribute, ""),
                    });
                }
            }
            else if (section == "xdata" && key.Equals("static_attribute_keys", StringComparison.OrdinalIgnoreCase))
                data.StaticAttributeKeys.AddRange(SplitList(value));
            else if (section == "attribute_definitions")
                data.AttributeDefinitions[key] = value;
        }
        return data;
    }

    /// <summary>Attribute → tag mappings of a block defined in the repository's pelvonia.conf; empty when none.</summary>
    public static Dictionary<string, string> GetBlockMappings(string repoPath, string blockName)
    {
        foreach (var (section, key, value) in ReadEntries(PelvoniaConfigProvider.ReadExistingConfigLines(repoPath)))
        {
            if (section == "dwg" && key.Equals(blockName, StringComparison.OrdinalIgnoreCase) && TryParseBlock(value, out _, out var mappings))
                return mappings;
        }
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Path of the pelvonia.conf in force, or null when there is none.</summary>
    public static string? GetActivePelvoniaConfPath(string? repoPath, bool isLoggedIn) =>
        PelvoniaConfigProvider.GetConfigPath(repoPath ?? "", isLoggedIn);

    /// <summary>Entries as (lower-case section, key, value); a value opened with [ runs to the line ending in ].</summary>
    private static IEnumerable<(string Section, string Key, string Value)> ReadEntries(IEnumerable<string> lines)
    {
        string section = "";
        string? key = null;
        string value = "";
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (key != null)
            {
                value += " " + line;
                if (line.EndsWith(']'))
                {
                    yield return (section, key, value);
                    key = null;
                }
                continue;
            }
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            if (line.StartsWith('[') && line.EndsWith(']') && !line.Contains('='))
            {
                section = line[1..^1].Trim().ToLowerInvariant();
                continue;
            }
            int eq = line.IndexOf('=');
            if (eq <= 0)
                continue;
            key = line[..eq].Trim();
            value = line[(eq + 1)..].Trim();
            if (!value.StartsWith('[') || value.EndsWith(']'))
            {
                yield return (section, key, value);
                key = null;
            }
        }
    }

    /// <summary>Splits <c>[type], [attribute=TAG, ...]</c>; false when the value is no block definition.</summary>
    private static bool TryParseBlock(string value, out string type, out Dictionary<string, string> mappings)
    {
        mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int close = value.IndexOf(']');
        type = value.StartsWith('[') && close > 0 ? value[1..close].Trim().ToLowerInvariant() : "";
        if (type != IdentificationBlockType && type != LinkBlockType)
            return false;
        foreach (var pair in SplitList(value[(close + 1)..].Trim().TrimStart(',')))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0)
                mappings[pair[..eq].Trim()] = pair[(eq + 1)..].Trim();
        }
        return true;
    }

    /// <summary>Items of a <c>[a, b, c]</c> list.</summary>
    private static IEnumerable<string> SplitList(string value) =>
        value.Trim().TrimStart('[').TrimEnd(']').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
