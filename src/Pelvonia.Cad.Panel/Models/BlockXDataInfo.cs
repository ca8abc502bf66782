namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// A block definition that holds entities with pelvonia.cad XData.
/// </summary>
public sealed class BlockXDataInfo
{
    /// <summary>
    /// Never null by default. TargetComponents starts as an empty list, not null.
    /// </summary>
    public string BlockName { get; set; } = "";

    /// <summary>Handle (hex) of the block definition.</summary>
    public string? HandleHex { get; set; }

    /// <summary>Whether any entity inside holds a component name.</summary>
    public bool ContainsComponents { get; set; }

    public List<TargetComponentInfo> TargetComponents { get; set; } = new();
}
