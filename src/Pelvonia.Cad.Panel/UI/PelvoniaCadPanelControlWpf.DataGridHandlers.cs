/*
 * Gives the panel's three data grids (component info, raw XData key/value pairs and the drawing's
 * component list) tab-separated clipboard copy and paste, Delete-key clearing of cells, and edit
 * handlers that write changes back through the CAD XData API. Copy writes a header line, then one
 * line per item. Paste skips a recognised header, then either matches rows by label or fills rows
 * downward from the current cell, leaving read-only rows untouched. Component-list renames, by
 * cell edit or by paste, rebuild the entity's pelvonia.cad XData with a new COMPONENT_NAME entry
 * and keep the new name only once that write succeeds. RefreshComponentList gathers model
 * entities, named paper-space layouts and component-bearing blocks, then builds a flat or a
 * name-grouped list into the shared _componentList that the grid shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Pelvonia.Cad.Panel.Models;

namespace Pelvonia.Cad.Panel.UI
{
    public partial class PelvoniaCadPanelControlWpf : UserControl
    {
        // ========== Event Handlers for Copy/Paste/Delete ==========

        private void HandleCopyComponentInfo()
        {
            // Only rows that currently pass the filter are copied; clipboard calls can throw, so
            // any failure is reported through ShowInfo rather than escaping the key handler.
            try
            {
                var sb = new StringBuilder();
                // This header is the one HandlePasteComponentInfo detects and skips, so a copy
                // pasted straight back does not write the header as data.
                sb.AppendLine("Label\tValue");
                foreach (var row in _componentDataModel.FilteredComponentInfoRows)
                {
                    sb.AppendLine($"{row.Label}\t{row.Value}");
                }
                Clipboard.SetText(sb.ToString());
            }
            catch (Exception ex)
            {
                ShowInfo($"Copy failed: {ex.Message}", isError: true);
            }
        }

        /// <summary>
        /// The first data line picks the paste mode: two or more tab-separated columns whose first
        /// column is a known label means every line is applied by label; anything else fills one
        /// row per line, starting at the current cell.
        /// </summary>
        private void HandlePasteComponentInfo()
        {
            try
            {
                if (!Clipboard.ContainsText()) return;

                string clipboardText = Clipboard.GetText();
                if (string.IsNullOrWhiteSpace(clipboardText)) return;

                // Blank lines are blank cells; only the line break that ends the copied text adds no row
                string[] lines = clipboardText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                // Example: "A\nB\n" splits into ["A","B",""], and the last empty entry is dropped
                // so only two rows are written; "A\n\nB" keeps its middle entry, which in
                // single-column mode sets that row's value to "".
                if (lines.Length > 1 && lines[^1].Length == 0) lines = lines[..^1];
                if (lines.Length == 0) return;

                // Check if first row is header
                int firstDataLineIndex = 0;
                // This is a substring test, so any first line containing either word in any case
                // counts as a header and is not applied.
                if (lines.Length > 0 && (lines[0].IndexOf("Label", StringComparison.OrdinalIgnoreCase) >= 0 || lines[0].IndexOf("Value", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    firstDataLineIndex = 1;
                }

                // If 2 columns: match by label name
                string firstRowCheck = firstDataLineIndex < lines.Length ? lines[firstDataLineIndex] : "";
                // When the clipboard holds only a header, this check uses "", which splits into
                // one column, so the single-column branch runs with no lines left to apply.
                string[] firstRowCheckCols = firstRowCheck.Split('\t');
                // Keys are compared ignoring case; two filtered rows with the same label make
                // ToDictionary throw, which the catch reports as a failed paste.
                var labelMap = _componentDataModel.FilteredComponentInfoRows.ToDictionary(r => r.Label, r => r, StringComparer.OrdinalIgnoreCase);

                if (firstRowCheckCols.Length >= 2 && labelMap.ContainsKey(firstRowCheckCols[0].Trim()))
                {
                    // Pasted data has Label\tValue format
                    for (int i = firstDataLineIndex; i < lines.Length; i++)
                    {
                        string[] columns = lines[i].Split('\t');
                        // In label mode a line without a tab is skipped rather than treated as an
                        // error.
                        if (columns.Length < 2) continue;

                        string label = columns[0].Trim();
                        // Columns after the second are ignored, so a three-column line still
                        // pastes only its second field.
                        string value = columns[1].Trim();

                        // Unknown labels and read-only rows are passed over; the other matched
                        // rows still get their values, whatever order the lines arrive in.
                        if (labelMap.TryGetValue(label, out var row) && !row.IsReadOnly)
                        {
                            row.Value = value;
                        }
                    }
                }
                else
                {
                    // Single column paste starting from selected cell's row
                    int startRowIndex = 0;
                    // With no current cell, or one whose row is no longer in the filtered list,
                    // pasting starts at the first row.
                    if (DgComponentInfo?.CurrentCell.Item is ComponentInfoRow currentRow)
                    {
                        int idx = _componentDataModel.FilteredComponentInfoRows.IndexOf(currentRow);
                        if (idx >= 0) startRowIndex = idx;
                    }

                    for (int i = firstDataLineIndex; i < lines.Length; i++)
                    {
                        int rowIndex = startRowIndex + (i - firstDataLineIndex);
                        // Lines past the last filtered row are dropped; this grid never gains rows
                        // from a paste.
                        if (rowIndex >= _componentDataModel.FilteredComponentInfoRows.Count) break;

                        var targetRow = _componentDataModel.FilteredComponentInfoRows[rowIndex];
                        // A read-only row still uses up its pasted line, so the next line goes to
                        // the following row instead of shifting up.
                        if (targetRow.IsReadOnly) continue;

                        string[] cols = lines[i].Split('\t');
                        // The last column is taken, so "Foo\t42" whose label did not match still
                        // pastes "42", and a line without tabs pastes whole.
                        string value = cols[cols.Length - 1].Trim();
                        targetRow.Value = value;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowInfo($"Paste failed: {ex.Message}", isError: true);
            }
        }

        /// <summary>
        /// Only cells in the column at index 1 of the Columns collection (declaration order, not
        /// display order) of editable rows are cleared; Items.Refresh then redraws the grid from
        /// its items.
        /// </summary>
        private void DeleteSelectedCellsComponentInfo()
        {
            if (DgComponentInfo == null || DgComponentInfo.SelectedCells.Count == 0) return;

            foreach (var cellInfo in DgComponentInfo.SelectedCells)
            {
                var row = cellInfo.Item as ComponentInfoRow;
                if (row == null || row.IsReadOnly) continue;

                int columnIndex = DgComponentInfo.Columns.IndexOf(cellInfo.Column);
                if (columnIndex == 1)
                {
                    row.Value = "";
                }
            }
            DgComponentInfo.Items.Refresh();
        }

        /// <summary>
        /// Read-only pairs and pairs with a blank key are left out, so the copied text holds only
        /// user-editable entries.
        /// </summary>
        private void HandleCopyRawXData()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("Key\tValue");
                foreach (var pair in _componentDataModel.RawXDataPairs)
                {
                    if (!pair.IsReadOnly && !string.IsNullOrWhiteSpace(pair.Key))
                    {
                        sb.AppendLine($"{pair.Key}\t{pair.Value}");
                    }
                }
                Clipboard.SetText(sb.ToString());
            }
            catch (Exception ex)
            {
                ShowInfo($"Copy failed: {ex.Message}", isError: true);
            }
        }

        /// <summary>
        /// Unlike the component-info paste, blank lines are removed here and so use no row; missing
        /// rows are appended, and each line's columns are placed from the current cell's column
        /// onward.
        /// </summary>
        private void HandlePasteRawXData()
        {
            try
            {
                if (!Clipboard.ContainsText()) return;

                string clipboardText = Clipboard.GetText();
                if (string.IsNullOrWhiteSpace(clipboardText)) return;

                string[] lines = clipboardText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                int startRowIndex = 0;
                if (DgRawXData?.CurrentCell.Item is XDataKeyValuePair currentRow)
                {
                    int idx = _componentDataModel.RawXDataPairs.IndexOf(currentRow);
                    if (idx >= 0) startRowIndex = idx;
                }

                // DisplayIndex is the column's on-screen position. Example: current cell in column
                // 1 and line "a\tb": "a" goes to Value, and "b" maps to column 2, which is
                // ignored.
                int startColumnIndex = DgRawXData?.CurrentCell.Column?.DisplayIndex ?? 0;

                int firstDataLineIndex = 0;
                // Same substring header test as the component-info paste, with "Key" in place of
                // "Label".
                if (lines.Length > 0 && (lines[0].IndexOf("Key", StringComparison.OrdinalIgnoreCase) >= 0 || lines[0].IndexOf("Value", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    firstDataLineIndex = 1;
                }

                for (int i = firstDataLineIndex; i < lines.Length; i++)
                {
                    int rowIndex = startRowIndex + (i - firstDataLineIndex);

                    // The collection grows until rowIndex exists. Example: 2 pairs and rowIndex 4
                    // append three empty pairs, and the last one receives the line.
                    while (rowIndex >= _componentDataModel.RawXDataPairs.Count)
                    {
                        _componentDataModel.RawXDataPairs.Add(new XDataKeyValuePair());
                    }

                    var row = _componentDataModel.RawXDataPairs[rowIndex];
                    // A read-only row keeps its content but still uses up its pasted line.
                    if (row.IsReadOnly) continue;

                    string[] columns = lines[i].Split('\t');
                    for (int col = 0; col < columns.Length; col++)
                    {
                        int targetCol = startColumnIndex + col;
                        string value = columns[col].Trim();

                        // Only target columns 0 and 1 exist; fields that land further right are
                        // discarded.
                        switch (targetCol)
                        {
                            case 0:
                                row.Key = value;
                                break;
                            case 1:
                                row.Value = value;
                                break;
                        }
                    }
                }

                _componentDataModel.EnsureEmptyRawXDataRow();
            }
            catch (Exception ex)
            {
                ShowInfo($"Paste failed: {ex.Message}", isError: true);
            }
        }

        /// <summary>
        /// Column 0 of the Columns collection clears the Key and column 1 the Value, in editable
        /// pairs only; other columns and read-only pairs are left alone.
        /// </summary>
        private void DeleteSelectedCellsRawXData()
        {
            if (DgRawXData == null || DgRawXData.SelectedCells.Count == 0) return;

            foreach (var cellInfo in DgRawXData.SelectedCells)
            {
                var row = cellInfo.Item as XDataKeyValuePair;
                if (row == null || row.IsReadOnly) continue;

                int columnIndex = DgRawXData.Columns.IndexOf(cellInfo.Column);
                switch (columnIndex)
                {
                    case 0:
                        row.Key = "";
                        break;
                    case 1:
                        row.Value = "";
                        break;
                }
            }
            DgRawXData.Items.Refresh();
        }

        // Local Component List Handlers
        private void DgLocalComponentList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Delete with no modifiers clears cells, unless the key comes from a TextBox cell
            // editor, where it must keep deleting text.
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None && e.OriginalSource is not TextBox)
            {
                DeleteSelectedCellsLocalComponentList();
                e.Handled = true;
                return;
            }

            // The bitmask test accepts Ctrl with any other modifiers, so Ctrl+Shift+C also copies.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control) return;

            if (e.Key == Key.C)
            {
                HandleCopyLocalComponentList();
                e.Handled = true;
            }
            else if (e.Key == Key.V)
            {
                HandlePasteLocalComponentList();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The whole _componentList is copied, including items hidden by the filter; each line
        /// holds the name, Location and ModelHandle under the three header columns.
        /// </summary>
        private void HandleCopyLocalComponentList()
        {
            try
            {
                // An empty or missing list returns before the clipboard is touched, leaving its
                // previous content in place.
                if (_componentList == null || _componentList.Count == 0) return;

                var sb = new StringBuilder();
                sb.AppendLine("Component\tType\tHandle");
                foreach (var comp in _componentList)
                {
                    sb.AppendLine($"{comp.ComponentName}\t{comp.Location}\t{comp.ModelHandle}");
                }
                Clipboard.SetText(sb.ToString());
            }
            catch (Exception ex)
            {
                ShowInfo($"Copy failed: {ex.Message}", isError: true);
            }
        }

        private void HandlePasteLocalComponentList()
        {
            // These checks sit outside the try, so a missing grid, list or CAD API ends the paste
            // before the clipboard is read.
            if (DgLocalComponentList == null || _componentList == null) return;
            if (_xdataCad == null) { ShowInfo("CAD API not available.", isError: true); return; }

            try
            {
                if (!Clipboard.ContainsText()) return;

                string clipboardText = Clipboard.GetText();
                if (string.IsNullOrWhiteSpace(clipboardText)) return;

                // Blank lines are blank cells (names kept); only the line break that ends the copied text adds no row
                string[] lines = clipboardText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                // Same end-of-text trimming as the component-info paste: a blank middle line stays
                // and uses up one row.
                if (lines.Length > 1 && lines[^1].Length == 0) lines = lines[..^1];
                if (lines.Length == 0) return;

                // Check if first row is header
                int dataStartIndex = 0;
                // Any first line mentioning "Component" in any case is taken for the header
                // written by HandleCopyLocalComponentList.
                if (lines[0].IndexOf("Component", StringComparison.OrdinalIgnoreCase) >= 0)
                    dataStartIndex = 1;

                int startRowIndex = 0;
                var selectedItem = DgLocalComponentList.SelectedItem as ComponentListItem;
                if (selectedItem != null)
                {
                    // Items gives the rows in their displayed order after filtering and sorting,
                    // so a paste lines up with what the user sees.
                    startRowIndex = DgLocalComponentList.Items.IndexOf(selectedItem); // rows as shown (filtered, sorted)
                    if (startRowIndex < 0) startRowIndex = 0;
                }

                for (int i = dataStartIndex; i < lines.Length; i++)
                {
                    string[] cols = lines[i].Split('\t');
                    if (cols.Length == 0) continue;

                    int rowIndex = startRowIndex + (i - dataStartIndex);
                    // Pasting stops at the last displayed row; no components are created.
                    if (rowIndex >= DgLocalComponentList.Items.Count) break;

                    var targetItem = (ComponentListItem)DgLocalComponentList.Items[rowIndex];

                    // First column: Component Name -> apply immediately (written to the entity's XData as a Name cell edit is)
                    if (cols.Length >= 1)
                    {
                        string newName = cols[0].Trim();
                        // An empty first field or an unchanged name (exact, case-sensitive
                        // compare) writes nothing, which is how blank lines keep existing names.
                        if (!string.IsNullOrEmpty(newName) && newName != targetItem.ComponentName)
                        {
                            string err = "Renaming layouts or blocks from this list is not supported.";
                            // The || short-circuits, so WriteXDataForApp runs only for non-layout,
                            // non-block items with a ModelHandle; when that write fails, err
                            // carries its message into the status text.
                            if (targetItem.ObjectType is "Layout" or "Block" || string.IsNullOrWhiteSpace(targetItem.ModelHandle) ||
                                !_xdataCad.WriteXDataForApp(new CadEntityRef { HandleHex = targetItem.ModelHandle }, "pelvonia.cad",
                                    WithComponentName(new CadEntityRef { HandleHex = targetItem.ModelHandle }, newName), out err))
                            {
                                ShowInfo($"Could not rename '{targetItem.ComponentName}': {err}", isError: true);
                                // A failed rename is reported and skipped; the remaining lines are
                                // still applied.
                                continue;
                            }
                            // The name changes in memory only after the XData write has succeeded,
                            // so the list never shows a name the entity does not carry.
                            targetItem.ComponentName = newName;
                        }
                    }
                }
                // Refresh makes the grid show the names changed on the items.
                DgLocalComponentList.Items.Refresh();
            }
            catch (Exception ex) { ShowInfo($"Paste failed: {ex.Message}", isError: true); }
        }

        /// <summary>
        /// Clears ComponentName for cells in the column at index 1 of the Columns collection; this
        /// changes only the list items, with no call to the CAD API.
        /// </summary>
        private void DeleteSelectedCellsLocalComponentList()
        {
            if (DgLocalComponentList == null || DgLocalComponentList.SelectedCells.Count == 0) return;
            if (_componentList == null) return;

            foreach (var cellInfo in DgLocalComponentList.SelectedCells)
            {
                var row = cellInfo.Item as ComponentListItem;
                if (row == null) continue;

                int columnIndex = DgLocalComponentList.Columns.IndexOf(cellInfo.Column);
                if (columnIndex == 1)
                {
                    row.ComponentName = "";
                }
            }
            DgLocalComponentList.Items.Refresh();
        }

        // ========== Helper Methods ==========

        /// <summary>
        /// The entity's pelvonia.cad XData with COMPONENT_NAME set to the given name; its other keys are kept.
        /// </summary>
        private List<XDataTypedValue> WithComponentName(CadEntityRef entity, string componentName)
        {
            // The read's error text is discarded; with no pelvonia.cad section the list starts
            // empty and ends up holding only the new entry.
            var section = _xdataCad.ReadXData(entity, out _).Sections
                .FirstOrDefault(s => string.Equals(s.AppName, "pelvonia.cad", StringComparison.OrdinalIgnoreCase));
            // Every COMPONENT_NAME entry is dropped, key compared ignoring case, and entries that
            // do not parse as key/value keep their place. Example: [A, COMPONENT_NAME=old, B]
            // becomes [COMPONENT_NAME=new, A, B].
            var values = section?.Values
                .Where(v => !(XDataReadWriteUtilities.TryParseJsonKeyValue(v.Value, out var key, out _) &&
                              string.Equals(key, "COMPONENT_NAME", StringComparison.OrdinalIgnoreCase)))
                .ToList() ?? new List<XDataTypedValue>();
            values.Insert(0, XDataReadWriteUtilities.EncodeJsonKeyValue("COMPONENT_NAME", componentName));
            return values;
        }

        /// <summary>
        /// Tracks the original text of an item being edited (call on BeginningEdit).
        /// </summary>
        private static void TrackOriginalName<T>(Dictionary<T, string> tracker, T item, string currentName) where T : class
        {
            // Only the first call per item records a value, so a repeated BeginningEdit before
            // CellEditEnding keeps the true pre-edit name; a null name is stored as "".
            if (item != null && !tracker.ContainsKey(item))
                tracker[item] = currentName ?? "";
        }

        /// <summary>
        /// Retrieves and removes the original text for an item being edited (call on CellEditEnding).
        /// </summary>
        private static string GetAndClearOriginalName<T>(Dictionary<T, string> tracker, T item, string fallback) where T : class
        {
            // Removing the entry means the next edit of the same item records a fresh original;
            // with no entry the trimmed fallback is returned instead.
            if (item != null && tracker.TryGetValue(item, out var original))
            {
                tracker.Remove(item);
                return (original ?? fallback).Trim();
            }
            return (fallback ?? "").Trim();
        }

        /// <summary>
        /// Defers a refresh action to avoid modifying the DataGrid during its CellEditEnding event.
        /// </summary>
        private void DeferRefresh(Action refreshAction)
        {
            // Loaded priority is below DataBind and Render, so the action runs after the current
            // event has returned and the edit's binding update is processed.
            Dispatcher.BeginInvoke(refreshAction, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Depth-first search: each child is tested and then searched into before its next sibling,
        /// so the first match in that order is returned, or null for a null parent or no match.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed) return typed;
                var result = FindVisualChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Handles BeginningEdit for the local component list - stores the original name.
        /// </summary>
        private void DgLocalComponentList_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            try
            {
                // If anything here throws, the edit is cancelled so it never runs without its
                // original name recorded.
                var clItem = e?.Row?.Item as ComponentListItem;
                if (clItem == null) return;
                TrackOriginalName(_componentListOriginalNames, clItem, clItem.ComponentName ?? "");
            }
            catch { e.Cancel = true; }
        }

        /// <summary>
        /// Handles name editing in the local Component List → writes XData back to the entity.
        /// </summary>
        private void DgLocalComponentList_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only the column whose header text is exactly "Name" (case-sensitive) triggers an
            // XData write; edits in other columns end here.
            if (!string.Equals(e.Column.Header?.ToString(), "Name", StringComparison.Ordinal)) return;
            var item = e.Row?.Item as ComponentListItem;
            if (item == null) return;

            // The editor is either the TextBox itself or a template that contains one, so the
            // visual tree is searched as a fallback.
            var tb = e.EditingElement as TextBox ?? FindVisualChild<TextBox>(e.EditingElement);
            if (tb == null) return;

            string newName = (tb.Text ?? "").Trim();
            string initial = GetAndClearOriginalName(_componentListOriginalNames, item, item.ComponentName ?? "");
            // The compare ignores case, so changing "pump" to "Pump" counts as no change and
            // nothing is written.
            if (e.EditAction == DataGridEditAction.Cancel || string.Equals(initial, newName, StringComparison.OrdinalIgnoreCase)) return;

            // Each failure path puts back the pre-edit name, undoing any value the edit already
            // pushed into the item.
            if (_xdataCad == null)
            {
                AppendXDataStatus("CAD API not available.", isError: true);
                item.ComponentName = initial;
                return;
            }

            if (string.IsNullOrWhiteSpace(newName))
            {
                AppendXDataStatus("Component name cannot be empty.", isWarning: true);
                item.ComponentName = initial;
                return;
            }

            var entityType = item.ObjectType ?? "";

            bool ok = false;
            string err = null;

            // Layout and block rows cannot be renamed here; matching their type ignores case.
            if (string.Equals(entityType, "Layout", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entityType, "Block", StringComparison.OrdinalIgnoreCase))
            {
                AppendXDataStatus("Renaming layouts or blocks from this list is not supported.", isWarning: true);
                item.ComponentName = initial;
                return;
            }
            else
            {
                var handle = item.ModelHandle;
                if (!string.IsNullOrWhiteSpace(handle))
                {
                    // The value list is built from the entity's current XData so its other keys
                    // survive the write under the pelvonia.cad app name.
                    var values = WithComponentName(new CadEntityRef { HandleHex = handle }, newName);
                    ok = _xdataCad.WriteXDataForApp(
                        new CadEntityRef { HandleHex = handle },
                        "pelvonia.cad",
                        values,
                        out err);
                    if (ok)
                        AppendXDataStatus($"Component name updated: '{initial}' → '{newName}'", isWarning: false);
                }
                else
                {
                    err = "No entity handle found";
                }
            }

            // Reached both for a failed write and for a missing handle; err is null only if the
            // write failed without a message.
            if (!ok)
            {
                string msg = string.IsNullOrWhiteSpace(err) ? "Unknown error" : err;
                AppendXDataStatus("Could not update component name: " + msg, isError: true);
                item.ComponentName = initial;
                return;
            }

            // Refreshing rebuilds _componentList and resets ItemsSource, so it is queued rather
            // than run inside CellEditEnding.
            DeferRefresh(RefreshComponentList);
        }

        /// <summary>
        /// Handles Component Info cell editing end.
        /// </summary>
        private void DgComponentInfo_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits save nothing; committed ones hand off to SaveXDataIfNeeded.
            if (e.EditAction == DataGridEditAction.Cancel) return;
            SaveXDataIfNeeded();
        }

        /// <summary>
        /// Handles Raw XData cell editing end.
        /// </summary>
        private void DgRawXData_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Same rule as the component-info grid: only committed edits reach SaveXDataIfNeeded.
            if (e.EditAction == DataGridEditAction.Cancel) return;
            SaveXDataIfNeeded();
        }

        /// <summary>
        /// Refreshes the global component list from XData (reads all layouts).
        /// </summary>
        private void RefreshComponentList()
        {
            // Without the CAD API the grid is emptied and the count text shows why, instead of
            // keeping a stale list.
            if (_xdataCad == null)
            {
                if (TbComponentListCount != null) TbComponentListCount.Text = "CAD not available";
                if (DgLocalComponentList != null) DgLocalComponentList.ItemsSource = null;
                return;
            }

            // Each refresh first removes pelvonia.cad XData from paper-space entities; a count is
            // reported only when it is above zero, and a failure here does not stop the refresh.
            if (_xdataCad.ClearXDataFromPaperSpaceEntities("pelvonia.cad", out int clearedCount, out string clearErr) && clearedCount > 0)
            {
                AppendComponentListStatus($"Cleared XData from {clearedCount} paper space entit{(clearedCount == 1 ? "y" : "ies")}.", isError: false, isWarning: false);
            }

            List<PelvoniaXDataListItem> modelItems;
            string err;
            // Model entities are required; if listing them fails the grid is emptied and the error
            // shown in the count text.
            if (!_xdataCad.ListAllEntitiesWithPelvoniaXData("pelvonia.cad", out modelItems, out err))
            {
                if (TbComponentListCount != null) TbComponentListCount.Text = "Error: " + (err ?? "Unknown");
                if (DgLocalComponentList != null) DgLocalComponentList.ItemsSource = null;
                return;
            }

            // Layout rows appear only when the configuration has ComponentNameBlockMappings; model
            // space and layouts without a resolved component name are left out, and the list stays
            // null otherwise.
            var layouts = _xdataCad.GetAllLayouts(out string errLayouts);
            List<CadLayoutInfo> layoutComponentsFiltered = null;
            if (layouts != null && layouts.Count > 0)
            {
                List<string> componentNameBlockMappings = PelvoniaConfParser.LoadPelvoniaConf(PelvoniaCadSettingsStore.GetCurrentRepositoryPath(), _isLoggedIn).ComponentNameBlockMappings;
                if (componentNameBlockMappings.Count > 0)
                {
                    layoutComponentsFiltered = new List<CadLayoutInfo>();
                    foreach (var layout in layouts)
                    {
                        if (layout.IsModelSpace) continue;
                        if (_xdataCad.GetLayoutComponentName(layout.Name, componentNameBlockMappings, out var compName, out errLayouts) && !string.IsNullOrWhiteSpace(compName))
                        {
                            layout.ComponentName = compName;
                            layoutComponentsFiltered.Add(layout);
                        }
                    }
                }
            }

            List<BlockXDataInfo> blockComponents = null;
            // A failed block listing leaves blockComponents null, so the list is built without
            // block rows.
            if (_xdataCad.ListBlocksWithXDataEntities("pelvonia.cad", out var allBlocks, out var errBlocks))
            {
                blockComponents = allBlocks.Where(b => b.ContainsComponents).ToList();
            }

            // Populate global component list
            var items = ChkConsolidateComponents?.IsChecked == true
                ? BuildConsolidatedComponentList(modelItems, layoutComponentsFiltered, blockComponents)
                : BuildFlatComponentList(modelItems, layoutComponentsFiltered, blockComponents);

            if (TbComponentListCount != null) TbComponentListCount.Text = $"{items.Count} component{(items.Count == 1 ? "" : "s")} in drawing";

            // The existing collection is refilled rather than replaced, then bound and passed
            // through the current filter.
            _componentList.Clear();
            foreach (var it in items) _componentList.Add(it);
            if (DgLocalComponentList != null) DgLocalComponentList.ItemsSource = _componentList;
            ApplyLocalComponentListFilter();
        }

        /// <summary>
        /// Builds a flat list of all components in the drawing.
        /// </summary>
        private List<ComponentListItem> BuildFlatComponentList(
            List<PelvoniaXDataListItem> modelItems,
            List<CadLayoutInfo> layoutComponents,
            List<BlockXDataInfo> blockComponents = null)
        {
            var list = new List<ComponentListItem>();
            // These mappings are used in the second pass below to look up layout target
            // components.
            var mappings = PelvoniaConfParser.LoadPelvoniaConf(PelvoniaCadSettingsStore.GetCurrentRepositoryPath(), _isLoggedIn).TargetComponentMappings;

            foreach (var m in modelItems)
            {
                // Entities without a name are listed under "(no name)".
                var compName = m.ComponentName ?? "(no name)";
                var entType = FormatEntityType(m.EntityType ?? "Entity");
                // Example: an entity inside block definition "VALVE" shows "in VALVE"; one outside
                // any block shows "".
                var location = m.IsInsideBlockDefinition && !string.IsNullOrEmpty(m.BlockName)
                    ? "in " + m.BlockName
                    : "";
                list.Add(new ComponentListItem
                {
                    ComponentName = compName,
                    ModelHandle = m.HandleHex ?? "",
                    PaperHandle = "",
                    ObjectType = entType,
                    Location = location,
                    ComponentType = m.ComponentType ?? "",
                    BlockName = m.IsInsideBlockDefinition ? m.BlockName : null
                });
            }

            if (blockComponents != null)
            {
                foreach (var m in blockComponents)
                {
                    list.Add(new ComponentListItem
                    {
                        ComponentName = m.BlockName,
                        ModelHandle = m.HandleHex ?? "",
                        PaperHandle = "",
                        ObjectType = "Block",
                        Location = "",
                        BlockName = m.BlockName,
                        TargetComponents = m.TargetComponents
                    });
                }
            }

            if (layoutComponents != null)
            {
                foreach (var layout in layoutComponents)
                {
                    var name = layout.ComponentName ?? layout.Name;
                    list.Add(new ComponentListItem
                    {
                        ComponentName = name,
                        ModelHandle = "",
                        PaperHandle = layout.HandleHex ?? "",
                        ObjectType = "Layout",
                        Location = "",
                        LayoutName = layout.Name
                    });
                }
            }

            // Second pass: block and layout rows get their target components from the CAD API; a
            // failed lookup keeps whatever the row already had.
            if (_xdataCad != null)
            {
                foreach (var item in list)
                {
                    if (item.ObjectType == "Block" && !string.IsNullOrEmpty(item.BlockName))
                    {
                        if (_xdataCad.GetBlockTargetComponents(item.BlockName, "pelvonia.cad", out var tc, out var err)) item.TargetComponents = tc;
                    }
                    else if (item.ObjectType == "Layout" && !string.IsNullOrEmpty(item.LayoutName))
                    {
                        if (mappings.Count > 0 && _xdataCad.GetLayoutTargetComponents(item.LayoutName, mappings, out var tc, out var err)) item.TargetComponents = tc;
                    }
                }
            }

            // OrderBy is stable, so rows with equal names keep their order: entities first, then
            // blocks, then layouts.
            return list.OrderBy(c => c.ComponentName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Builds a consolidated component list where each unique component name
        /// appears once and groups all its entity representations underneath.
        /// </summary>
        private List<ComponentListItem> BuildConsolidatedComponentList(
            List<PelvoniaXDataListItem> modelItems,
            List<CadLayoutInfo> layoutComponents,
            List<BlockXDataInfo> blockComponents = null)
        {
            // Names group ignoring case, so "Pump" and "PUMP" merge under whichever spelling is
            // seen first.
            var grouped = new Dictionary<string, ComponentListItem>(StringComparer.OrdinalIgnoreCase);
            _ = PelvoniaConfParser.LoadPelvoniaConf(PelvoniaCadSettingsStore.GetCurrentRepositoryPath(), _isLoggedIn).TargetComponentMappings;

            foreach (var m in modelItems)
            {
                var key = m.ComponentName ?? "(no name)";
                var entType = FormatEntityType(m.EntityType ?? "Entity");
                var location = m.IsInsideBlockDefinition && !string.IsNullOrEmpty(m.BlockName)
                    ? "in " + m.BlockName
                    : "";
                var repr = new ComponentRepresentation
                {
                    HandleHex = m.HandleHex ?? "",
                    EntityType = entType,
                    BlockName = m.IsInsideBlockDefinition ? m.BlockName : null,
                    Location = location
                };

                // The first representation seen for a name fixes the row's handle, type and
                // location; every later one is only added to Representations. Example: two
                // entities and a layout named Pump give one row with the first entity's handle and
                // three representations.
                if (!grouped.TryGetValue(key, out var item))
                {
                    item = new ComponentListItem
                    {
                        ComponentName = key,
                        ModelHandle = m.HandleHex ?? "",
                        ObjectType = entType,
                        Location = location
                    };
                    grouped[key] = item;
                }
                item.Representations.Add(repr);
            }

            if (blockComponents != null)
            {
                foreach (var m in blockComponents)
                {
                    // Blocks group under their block name, so a block named like a component
                    // merges with that component's row.
                    var key = m.BlockName;
                    var repr = new ComponentRepresentation
                    {
                        HandleHex = m.HandleHex ?? "",
                        EntityType = "Block",
                        BlockName = m.BlockName
                    };

                    if (!grouped.TryGetValue(key, out var item))
                    {
                        item = new ComponentListItem
                        {
                            ComponentName = key,
                            ModelHandle = m.HandleHex ?? "",
                            ObjectType = "Block",
                            BlockName = m.BlockName
                        };
                        grouped[key] = item;
                    }
                    item.Representations.Add(repr);
                }
            }

            if (layoutComponents != null)
            {
                foreach (var layout in layoutComponents)
                {
                    // A layout falls back to its own name when it has no component name, as in the
                    // flat list.
                    var key = layout.ComponentName ?? layout.Name;
                    var repr = new ComponentRepresentation
                    {
                        HandleHex = layout.HandleHex ?? "",
                        EntityType = "Layout",
                        LayoutName = layout.Name
                    };

                    // A layout that starts a new group gets only a PaperHandle, so its row has no
                    // ModelHandle for Select/Zoom.
                    if (!grouped.TryGetValue(key, out var item))
                    {
                        item = new ComponentListItem
                        {
                            ComponentName = key,
                            PaperHandle = layout.HandleHex ?? "",
                            ObjectType = "Layout",
                            LayoutName = layout.Name
                        };
                        grouped[key] = item;
                    }
                    item.Representations.Add(repr);
                }
            }

            // Group rows are sorted by name ignoring case, matching the flat list's order.
            return grouped.Values.OrderBy(c => c.ComponentName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Handles Select/Zoom button click → zooms to the specific entity by handle.
        /// </summary>
        private void BtnComponentListSelect_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds its row; rows without a ModelHandle, such as layouts, do
            // nothing, and a failed selection is reported in the list status.
            if (sender is Button btn && btn.Tag is ComponentListItem item)
            {
                if (string.IsNullOrEmpty(item.ModelHandle)) return;
                if (_xdataCad == null) return;
                if (!_xdataCad.SelectEntityByHandle(item.ModelHandle, out var err))
                {
                    AppendComponentListStatus($"Select failed: {err}", isError: true);
                }
            }
        }
    }
}
