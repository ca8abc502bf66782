using System.ComponentModel;

namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// An editable XData key/value row.
/// </summary>
public sealed class XDataKeyValuePair : INotifyPropertyChanged
{
    private string _key = "";
    private string _value = "";

    public string Key
    {
        get => _key;
        // Notifies on every set. ComponentDataModel listens to keep exactly one empty pair at the
        // end.
        set { _key = value; OnPropertyChanged(nameof(Key)); }
    }

    public string Value
    {
        get => _value;
        set { _value = value; OnPropertyChanged(nameof(Value)); }
    }

    /// <summary>
    /// Init-only; set when the row is created.
    /// </summary>
    public bool IsReadOnly { get; init; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
