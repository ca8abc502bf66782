using System.ComponentModel;

namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// An attribute of a layout's identification block, as edited in the layout manager.
/// </summary>
public sealed class IdentificationBlockAttribute : INotifyPropertyChanged
{
    private string _value = "";

    /// <summary>
    /// Init-only, so the tag an edited value belongs to stays fixed.
    /// </summary>
    public string AttributeTag { get; init; } = "";

    public string Value
    {
        get => _value;
        // Notifies on every set, even an equal value. A null value is stored as is.
        set { _value = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value))); }
    }

    /// <summary>The attribute holds a field.</summary>
    public bool IsField { get; init; }

    /// <summary>The attribute is mapped to the layout name (renaming it renames the layout).</summary>
    public bool IsLayoutNameMapping { get; init; }

    public string? MappingTooltip { get; init; }

    public event PropertyChangedEventHandler? PropertyChanged;
}
