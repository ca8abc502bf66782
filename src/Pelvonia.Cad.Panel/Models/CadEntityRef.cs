namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// Represents a CAD entity reference by handle (used as ComboBox item).
/// </summary>
public sealed class CadEntityRef
{
    public string? HandleHex { get; set; }
    public string? TypeName { get; set; }
    public string? BlockName { get; set; }

    /// <summary>
    /// A blank handle shows "(no selection)" even when a type is set; with no type, only the
    /// trimmed handle is shown.
    /// </summary>
    public override string ToString()
    {
        string handle = (HandleHex ?? "").Trim();
        string type = (TypeName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(handle)) return "(no selection)";
        if (string.IsNullOrWhiteSpace(type)) return handle;
        return $"{type} ({handle})";
    }
}
