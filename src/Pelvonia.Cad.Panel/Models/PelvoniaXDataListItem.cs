using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// Represents a Pelvonia.X cad_entity record (non-representation) for display in the representation list view.
/// </summary>
public sealed class PelvoniaXDataListItem
{
    private ObservableCollection<XDataKeyValuePair>? _keyValuePairs;

    /// <summary>Layout where the entity is located.</summary>
    public string? Layout { get; set; }

    /// <summary>Handle (hex) of the entity.</summary>
    public string? HandleHex { get; set; }

    /// <summary>Application name (Pelvonia.X.Description, Pelvonia.X.Objects).</summary>
    public string? AppName { get; set; }

    /// <summary>Type of the entity (INSERT, LINE, etc.).</summary>
    public string? EntityType { get; set; }

    /// <summary>Block name (if INSERT).</summary>
    public string? BlockName { get; set; }

    /// <summary>Whether entity is inside a block definition.</summary>
    public bool IsInsideBlockDefinition { get; set; }

    /// <summary>Full XData string (entire XData text).</summary>
    public string? XData { get; set; }
    
    /// <summary>Extracted component name from XData (COMPONENT_NAME key).</summary>
    public string? ComponentName => GetXDataValue("COMPONENT_NAME");
    
    /// <summary>Extracted component type from XData (COMPONENT_TYPE key).</summary>
    public string? ComponentType => GetXDataValue("COMPONENT_TYPE");

    /// <summary>Key-value pairs parsed from XData for editing and display.</summary>
    public ObservableCollection<XDataKeyValuePair> KeyValuePairs
    {
        get
        {
            // The collection is built once, on first read. Later changes to XData do not rebuild
            // it, while ComponentName and ComponentType re-read XData on every access.
            if (_keyValuePairs == null)
            {
                _keyValuePairs = new ObservableCollection<XDataKeyValuePair>();
                ParseXDataToKeyValuePairs();
                EnsureEmptyRow();
                
                // Items added after this point are hooked too, so editing them also keeps a
                // trailing empty row.
                _keyValuePairs.CollectionChanged += (s, e) =>
                {
                    if (e.NewItems != null)
                    {
                        foreach (var item in e.NewItems)
                        {
                            ((XDataKeyValuePair)item).PropertyChanged += KeyValuePair_PropertyChanged;
                        }
                    }
                };
                
                foreach (var item in _keyValuePairs)
                {
                    item.PropertyChanged += KeyValuePair_PropertyChanged;
                }
            }
            return _keyValuePairs;
        }
    }

    /// <summary>
    /// Any property change on any row re-checks the last row. Filling in the empty row appends a
    /// new blank one.
    /// </summary>
    private void KeyValuePair_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        EnsureEmptyRow();
    }

    private void ParseXDataToKeyValuePairs()
    {
        if (string.IsNullOrWhiteSpace(XData) || _keyValuePairs == null) return;
        
        // Entries are split on ',' and then on the first '=' only, so "A=x=y" gives the value
        // "x=y". Entries without '=' are dropped, and values cannot contain ','.
        var pairs = XData.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            var parts = pair.Split(new[] { '=' }, 2);
            if (parts.Length == 2)
            {
                _keyValuePairs.Add(new XDataKeyValuePair
                {
                    Key = parts[0].Trim(),
                    Value = parts[1].Trim()
                });
            }
        }
    }

    private void EnsureEmptyRow()
    {
        if (_keyValuePairs == null) return;
        
        // Adds a blank row when the list is empty or its last row has a key or value, so the list
        // ends with a blank row. Blank rows elsewhere are left in place.
        if (_keyValuePairs.Count == 0 || 
            !string.IsNullOrWhiteSpace(_keyValuePairs[_keyValuePairs.Count - 1].Key) ||
            !string.IsNullOrWhiteSpace(_keyValuePairs[_keyValuePairs.Count - 1].Value))
        {
            var emptyItem = new XDataKeyValuePair();
            emptyItem.PropertyChanged += KeyValuePair_PropertyChanged;
            _keyValuePairs.Add(emptyItem);
        }
    }

    /// <summary>
    /// Gets a value from XData by key.
    /// </summary>
    private string? GetXDataValue(string key)
    {
        if (string.IsNullOrWhiteSpace(XData)) return null;
        
        var pairs = XData.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var pair in pairs)
        {
            var parts = pair.Split(new[] { '=' }, 2);
            // The first matching key wins, compared case-insensitively after trimming. This reads
            // XData, not the edited KeyValuePairs.
            if (parts.Length == 2 && string.Equals(parts[0].Trim(), key, StringComparison.OrdinalIgnoreCase))
            {
                return parts[1].Trim();
            }
        }
        return null;
    }
}
