using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;
using Pelvonia.Cad.Panel.Models;


namespace Pelvonia.Cad.Panel.UI
{
    public partial class PelvoniaCadPanelControlWpf : System.Windows.Controls.UserControl
    {
        #region XData tab (BricsCad)

        private void BtnAutoName_Click(object sender, RoutedEventArgs e)
        {
            if (_xdataCad == null)
            {
                return;
            }

            // Auto-naming needs at least two selected entities, the same rule that enables
            // BtnAutoName.
            if (_xdataCurrentEntities == null || _xdataCurrentEntities.Count < 2)
            {
                return;
            }

            try
            {
                int entityCount = _xdataCurrentEntities.Count;

                var dialog = new AutoNameDialog(entityCount);
                dialog.Owner = Window.GetWindow(this);
                if (dialog.ShowDialog() != true)
                    return;

                string prefix = dialog.Prefix;
                int numberOfDigits = dialog.NumberOfDigits;
                // There is one '0' per digit: 3 digits gives "000", so counter 7 becomes "007". A
                // counter past that width just grows longer, for example "1000".
                string numberFormat = new string('0', numberOfDigits);

                // Names come from every entity carrying pelvonia.cad XData, including the selected
                // ones, so an entity's current name is treated as taken. Matching ignores case, so
                // "p-001" blocks "P-001".
                var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (_xdataCad.ListAllEntitiesWithPelvoniaXData("pelvonia.cad", out var allItems, out _) &&
                    allItems != null)
                {
                    foreach (var item in allItems)
                    {
                        if (!string.IsNullOrWhiteSpace(item.ComponentName))
                            existingNames.Add(item.ComponentName);
                    }
                }

                int succeeded = 0;
                int skipped = 0;
                var skippedNames = new List<string>();
                var assignedNames = new List<(string Handle, string Name)>();
                int counter = 1;
                // Each pass of the loop below either skips one existing name or accepts one. A run
                // therefore needs at most the entity count plus the existing-name count; the extra
                // 1000 is headroom.
                int maxIterations = _xdataCurrentEntities.Count + existingNames.Count + 1000; // Safety: iterate until enough names found
                int iterationCount = 0;

                foreach (var entity in _xdataCurrentEntities)
                {
                    // Generate unique name that doesn't exist in the file
                    string candidateName;
                    do
                    {
                        // Example: prefix "P-", 3 digits, an existing "P-002" and two entities.
                        // The first gets P-001, P-002 is skipped, and the second gets P-003.
                        candidateName = prefix + counter.ToString(numberFormat);
                        if (existingNames.Contains(candidateName))
                        {
                            skippedNames.Add(candidateName);
                            skipped++;
                            counter++;
                        }

                        iterationCount++;
                        // Safety check to avoid infinite loop
                        if (iterationCount > maxIterations)
                        {
                            AppendXDataStatus("Auto-naming aborted: too many iterations finding unique names.", isError: true);
                            return;
                        }
                    }
                    while (existingNames.Contains(candidateName));

                    // Reserve this name for this batch
                    existingNames.Add(candidateName);

                    // Build the XData values with the new COMPONENT_NAME and the entity's other keys
                    var values = WithComponentName(entity, candidateName);

                    // A name is reserved and the counter advanced even when this write fails, so a
                    // failed entity leaves a gap in the numbering.
                    if (_xdataCad.WriteXDataForApp(entity, "pelvonia.cad", values, out var err))
                    {
                        succeeded++;
                        string entityHandle = entity.HandleHex ?? "(unknown)";
                        assignedNames.Add((entityHandle, candidateName));
                    }

                    counter++;
                }

                // Build comprehensive result
                var resultLines = new List<string>();
                if (succeeded > 0)
                {
                    resultLines.Add($"Auto-named {succeeded} entities with prefix '{prefix}' ({numberOfDigits} digits).");
                    var assignmentLines = new List<string>();
                    foreach (var (handle, name) in assignedNames)
                    {
                        assignmentLines.Add($"Handle {handle} → {name}");
                    }
                    resultLines.Add(string.Join("\n", assignmentLines));
                }
                if (skipped > 0)
                {
                    // At most five skipped names are shown; seven skipped gives five names
                    // followed by "(+2 more)".
                    var skippedDisplay = skippedNames.Count <= 5
                        ? string.Join(", ", skippedNames)
                        : string.Join(", ", skippedNames.Take(5)) + $" (+{skippedNames.Count - 5} more)";
                    resultLines.Add($"Skipped {skipped} existing name(s): {skippedDisplay}");
                }

                if (succeeded > 0)
                {
                    // Refreshes only when something was written. force is needed because the
                    // selected handles have not changed.
                    RefreshXDataFromCad(force: true);
                    AppendXDataStatus(string.Join("\n", resultLines));
                }
                else
                {
                    AppendXDataStatus("Failed to auto-name entities.", isError: true);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// An empty COMPONENT_NAME clears the XData instead of saving, and invalid data is refused.
        /// Otherwise the model is written to every selected entity.
        /// </summary>
        private void SaveXDataIfNeeded()
        {
            if (_xdataCad == null)
            {
                AppendXDataStatus("CAD API not available.", isError: true);
                return;
            }

            if (_xdataCurrentEntities.Count == 0)
                return;

            // Get COMPONENT_NAME value first - this determines if we should save
            var componentNameValue = (_componentDataModel?.ComponentName ?? "").Trim();
            
            // If COMPONENT_NAME is empty, clear XData from entities and return
            if (string.IsNullOrWhiteSpace(componentNameValue))
            {
                // Clear XData from all selected entities when COMPONENT_NAME is empty
                ClearXDataFromEntities();
                return;
            }

            // Validate all data before saving
            var validationErrors = ValidateComponentModel();
            // Any validation error stops the save for all selected entities; none of them is
            // written.
            if (validationErrors.Count > 0)
            {
                // Display validation errors
                foreach (var error in validationErrors)
                {
                    AppendXDataStatus($"Cannot save: {error}", isError: true);
                }
                return;
            }

            // Convert ComponentName, Attributes, and RawXDataPairs to XData values
            var values = ConvertComponentModelToKeyValuePairs();

            // Save to selected entities
            SaveXDataToEntities(values);
        }

        private void ClearXDataFromEntities()
        {
            if (_xdataCad == null || _xdataCurrentEntities.Count == 0)
                return;

            try
            {
                // Write empty XData to clear it from entities
                var emptyValues = new List<Pelvonia.Cad.Panel.Models.XDataTypedValue>();
                var handleList = new List<string>();
                foreach (var entity in _xdataCurrentEntities)
                {
                    // Writing an empty value list for the app is how the XData is cleared. Handles
                    // are listed only for entities whose write succeeded and that have a handle.
                    // If none qualify, no refresh and no message follow.
                    if (_xdataCad.WriteXDataForApp(entity, "pelvonia.cad", emptyValues, out var err) &&
                        !string.IsNullOrWhiteSpace(entity.HandleHex))
                    {
                        handleList.Add(entity.HandleHex);
                    }
                }

                if (handleList.Count > 0)
                {
                    // Refresh the view to show cleared XData
                    RefreshXDataFromCad(force: true);
                    var handleDetails = string.Join(", ", handleList);
                    AppendXDataStatus($"XData cleared from entities: {handleDetails} (COMPONENT_NAME was empty).", false, true);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        private List<string> ValidateComponentModel()
        {
            var errors = new List<string>();

            // 1. Validate ComponentName format; nothing is validated while it is empty
            var componentName = (_componentDataModel.ComponentName ?? "").Trim();
            // An empty name skips every check, including the raw pairs. SaveXDataIfNeeded clears
            // the XData in that case instead of saving.
            if (string.IsNullOrWhiteSpace(componentName))
                return errors;

            // Validate format and check for duplicates
            if (!XDataReadWriteUtilities.IsValidComponentName(componentName))
            {
                // Uniqueness is checked only for a well-formed name, so at most one name error is
                // reported.
                errors.Add("COMPONENT_NAME contains invalid characters. " + XDataReadWriteUtilities.GetInvalidComponentNameMessage());
            }
            else
            {
                // Check for duplicate component names across all entities
                var duplicateError = ValidateComponentNameUnique(componentName);
                if (!string.IsNullOrEmpty(duplicateError))
                {
                    errors.Add(duplicateError);
                }
            }

            // 2. Validate Raw XData pairs (Raw XData tab) - key is required if value is not empty
            var rawXDataKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in _componentDataModel.RawXDataPairs)
            {
                bool valueEntered = !string.IsNullOrWhiteSpace(pair.Value);
                bool keyProvided = !string.IsNullOrWhiteSpace(pair.Key);

                // If value is entered, key must be provided
                if (valueEntered && !keyProvided)
                {
                    errors.Add($"Raw XData: Key is required for values. Please enter a key for the value '{pair.Value.Trim()}'.");
                }

                // Check for duplicate keys
                if (keyProvided)
                {
                    var key = pair.Key.Trim();
                    // Keys are trimmed and compared without case, so "Width" and "WIDTH " collide.
                    // The read-only COMPONENT_NAME row is also in this list when loaded, so a
                    // typed COMPONENT_NAME key counts as a duplicate of it.
                    if (rawXDataKeys.Contains(key))
                        errors.Add($"Raw XData: Duplicate key '{key}' found. Each key must be unique within an entity.");
                    else
                        rawXDataKeys.Add(key);
                }
            }

            return errors;
        }

        /// <summary>
        /// Returns the first conflict found, or null. The selected entities are excluded, so giving
        /// several of them the same name is not a conflict among themselves.
        /// </summary>
        private string? ValidateComponentNameUnique(string componentName)
        {
            if (_xdataCad == null || string.IsNullOrWhiteSpace(componentName))
            {
                return null;
            }

            // Get all entity handles that are currently being selected
            var selectedHandles = new HashSet<string>(_xdataCurrentEntities.Select(e => e.HandleHex ?? ""), StringComparer.OrdinalIgnoreCase);

            // Use the centralized list function to get all entities with pelvonia.cad XData
            if (!_xdataCad.ListAllEntitiesWithPelvoniaXData("pelvonia.cad", out var allItems, out _) ||
                allItems == null)
            {
                return null; // No entities found, no duplicates
            }

            // Check each entity for conflicts
            foreach (var item in allItems)
            {
                // Skip if this is one of the currently selected entities
                if (selectedHandles.Contains(item.HandleHex ?? ""))
                    continue;

                // Check if this entity has the conflicting component name
                if (string.Equals(item.ComponentName, componentName, StringComparison.OrdinalIgnoreCase))
                {
                    return $"COMPONENT_NAME '{componentName}' already exists on another entity in Model space (Handle: {item.HandleHex}, Type: {item.EntityType}). Each component name must be unique among Model space entities.";
                }
            }

            return null; // No duplicates
        }

        private void SaveXDataToEntities(List<Pelvonia.Cad.Panel.Models.XDataTypedValue> values)
        {
            int succeeded = 0;
            string? lastError = null;

            foreach (var entity in _xdataCurrentEntities)
            {
                // Where the selected entities differ "*" is shown: there each entity keeps its own value
                var own = _xdataCurrentEntities.Count > 1 ? _xdataValuesPerEntity.ElementAtOrDefault(_xdataCurrentEntities.IndexOf(entity)) : null;
                // For a multi-selection, a value whose decoded value is exactly "*" stands for
                // values that differ between entities. Each entity gets back its own stored value
                // for that key, or no entry at all if it had none. For example, if A has MAT=Steel
                // and B has MAT=Wood, the grid shows "*", and saving writes Steel to A and Wood to
                // B. Any other value is written to every entity.
                var entityValues = own == null ? values : values
                    .Select(v => XDataReadWriteUtilities.TryParseJsonKeyValue(v.Value, out var key, out var value) && value == "*"
                        ? (own.TryGetValue(key, out var ownValue) ? XDataReadWriteUtilities.EncodeJsonKeyValue(key, ownValue) : null)
                        : v)
                    .OfType<Pelvonia.Cad.Panel.Models.XDataTypedValue>().ToList();
                // One successful write is enough for the success message; of the failures, only
                // the last error is kept.
                if (_xdataCad.WriteXDataForApp(entity, "pelvonia.cad", entityValues, out var err))
                {
                    succeeded++;
                }
                else
                {
                    lastError = err;
                }
            }

            if (succeeded > 0)
            {
                // Refresh the view to show what we just saved
                RefreshXDataFromCad(force: true);
                AppendXDataStatus($"XData saved successfully to {succeeded} entity/entities.");
            }
            else
            {
                AppendXDataStatus(lastError ?? "Failed to save XData to the selected entities.", isError: true);
            }
        }

        private List<Pelvonia.Cad.Panel.Models.XDataTypedValue> ConvertComponentModelToKeyValuePairs()
        {
            var values = new List<Pelvonia.Cad.Panel.Models.XDataTypedValue>();

            // 1. Add ComponentName first
            var componentName = (_componentDataModel.ComponentName ?? "").Trim();
            // Values are written in this order: COMPONENT_NAME, static attributes, COMPONENT_TYPE,
            // static XData keys, then raw pairs.
            if (!string.IsNullOrWhiteSpace(componentName))
            {
                values.Add(XDataReadWriteUtilities.EncodeJsonKeyValue("COMPONENT_NAME", componentName));
            }

            // 2. Add static attributes from Component Info
            foreach (var attributeRow in _componentDataModel.StaticAttributeRows)
            {
                var key = attributeRow.Tag as string ?? "";
                var value = (attributeRow.Value ?? "").Trim();

                // Static rows with an empty value are not written, so clearing a static value
                // removes that key from the entity on the next save. Raw pairs, by contrast, keep
                // an empty value.
                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                {
                    values.Add(XDataReadWriteUtilities.EncodeJsonKeyValue(key, value));
                }
            }

            // 3. Add COMPONENT_TYPE
            if (!string.IsNullOrWhiteSpace(_componentDataModel.ComponentType))
            {
                values.Add(XDataReadWriteUtilities.EncodeJsonKeyValue("COMPONENT_TYPE", _componentDataModel.ComponentType.Trim()));
            }

            // 4. Add static XData keys from Component Info (if any)
            foreach (var staticXDataRow in _componentDataModel.StaticXDataRows)
            {
                var key = staticXDataRow.Tag as string ?? "";
                var value = (staticXDataRow.Value ?? "").Trim();

                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                {
                    values.Add(XDataReadWriteUtilities.EncodeJsonKeyValue(key, value));
                }
            }

            // 5. Add Raw XData pairs (excluding the read-only COMPONENT_NAME row, attributes displayed in Component Info, and static XData keys already added)
            var staticKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "COMPONENT_NAME", "COMPONENT_TYPE" };
            foreach (var key in _staticAttributeKeys)
                staticKeys.Add(key);
            foreach (var key in _staticXDataKeys)
                staticKeys.Add(key);

            foreach (var pair in _componentDataModel.RawXDataPairs)
            {
                // Static keys are skipped here because they were already written above; Raw XData
                // shows them only as read-only copies.
                if (!string.IsNullOrWhiteSpace(pair.Key) && !staticKeys.Contains(pair.Key))
                {
                    values.Add(XDataReadWriteUtilities.EncodeJsonKeyValue(pair.Key.Trim(), pair.Value?.Trim() ?? ""));
                }
            }

            return values;
        }

        // ==== XData tab ↔ BricsCad colloboration ====

        private void SubscribeToLayoutChanges()
        {
            if (_xdataCad != null)
            {
                _xdataCad.SubscribeToLayoutChanges(() =>
                {
                    UpdateXDataTabVisibility();
                });
            }
        }

        private void UpdateXDataTabVisibility()
        {
            if (_xdataCad == null)
                return;

            if (!_xdataCad.GetCurrentActiveLayout(out var layoutName, out _))
                return;

            // The XData tab shows only while the Model layout is active, compared without case. If
            // the active layout cannot be read, the visibility stays as it is.
            bool isModel = string.Equals(layoutName, "Model", StringComparison.OrdinalIgnoreCase);
            if (FindName(nameof(TabXData)) is TabItem tabXData)
            {
                tabXData.Visibility = isModel ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void RefreshXDataFromCad(bool force = false)
        {
            // A refresh requested while a load is running is dropped, not queued.
            if (_xdataCad == null || _xdataIsLoading)
                return;

            var selectedEntities = GetSelectedEntities();
            if (selectedEntities == null || selectedEntities.Count == 0)
            {
                // An empty selection resets the fields and shows "(none)" for both handle and
                // type.
                _xdataCurrentEntities.Clear();
                ClearXDataFields();
                if (_componentDataModel != null)
                {
                    _componentDataModel.Handle = "(none)";
                    _componentDataModel.EntityType = "(none)";
                    _componentDataModel.IsBlockEntity = false;
                    _componentDataModel.IsMultiSelection = false;
                }
                UpdateXDataButtonStates();
                return;
            }

            // Check if selection changed (compare entity handles)
            if (!force && _xdataCurrentEntities.Count == selectedEntities.Count)
            {
                var currentHandles = _xdataCurrentEntities.Select(e => e.HandleHex).OrderBy(h => h).ToList();
                var selectedHandles = selectedEntities.Select(e => e.HandleHex).OrderBy(h => h).ToList();
                // Handles are sorted before comparing, so reselecting the same entities in another
                // order is not a change. force skips this test, which writes need because they
                // change XData without changing handles.
                if (currentHandles.SequenceEqual(selectedHandles, StringComparer.OrdinalIgnoreCase))
                    return; // Selection unchanged, don't refresh
            }

            _xdataCurrentEntities = selectedEntities;

            // Update UI with first entity or count of multiple entities
            if (_componentDataModel != null)
            {
                // An entity counts as a block only in a single selection of a BlockReference with
                // a block name; a multi-selection never does.
                bool isBlockEntity = selectedEntities.Count == 1 &&
                                    string.Equals(selectedEntities[0].TypeName, "BlockReference", StringComparison.OrdinalIgnoreCase) &&
                                    !string.IsNullOrEmpty(selectedEntities[0].BlockName);
                _componentDataModel.IsBlockEntity = isBlockEntity;
                _componentDataModel.IsMultiSelection = selectedEntities.Count > 1;

                if (selectedEntities.Count == 1)
                {
                    _componentDataModel.Handle = selectedEntities[0].HandleHex ?? "(none)";
                    _componentDataModel.EntityType = FormatEntityType(selectedEntities[0].TypeName);
                }
                else
                {
                    _componentDataModel.Handle = string.Join(", ", selectedEntities.Select(e => e.HandleHex ?? "?"));
                    var distinctTypes = selectedEntities.Select(e => FormatEntityType(e.TypeName)).Distinct();
                    _componentDataModel.EntityType = string.Join(", ", distinctTypes);
                }
            }

            // Update button states
            UpdateXDataButtonStates();

            // Load XData from entities
            LoadXDataFromMultipleEntities(selectedEntities);

            // A single block reference without a component name in its XData shows its block name
            if (_componentDataModel is { IsBlockEntity: true } && string.IsNullOrEmpty(_componentDataModel.ComponentName))
            {
                // Only the model gets the block name here; this method writes nothing to the
                // entity.
                _componentDataModel.ComponentName = selectedEntities[0].BlockName;
            }
        }

        private List<Pelvonia.Cad.Panel.Models.CadEntityRef> GetSelectedEntities()
        {
            if (_xdataCad == null)
                return new List<Pelvonia.Cad.Panel.Models.CadEntityRef>();

            // Read errors are dropped. The caller always gets a list, which is empty when nothing
            // is selected or the read failed.
            var entities = _xdataCad.GetAllSelectedEntities(out var err);
            if (entities == null || entities.Count == 0)
            {
                return new List<Pelvonia.Cad.Panel.Models.CadEntityRef>();
            }

            return entities;
        }

        private void LoadXDataFromMultipleEntities(List<Pelvonia.Cad.Panel.Models.CadEntityRef> entities)
        {
            if (entities == null || entities.Count == 0)
            {
                ClearXDataFields();
                return;
            }

            if (_xdataCad == null)
            {
                ClearXDataFields();
                return;
            }

            // The flag blocks RefreshXDataFromCad during the load, and finally clears it even when
            // a read throws.
            _xdataIsLoading = true;
            try
            {
                if (entities.Count == 1)
                {
                    // Single entity - load normally
                    var result = _xdataCad.ReadXData(entities[0], out var err);
                    if (result != null)
                    {
                        LoadXDataFromResult(result);
                    }
                    else
                    {
                        ClearXDataFields();
                    }
                }
                else
                {
                    // Multiple entities - combine XData values; where values differ, show "*" per key.
                    var valuesPerEntity = new List<Dictionary<string, string>>();
                    foreach (var entity in entities)
                    {
                        var result = _xdataCad.ReadXData(entity, out _);
                        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        if (result?.Sections != null)
                        {
                            var section = result.Sections.FirstOrDefault(s => string.Equals(s.AppName, "pelvonia.cad", StringComparison.OrdinalIgnoreCase));
                            if (section?.Values != null)
                            {
                                foreach (var kv in section.Values)
                                {
                                    // Only code-1000 strings that parse as a key/value pair count.
                                    // When a key repeats on one entity, the later value wins.
                                    if (kv.Code == 1000 && !string.IsNullOrWhiteSpace(kv.Value) &&
                                        XDataReadWriteUtilities.TryParseJsonKeyValue(kv.Value, out var key, out var value) &&
                                        !string.IsNullOrWhiteSpace(key))
                                    {
                                        dict[key] = value ?? "";
                                    }
                                }
                            }
                        }
                        valuesPerEntity.Add(dict);
                    }
                    // Kept for SaveXDataToEntities, which needs each entity's own values to
                    // replace "*".
                    _xdataValuesPerEntity = valuesPerEntity;

                    var allKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var d in valuesPerEntity)
                        foreach (var k in d.Keys)
                            allKeys.Add(k);

                    var mergedDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var key in allKeys)
                    {
                        string? first = null;
                        bool allSame = true;
                        foreach (var d in valuesPerEntity)
                        {
                            // A key missing on an entity counts as "", so A with COLOR=red and B
                            // without COLOR gives "*". Values compare ordinally, so "Red" and
                            // "red" also give "*", while keys match regardless of case.
                            var v = d.TryGetValue(key, out var val) ? val : "";
                            if (first == null)
                                first = v;
                            else if (!string.Equals(first, v, StringComparison.Ordinal))
                            {
                                allSame = false;
                                break;
                            }
                        }
                        mergedDict[key] = allSame ? (first ?? "") : "*";
                    }

                    PopulateComponentModelFromKeyValuePairs(mergedDict);
                }
            }
            finally
            {
                _xdataIsLoading = false;
            }
        }

        /// <summary>
        /// Populates the component data model from parsed Key-Value pairs
        /// </summary>
        private void PopulateComponentModelFromKeyValuePairs(Dictionary<string, string> xdataDict)
        {
            // Extract COMPONENT_NAME
            string componentName = xdataDict.TryGetValue("COMPONENT_NAME", out var name) ? name : "";

            // Extract COMPONENT_TYPE
            string componentType = xdataDict.TryGetValue("COMPONENT_TYPE", out var type) ? type : "";

            // Set the model properties
            _componentDataModel.ComponentName = componentName;
            _componentDataModel.ComponentType = componentType;

            // Populate static attributes (Component_info)
            foreach (var attributeKey in _staticAttributeKeys)
            {
                // Every static key is set, and missing ones get "", so values from the previously
                // shown entity do not linger.
                if (xdataDict.TryGetValue(attributeKey, out var attributeValue))
                {
                    _componentDataModel.SetStaticAttributeValue(attributeKey, attributeValue);
                }
                else
                {
                    _componentDataModel.SetStaticAttributeValue(attributeKey, "");
                }
            }

            // Populate static XData keys from Component Info (if any)
            foreach (var staticKey in _staticXDataKeys)
            {
                if (xdataDict.TryGetValue(staticKey, out var staticValue))
                {
                    _componentDataModel.SetStaticXDataValue(staticKey, staticValue);
                }
                else
                {
                    _componentDataModel.SetStaticXDataValue(staticKey, "");
                }
            }

            // Build set of all static keys (COMPONENT_NAME, COMPONENT_TYPE, and static XData keys)
            var staticKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "COMPONENT_NAME", "COMPONENT_TYPE" };
            foreach (var key in _staticAttributeKeys)
                staticKeys.Add(key);
            foreach (var key in _staticXDataKeys)
                staticKeys.Add(key);

            // Populate Raw XData pairs
            _componentDataModel.RawXDataPairs.Clear();
            
            // Add COMPONENT_NAME with read-only flag (always first row)
            _componentDataModel.RawXDataPairs.Add(new Pelvonia.Cad.Panel.Models.XDataKeyValuePair
            {
                Key = "COMPONENT_NAME",
                Value = componentName,
                IsReadOnly = true
            });

            // Add all other Key-Value pairs dynamically (excluding COMPONENT_NAME and COMPONENT_TYPE)
            foreach (var kvp in xdataDict)
            {
                if (!string.Equals(kvp.Key, "COMPONENT_NAME", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(kvp.Key, "COMPONENT_TYPE", StringComparison.OrdinalIgnoreCase))
                {
                    // Mark static XData keys (from Component Info) as read-only in Raw XData
                    // since they're already shown in Component Info, and attributes are shown in Component Info
                    bool isStaticKey = staticKeys.Contains(kvp.Key);

                    // Static keys appear here read-only because they are edited in Component Info.
                    // COMPONENT_TYPE is left out of the raw list entirely.
                    var keyValuePair = new Pelvonia.Cad.Panel.Models.XDataKeyValuePair
                    {
                        Key = kvp.Key,
                        Value = kvp.Value,
                        IsReadOnly = isStaticKey
                    };

                    // Subscribe to property changes to trigger EnsureEmptyRawXDataRow
                    keyValuePair.PropertyChanged += (s, e) =>
                    {
                        // Editing any loaded row re-runs EnsureEmptyRawXDataRow; the read-only
                        // COMPONENT_NAME row has no such handler.
                        _componentDataModel.EnsureEmptyRawXDataRow();
                    };

                    _componentDataModel.RawXDataPairs.Add(keyValuePair);
                }
            }

            // Ensure we have at least one empty row for new entries
            _componentDataModel.EnsureEmptyRawXDataRow();
        }

        private void ClearXDataFields()
        {
            _xdataIsLoading = true;
            try
            {
                // Leaves the same shape as a load: a read-only COMPONENT_NAME first row plus an
                // empty row for typing. _xdataIsLoading stays set throughout.
                _componentDataModel.ComponentName = "";
                _componentDataModel.ComponentType = "";

                // Clear static attributes
                foreach (var attributeKey in _staticAttributeKeys)
                {
                    _componentDataModel.SetStaticAttributeValue(attributeKey, "");
                }

                // Clear static XData keys
                foreach (var staticKey in _staticXDataKeys)
                {
                    _componentDataModel.SetStaticXDataValue(staticKey, "");
                }

                // Clear raw pairs and add only COMPONENT_NAME (read-only, first row)
                _componentDataModel.RawXDataPairs.Clear();
                _componentDataModel.RawXDataPairs.Add(new Pelvonia.Cad.Panel.Models.XDataKeyValuePair
                {
                    Key = "COMPONENT_NAME",
                    Value = "",
                    IsReadOnly = true
                });

                // Ensure we have at least one empty row for typing
                _componentDataModel.EnsureEmptyRawXDataRow();
                
            }
            finally
            {
                _xdataIsLoading = false;
            }
        }

        private void UpdateXDataButtonStates()
        {
            bool hasEntities = _xdataCurrentEntities != null && _xdataCurrentEntities.Count > 0;
            bool hasComponentName = !string.IsNullOrWhiteSpace(_componentDataModel?.ComponentName);
            // Auto-naming needs two or more entities, which matches the guard in
            // BtnAutoName_Click. MText creation also needs a component name.
            bool hasMultipleEntities = _xdataCurrentEntities != null && _xdataCurrentEntities.Count >= 2;
            
            if (BtnClearXData != null)
                BtnClearXData.IsEnabled = hasEntities;
            if (BtnCreateMtext != null)
                BtnCreateMtext.IsEnabled = hasEntities && hasComponentName;
            if (BtnAutoName != null)
                BtnAutoName.IsEnabled = hasMultipleEntities;
        }

        /// <summary>
        /// Loads XData from a result (used when selection changes)
        /// </summary>
        private void LoadXDataFromResult(Pelvonia.Cad.Panel.Models.XDataReadResult result)
        {
            if (result == null || result.Sections == null)
                return;

            _xdataIsLoading = true;
            try
            {
                // Look for pelvonia.cad app section
                var pelvoniaSection = result.Sections.FirstOrDefault(s =>
                    string.Equals(s.AppName, "pelvonia.cad", StringComparison.OrdinalIgnoreCase));

                if (pelvoniaSection != null && pelvoniaSection.Values != null)
                {
                    // Convert XDataTypedValues back to Dictionary for PopulateComponentModelFromKeyValuePairs
                    var xdataDict = new Dictionary<string, string>();
                    foreach (var value in pelvoniaSection.Values)
                    {
                        if (value.Code == 1000 && !string.IsNullOrWhiteSpace(value.Value))
                        {
                            if (XDataReadWriteUtilities.TryParseJsonKeyValue(value.Value, out var key, out var val) &&
                                !string.IsNullOrWhiteSpace(key))
                            {
                                xdataDict[key] = val ?? "";
                            }
                        }
                    }
                    
                    // Populate UI using the same logic
                    PopulateComponentModelFromKeyValuePairs(xdataDict);
                }
                else
                {
                    // Clear fields if no pelvonia.cad XData
                    ClearXDataFields();
                }
            }
            finally
            {
                _xdataIsLoading = false;
            }
        }


        private static string FormatEntityType(string typeName)
        {
            string tn = (typeName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(tn))
                return "(unknown)";

            // A few type names get display names, for example "Solid3d" becomes "Solid" and
            // "BlockReference" becomes "Block". Other names come back trimmed, and blank ones come
            // back as "(unknown)".
            if (string.Equals(tn, "Solid3d", StringComparison.OrdinalIgnoreCase))
                return "Solid";
            if (string.Equals(tn, "BlockReference", StringComparison.OrdinalIgnoreCase))
                return "Block";
            if (string.Equals(tn, "Polyline", StringComparison.OrdinalIgnoreCase))
                return "LWPolyline";
            return tn;
        }

        private void DataGrid_SingleClickToEdit(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is System.Windows.Controls.DataGrid dg))
                return;

            // Check if the click is on a widget (button, checkbox, toggle button)
            var originalSource = e.OriginalSource as DependencyObject;
            // This first walk stops at the cell. A button, check box or toggle button inside it
            // keeps its normal click, and no edit starts.
            while (originalSource != null && !(originalSource is DataGridCell))
            {
                // Check if it's a widget
                if (originalSource is Button || 
                    originalSource is CheckBox || 
                    originalSource is System.Windows.Controls.Primitives.ToggleButton)
                {
                    // Widget clicked - let it handle the click normally
                    return;
                }

                // Move up the visual tree
                originalSource = VisualTreeHelper.GetParent(originalSource);
            }

            // Find the cell that was clicked (might have moved up the tree)
            originalSource = e.OriginalSource as DependencyObject;
            while (originalSource != null && !(originalSource is DataGridCell))
            {
                originalSource = VisualTreeHelper.GetParent(originalSource);
            }

            // Check if we stopped at a DataGridCell
            if (!(originalSource is DataGridCell clickedCell))
                return;

            // Only handle if the cell is not currently editing
            if (clickedCell.IsEditing)
                return;

            // Only handle if the cell is editable (not read-only or locked)
            if (clickedCell.IsReadOnly)
                return;

            // Select the cell and begin editing
            var cellInfo = new DataGridCellInfo(clickedCell);
            
            // Set current cell
            dg.CurrentCell = cellInfo;

            // With cell selection only this cell is selected; otherwise its whole row is.
            if (dg.SelectionUnit == DataGridSelectionUnit.Cell)
            {
                // Select just this cell
                dg.SelectedCells.Clear();
                dg.SelectedCells.Add(cellInfo);
            }
            else
            {
                // Select the row
                var row = DataGridRow.GetRowContainingElement(clickedCell);
                if (row != null)
                {
                    row.IsSelected = true;
                }
            }

            // Use Dispatcher to begin edit after the current event completes
            // This ensures proper focus and edit mode activation
            dg.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // This runs at Input priority after the current mouse event completes. The
                    // column is checked again here before editing starts.
                    if (dg.CurrentCell.IsValid)
                    {
                        // Check if column is editable before beginning edit
                        var column = dg.CurrentCell.Column;
                        if (column != null && !column.IsReadOnly)
                        {
                            dg.BeginEdit();
                        }
                    }
                }
                catch
                {
                    // BeginEdit might fail if cell was just clicked, but we've set it to current
                }
            }), DispatcherPriority.Input);

            // Mark the event as handled
            e.Handled = true;
        }

        private void DgComponentInfo_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // DELETE key: Clears cell contents in Component Info (only if not static)
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None && e.OriginalSource is not TextBox)
            {
                // Delete is taken only with no modifier and not while a TextBox has focus, so
                // inside a cell editor it still deletes characters.
                DeleteSelectedCellsComponentInfo();
                e.Handled = true;
                return;
            }
            
            // Check for Ctrl key modifier for copy and paste
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                return;

            // Handle Ctrl+C (copy)
            if (e.Key == Key.C)
            {
                // The modifier test is a bit test, so Ctrl+Shift+C also copies. Unlike Delete,
                // Ctrl+C and Ctrl+V are taken even from an editing TextBox. Handled in the preview
                // keeps the grid's own copy and paste from running as well.
                HandleCopyComponentInfo();
                e.Handled = true;
            }
            // Handle Ctrl+V (paste)
            else if (e.Key == Key.V)
            {
                HandlePasteComponentInfo();
                e.Handled = true;
            }
        }

        private void DgRawXData_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // DELETE key: Clears cell contents in Raw XData (only if not read-only)
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None && e.OriginalSource is not TextBox)
            {
                // Same rule as in Component Info: no modifier, and not from a TextBox editor.
                DeleteSelectedCellsRawXData();
                e.Handled = true;
                return;
            }
            
            // Check for Ctrl key modifier for copy and paste
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                return;

            // Handle Ctrl+C (copy)
            if (e.Key == Key.C)
            {
                HandleCopyRawXData();
                e.Handled = true;
            }
            // Handle Ctrl+V (paste)
            else if (e.Key == Key.V)
            {
                HandlePasteRawXData();
                e.Handled = true;
            }
        }

        #endregion
    }
}
