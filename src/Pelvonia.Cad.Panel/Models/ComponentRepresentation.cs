namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// Represents a cad_entity_odoo_x representation entity with its target components.
/// </summary>
public sealed class ComponentRepresentation
{
    /// <summary>Layout name where the entity is located.</summary>
    public string? LayoutName { get; set; }

    /// <summary>Handle (hex) of the entity.</summary>
    public string HandleHex { get; set; } = "";

    /// <summary>Type of the entity (INSERT, LINE, etc.).</summary>
    public string EntityType { get; set; } = "";

    /// <summary>Location of the entity shown in the display text.</summary>
    public string Location { get; set; } = "";

    /// <summary>Block name (if INSERT).</summary>
    public string? BlockName { get; set; }

    /// <summary>List of target components.</summary>
    public List<TargetComponentInfo> TargetComponents { get; set; } = new();

    /// <summary>Whether the entity has any target components.</summary>
    public bool HasTargetComponents { get; set; }

    /// <summary>Display text for the representation item.</summary>
    public string DisplayText => $"{EntityType} {(string.IsNullOrEmpty(Location) ? "" : $"({Location})")}";
}

/// <summary>
/// Represents a target component extracted from block attributes.
/// </summary>
public sealed class TargetComponentInfo
{
    public string ComponentName { get; set; } = "";
    /// <summary>
    /// Defaults are 1 and "pcs" unless set. DisplayText adds the quantity only above 1, so 0 or a
    /// negative value shows just the name, the same as 1.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public string Unit { get; set; } = "pcs";

    /// <summary>Display text with quantity if > 1.</summary>
    public string DisplayText => Quantity > 1 ? $"{ComponentName} ({Quantity})" : ComponentName;
}

/// <summary>
/// Defines block-to-attribute mapping for representation components.
/// </summary>
public sealed class TargetComponentBlockMapping
{
    /// <summary>
    /// All four fields default to empty strings, and nothing here checks that they are filled in.
    /// </summary>
    public string BlockName { get; set; } = "";
    public string NameAttributeTag { get; set; } = "";
    public string QuantityAttributeTag { get; set; } = "";
    public string UnitAttributeTag { get; set; } = "";
}
