/*
 * Turns one "Block@Tag" string into a trimmed block name and attribute tag, and returns null for
 * any malformed input instead of throwing.
 */
namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// BlockName@AttributeTag (e.g., ConnFP...@SUPPLIER). No wildcard support.
/// </summary>
public sealed class BlockAttributeMapping
{
    public string BlockName { get; set; } = "";
    public string AttributeTag { get; set; } = "";

    public static BlockAttributeMapping? Parse(string mapping)
    {
        if (string.IsNullOrWhiteSpace(mapping)) return null;
        string[] parts = mapping.Split('@');
        // Exactly one '@' is required: "A@B@C" splits into three parts and is rejected, and so is
        // a string with no '@'.
        if (parts.Length != 2) return null;
        string blockName = parts[0].Trim();
        string attributeTag = parts[1].Trim();
        // The check runs after trimming, so " @TAG" is rejected because its block name trims to
        // empty.
        if (string.IsNullOrWhiteSpace(blockName) || string.IsNullOrWhiteSpace(attributeTag)) return null;
        return new BlockAttributeMapping { BlockName = blockName, AttributeTag = attributeTag };
    }
}
