namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// A row of the local component list: a component in the drawing (model entity, block or layout).
/// </summary>
public sealed class ComponentListItem
{
    /// <summary>
    /// Only the name and targets can change after creation; everything else is init-only.
    /// </summary>
    public string ComponentName { get; set; } = "";

    /// <summary>Handle (hex) of the model space entity or block, else empty.</summary>
    public string ModelHandle { get; init; } = "";

    /// <summary>Handle (hex) of the layout, else empty.</summary>
    public string PaperHandle { get; init; } = "";

    /// <summary>What the component is: entity type, "Block" or "Layout".</summary>
    public string ObjectType { get; init; } = "";

    /// <summary>Where it is, e.g. "in BLOCKNAME" for an entity inside a block definition.</summary>
    public string Location { get; init; } = "";

    public string ComponentType { get; init; } = "";
    public string? BlockName { get; init; }
    public string? LayoutName { get; init; }
    /// <summary>
    /// Starts as an empty list, never null by default.
    /// </summary>
    public List<TargetComponentInfo> TargetComponents { get; set; } = new();

    /// <summary>The entities that represent the component (consolidated list).</summary>
    public ICollection<ComponentRepresentation> Representations { get; } = new List<ComponentRepresentation>();
}
