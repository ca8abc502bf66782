namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// A layout of the drawing (model space included).
/// </summary>
public sealed class CadLayoutInfo
{
    /// <summary>
    /// Model space is also a layout, told apart by IsModelSpace.
    /// </summary>
    public string Name { get; set; } = "";
    public bool IsModelSpace { get; set; }

    /// <summary>Component name read from the layout's identification block.</summary>
    public string? ComponentName { get; set; }

    /// <summary>Handle (hex) of the layout object.</summary>
    public string? HandleHex { get; set; }
}
