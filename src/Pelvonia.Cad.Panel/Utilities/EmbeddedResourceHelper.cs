using System.IO;

namespace Pelvonia.Cad.Panel.Utilities;

/// <summary>
/// Files shipped inside the plug-in: the default pelvonia.conf. No block drawings are embedded.
/// </summary>
internal static class EmbeddedResourceHelper
{
    private const string DefaultConfigResource = "Pelvonia.Cad.Panel.pelvonia.conf";

    /// <summary>Path of the embedded drawing of a block, or null when the block is not embedded.</summary>
    public static string? GetEmbeddedBlockPath(string blockName) => null;

    /// <summary>Text of the embedded default pelvonia.conf.</summary>
    public static string GetDefaultConfigContent()
    {
        using var stream = typeof(EmbeddedResourceHelper).Assembly.GetManifestResourceStream(DefaultConfigResource)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Writes the default pelvonia.conf to targetPath; false when it cannot be written.</summary>
    public static bool ExtractDefaultConfigTo(string targetPath)
    {
        try
        {
            File.WriteAllText(targetPath, GetDefaultConfigContent());
            return true;
        }
        catch
        {
            return false;
        }
    }
}
