using System.ComponentModel;

namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// A link block reference on a layout: its handle, position and attribute values (tag → value).
/// </summary>
public sealed class LinkBlockRow : INotifyPropertyChanged
{
    public string BlockHandle { get; set; } = "";
    public double YPosition { get; set; }
    /// <summary>
    /// Tag lookups ignore case.
    /// </summary>
    public Dictionary<string, string> Attributes { get; } = new(StringComparer.OrdinalIgnoreCase);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Refreshes bindings to <c>Attributes[tag]</c> after a value changed.</summary>
    public void NotifyAttributeChanged(string tag) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Attributes)));
}
