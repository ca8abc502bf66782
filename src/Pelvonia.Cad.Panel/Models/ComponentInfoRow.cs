using System.ComponentModel;

namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// A Label/Value row of the XData tab's Component info grid.
/// </summary>
public sealed class ComponentInfoRow : INotifyPropertyChanged
{
    private readonly Action? _onValueChanged;
    private string _value = "";

    /// <param name="tag">The XData key the row stands for (static rows), else null.</param>
    /// <param name="onValueChanged">Called after Value changed.</param>
    public ComponentInfoRow(string label, object? tag = null, bool isReadOnly = false, Action? onValueChanged = null)
    {
        Label = label;
        Tag = tag;
        IsReadOnly = isReadOnly;
        _onValueChanged = onValueChanged;
    }

    public string Label { get; }
    public object? Tag { get; }
    public bool IsReadOnly { get; }

    public string Value
    {
        get => _value;
        set
        {
            // Null is stored as "".
            value ??= "";
            // Unchanged values raise nothing, so the owner's callback fires only on real changes.
            if (_value == value) return;
            _value = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            // The row's own notification goes first, then the owner's callback.
            _onValueChanged?.Invoke();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
