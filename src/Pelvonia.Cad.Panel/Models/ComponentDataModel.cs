using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// What the XData tab shows of the selected entities: the Component info rows (handle, entity type,
/// name, type, then one row per configured static attribute and static XData key) and the raw
/// XData pairs, which always end with one empty pair to type into.
/// </summary>
public sealed class ComponentDataModel : INotifyPropertyChanged
{
    /// <summary>
    /// Handle and entity type are read-only. Name and type rows carry their XData keys as Tag.
    /// </summary>
    private readonly ComponentInfoRow _handleRow = new("Handle", isReadOnly: true);
    private readonly ComponentInfoRow _entityTypeRow = new("Entity type", isReadOnly: true);
    private readonly ComponentInfoRow _nameRow;
    private readonly ComponentInfoRow _typeRow;
    private readonly List<ComponentInfoRow> _staticAttributeRows = new();
    private readonly List<ComponentInfoRow> _staticXDataRows = new();

    public ComponentDataModel()
    {
        // Built here so their callbacks can raise this model's PropertyChanged for ComponentName
        // and ComponentType.
        _nameRow = new("Component name", "COMPONENT_NAME", onValueChanged: () => OnPropertyChanged(nameof(ComponentName)));
        _typeRow = new("Component type", "COMPONENT_TYPE", onValueChanged: () => OnPropertyChanged(nameof(ComponentType)));
        // Subscribed before the first EnsureEmptyRawXDataRow, so the initial empty pair is watched
        // too, and editing the last pair appends a fresh empty one.
        RawXDataPairs.CollectionChanged += (s, e) =>
        {
            // NewItems is null for removals and resets, hence the empty fallback.
            foreach (XDataKeyValuePair pair in e.NewItems ?? Array.Empty<XDataKeyValuePair>())
                pair.PropertyChanged += (_, _) => EnsureEmptyRawXDataRow();
        };
        RebuildRows();
        EnsureEmptyRawXDataRow();
    }

    public string ComponentName { get => _nameRow.Value; set => _nameRow.Value = value; }
    public string ComponentType { get => _typeRow.Value; set => _typeRow.Value = value; }
    public string Handle { get => _handleRow.Value; set => _handleRow.Value = value; }
    public string EntityType { get => _entityTypeRow.Value; set => _entityTypeRow.Value = value; }
    public bool IsBlockEntity { get; set; }
    public bool IsMultiSelection { get; set; }

    /// <summary>Rows of the Component info grid.</summary>
    public ObservableCollection<ComponentInfoRow> FilteredComponentInfoRows { get; } = new();

    /// <summary>Rows of the Raw XData grid.</summary>
    public ObservableCollection<XDataKeyValuePair> RawXDataPairs { get; } = new();

    /// <summary>One row per configured static attribute key; Tag is the key.</summary>
    public IReadOnlyList<ComponentInfoRow> StaticAttributeRows => _staticAttributeRows;

    /// <summary>One row per configured static XData key; Tag is the key.</summary>
    public IReadOnlyList<ComponentInfoRow> StaticXDataRows => _staticXDataRows;

    public void SetStaticAttributeKeys(List<string> keys) => SetKeys(_staticAttributeRows, keys);
    public void SetStaticXDataKeys(List<string> keys) => SetKeys(_staticXDataRows, keys);
    public void SetStaticAttributeValue(string key, string value) => SetValue(_staticAttributeRows, key, value);
    public void SetStaticXDataValue(string key, string value) => SetValue(_staticXDataRows, key, value);

    /// <summary>Leaves exactly one empty pair at the end of <see cref="RawXDataPairs"/>.</summary>
    public void EnsureEmptyRawXDataRow()
    {
        static bool IsEmpty(XDataKeyValuePair p) => string.IsNullOrWhiteSpace(p.Key) && string.IsNullOrWhiteSpace(p.Value);
        // Trims trailing empty pairs down to one, e.g. [A, empty, empty] becomes [A, empty].
        while (RawXDataPairs.Count > 1 && IsEmpty(RawXDataPairs[^1]) && IsEmpty(RawXDataPairs[^2]))
            RawXDataPairs.RemoveAt(RawXDataPairs.Count - 1);
        // Adds an empty pair when the list is empty or ends with a filled one.
        if (RawXDataPairs.Count == 0 || !IsEmpty(RawXDataPairs[^1]))
            RawXDataPairs.Add(new XDataKeyValuePair());
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetKeys(List<ComponentInfoRow> rows, List<string> keys)
    {
        // Values of keys that stay are kept, so a reload of the keys does not lose shown values.
        var values = rows.ToDictionary(r => (string)r.Tag!, r => r.Value, StringComparer.OrdinalIgnoreCase);
        rows.Clear();
        // Of keys differing only in case, the first spelling wins.
        foreach (var key in keys.Distinct(StringComparer.OrdinalIgnoreCase))
            rows.Add(new ComponentInfoRow(key, key) { Value = values.GetValueOrDefault(key, "") });
        // The grid holds row objects, so it is rebuilt after the lists are replaced.
        RebuildRows();
    }

    private static void SetValue(List<ComponentInfoRow> rows, string key, string value)
    {
        // Matches ignoring case. An unknown key is silently ignored.
        var row = rows.FirstOrDefault(r => string.Equals((string)r.Tag!, key, StringComparison.OrdinalIgnoreCase));
        if (row != null) row.Value = value;
    }

    private void RebuildRows()
    {
        FilteredComponentInfoRows.Clear();
        // Fixed order: handle, entity type, name, type, attribute rows, then XData rows.
        foreach (var row in new[] { _handleRow, _entityTypeRow, _nameRow, _typeRow }.Concat(_staticAttributeRows).Concat(_staticXDataRows))
            FilteredComponentInfoRows.Add(row);
    }

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
