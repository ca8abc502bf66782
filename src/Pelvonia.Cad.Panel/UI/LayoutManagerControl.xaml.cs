/*
 * Edits per-layout data of a CAD drawing through an IXDataCadBridge. A combo box and wrap-around
 * arrow buttons pick a layout. One grid lists the attributes of the layout's identification block,
 * and a second grid, whose columns are generated at load time, lists the layout's link blocks.
 * Initialize or RefreshData fills the layout and mapping lists, and selecting a layout loads the
 * identification block first, since its presence decides whether link blocks load at all. Cell
 * edits, pastes and cell clears end in ApplyChanges, which writes both grids to the drawing and
 * may rename the layout; the insert, delete, align and sort buttons first write pending edits the
 * same way, then call the bridge and reload the link grid. A window-message hook added on Loaded
 * and removed on Unloaded claims keyboard input for the control's window.
 */
using Pelvonia.Cad.Panel.Constants;
using Pelvonia.Cad.Panel.Interfaces;
using Pelvonia.Cad.Panel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Pelvonia.Cad.Panel.UI
{
    public partial class LayoutManagerControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Bridge to the drawing; null until Initialize sets it, so the methods that reach the
        /// drawing test it before use and return or report an error when it is missing.
        /// </summary>
        private IXDataCadBridge _xdataCad;
        /// <summary>
        /// Layouts behind the combo box; RefreshData and a rename replace the list, so an index
        /// into it is valid only until the next replacement.
        /// </summary>
        private List<CadLayoutInfo> _layouts = new List<CadLayoutInfo>();
        /// <summary>
        /// Identification block mappings as strings split on '@': "TB@NAME" names block TB and
        /// attribute NAME, and a two-part entry marks that attribute as the one that mirrors the
        /// layout name.
        /// </summary>
        private List<string> _componentNameBlockMappings = new List<string>();
        /// <summary>
        /// Link block mappings; their block names and their name, quantity and unit attribute tags
        /// drive header colour and weight, tooltips and every link-block bridge call.
        /// </summary>
        private List<TargetComponentBlockMapping> _linkBlockMappings = new List<TargetComponentBlockMapping>();
        /// <summary>
        /// Rows of the identification grid; the grid stays bound to this same instance, which is
        /// cleared and refilled in place on each load.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<IdentificationBlockAttribute> _identificationBlockAttributes = new System.Collections.ObjectModel.ObservableCollection<IdentificationBlockAttribute>();
        /// <summary>
        /// Rows of the link grid, refilled by LoadLinkBlocks and handed to the bridge as a list
        /// copy whenever pending edits are written.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<LinkBlockRow> _linkBlocks = new System.Collections.ObjectModel.ObservableCollection<LinkBlockRow>();
        /// <summary>
        /// Position of the shown layout in _layouts, or -1 when there is none; the arrow buttons
        /// step from this value.
        /// </summary>
        private int _currentLayoutIndex = -1;
        /// <summary>
        /// Set on the first successful subscription so SubscribeToCadEvents registers its callback
        /// once.
        /// </summary>
        private bool _isSubscribedToCadEvents;
        /// <summary>
        /// Set by LoadIdentificationBlockAttributes when the layout has an identification block and
        /// read by LoadLinkBlocks, so the two must load in that order.
        /// </summary>
        private bool _hasIdentificationBlock;
        /// <summary>
        /// Source and delegate are kept so RemoveHook receives the same delegate that AddHook got;
        /// the installed flag makes installation run once and the try count limits retries while no
        /// window exists.
        /// </summary>
        private System.Windows.Interop.HwndSource _hwndSource;
        private System.Windows.Interop.HwndSourceHook _keyboardHook;
        private bool _keyboardHookInstalled;
        private int _keyboardHookTryCount;
        /// <summary>
        /// Text the tooltip converter returns for a component name value that TryGetComponentName
        /// rejects.
        /// </summary>
        private const string TargetComponentInvalidTooltip = "Invalid component name.\n\nRules:\n- Must contain a non-empty component name.\n- You can use plain text (e.g., COMP-01).\n- Or start with '#' and the component name comes after '#' until the first space (e.g., #COMP-01 description).";
        /// <summary>
        /// A single shared converter instance serves the name columns of every generated link grid.
        /// </summary>
        private static readonly System.Windows.Data.IValueConverter TargetComponentToolTipConverter = new TargetComponentToolTipValueConverter();

        // Windows message constants for keyboard hook
        private const int WM_GETDLGCODE = 0x0087;
        /// <summary>
        /// These flags are OR-ed into the WM_GETDLGCODE reply, claiming characters, arrow keys,
        /// selection, Tab and all other keys for this window.
        /// </summary>
        private const int DLGC_WANTCHARS = 0x0080;
        private const int DLGC_WANTARROWS = 0x0001;
        private const int DLGC_HASSETSEL = 0x0008;
        private const int DLGC_WANTTAB = 0x0002;
        private const int DLGC_WANTALLKEYS = 0x0004;

        /// <summary>
        /// Layout currently shown; set by the combo selection handler and after a rename, and each
        /// save, insert, delete and align path stops with an error or returns when it is null.
        /// </summary>
        public CadLayoutInfo SelectedLayout { get; private set; }

        /// <summary>
        /// The hook needs a presentation source, which exists once the control sits in a window,
        /// hence installing on Loaded; Unloaded removes it and resets its state, so a later Loaded
        /// installs it again.
        /// </summary>
        public LayoutManagerControl()
        {
            InitializeComponent();
            Loaded += (s, e) => EnsureKeyboardHookInstalled();
            Unloaded += (s, e) => UninstallKeyboardHook();
        }

        /// <summary>
        /// Reads clipboard text with retries, as the read throws while another process holds the
        /// clipboard. The wait grows with each attempt: with the defaults it sleeps 50, 100, 150
        /// and 200 ms between five attempts and skips the sleep after the last one. COMException
        /// derives from ExternalException, so both catches cover the same family of failures. Null
        /// is returned only after every attempt failed, while an empty clipboard yields an empty
        /// string, and callers tell the two apart.
        /// </summary>
        private static string TryGetClipboardText(int maxRetries = 5, int delayMs = 50)
        {
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    return Clipboard.GetText();
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    if (i < maxRetries - 1)
                    {
                        System.Threading.Thread.Sleep(delayMs * (i + 1));
                    }
                    continue;
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    if (i < maxRetries - 1)
                    {
                        System.Threading.Thread.Sleep(delayMs * (i + 1));
                    }
                    continue;
                }
            }
            return null;
        }

        // Handle paste and delete for DataGrids
        private void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the preview phase so Ctrl+V and Delete reach this code before the grid
            // acts on them; both grids share the handler, and the sender picks the target.
            DataGrid grid = sender as DataGrid;
            if (grid == null) return;

            // Paste
            if ((Keyboard.Modifiers == ModifierKeys.Control) && e.Key == Key.V)
            {
                // Modifiers must equal Control exactly, so Ctrl+Shift+V does not paste here.
                PasteFromClipboard(grid);
                e.Handled = true;
            }
            // Delete (not while a cell's text is being edited)
            else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None && e.OriginalSource is not TextBox)
            {
                // When the key comes from a TextBox the cell is being edited, so Delete goes to
                // the editor and removes characters instead of clearing whole cells.
                DeleteSelectedCells(grid);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Blanks the values of every selected cell, then writes both grids to the drawing at once
        /// through ApplyChanges, so clearing cells changes the drawing with no separate save step.
        /// </summary>
        private void DeleteSelectedCells(DataGrid dataGrid)
        {
            if (dataGrid.SelectedCells.Count == 0) return;
            // In the identification grid only cells of column index 1, the value column, are
            // cleared; tag cells keep their text.
            if (dataGrid == DgIdentificationBlockAttributes)
            {
                foreach (var cellInfo in dataGrid.SelectedCells)
                {
                    var item = cellInfo.Item as IdentificationBlockAttribute;
                    if (item != null && dataGrid.Columns.IndexOf(cellInfo.Column) == 1)
                    {
                        item.Value = "";
                    }
                }
                DgIdentificationBlockAttributes.Items.Refresh();
            }
            else if (dataGrid == DgLinkBlocks)
            {
                foreach (var cellInfo in dataGrid.SelectedCells)
                {
                    var item = cellInfo.Item as LinkBlockRow;
                    if (item != null)
                    {
                        // Attribute columns carry their attribute tag in Tag; the insert and
                        // delete button columns have none and are skipped, as are tags missing
                        // from the row's dictionary.
                        string columnTag = (cellInfo.Column.GetValue(FrameworkElement.TagProperty)?.ToString() ?? "");
                        if (!string.IsNullOrEmpty(columnTag) && item.Attributes.ContainsKey(columnTag))
                        {
                            item.Attributes[columnTag] = "";
                            item.NotifyAttributeChanged(columnTag);
                        }
                    }
                }
                DgLinkBlocks.Items.Refresh();
            }
            ApplyChanges();
        }

        // Handle Ctrl+V paste command
        private void PasteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Routes the paste command to the grid holding keyboard focus; when neither has it the
            // event stays unhandled and normal paste goes on.
            if (DgIdentificationBlockAttributes.IsKeyboardFocusWithin)
            {
                PasteFromClipboard(DgIdentificationBlockAttributes);
                e.Handled = true;
            }
            else if (DgLinkBlocks.IsKeyboardFocusWithin)
            {
                PasteFromClipboard(DgLinkBlocks);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Pastes tab-separated lines starting at the first selected cell, then saves both grids.
        /// An exception from the paste helpers ends in a message box and skips ApplyChanges, so
        /// values written before it stay in the grid unsaved.
        /// </summary>
        private void PasteFromClipboard(DataGrid dataGrid)
        {
            try
            {
                var clipboardText = TryGetClipboardText();
                // Null means every clipboard read failed; empty text instead returns quietly on
                // the next check.
                if (clipboardText == null)
                {
                    MessageBox.Show("Could not access clipboard. Please try again.", "Clipboard Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (string.IsNullOrEmpty(clipboardText)) return;

                // Blank lines are blank cells; only the line break that ends the copied text adds no row
                var rows = clipboardText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                // "a\tb\r\nc\r\n" splits into "a\tb", "c" and "", and the trailing empty entry is
                // dropped, giving two rows; a lone "\n" gives one blank row.
                if (rows.Length > 1 && rows[^1].Length == 0) rows = rows[..^1];
                if (rows.Length == 0) return;

                if (dataGrid == DgIdentificationBlockAttributes)
                {
                    PasteIntoIdentificationBlockAttributes(rows);
                    // The link grid branch refreshes inside PasteIntoLinkBlocks, so this refresh
                    // is only needed for the identification grid.
                    DgIdentificationBlockAttributes.Items.Refresh();
                }
                else if (dataGrid == DgLinkBlocks)
                {
                    PasteIntoLinkBlocks(rows);
                }

                ApplyChanges();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Paste error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes one value per pasted line into the value column, starting at the first selected
        /// row, and does nothing when another column holds the first selected cell. With three rows
        /// and three lines pasted at row index 2, row 2 is updated and rows tagged Attribute4 and
        /// Attribute5 are appended, named by their one-based position.
        /// </summary>
        private void PasteIntoIdentificationBlockAttributes(string[] rows)
        {
            if (DgIdentificationBlockAttributes.SelectedCells.Count == 0) return;

            int startRow = DgIdentificationBlockAttributes.Items.IndexOf(DgIdentificationBlockAttributes.SelectedCells[0].Item);
            int startCol = DgIdentificationBlockAttributes.Columns.IndexOf(DgIdentificationBlockAttributes.SelectedCells[0].Column);

            // Only paste into the "Value" column (index 1)
            // Allow pasting into empty rows too - create them if needed
            if (startCol != 1) return;

            for (int r = 0; r < rows.Length; r++)
            {
                var columns = rows[r].Split('\t');
                // Only the first tab-separated field counts, trimmed, so pasting two spreadsheet
                // columns keeps the left one.
                var value = columns.Length > 0 ? columns[0].Trim() : "";

                // If the selected item is not found startRow is -1: the first line then matches
                // neither branch and is skipped, and later lines land from row 0 on.
                int targetRow = startRow + r;

                // If row exists, update it
                if (targetRow >= 0 && targetRow < _identificationBlockAttributes.Count)
                {
                    ((IdentificationBlockAttribute)DgIdentificationBlockAttributes.Items[targetRow]).Value = value; // rows as shown (sorted)
                }
                else if (targetRow >= _identificationBlockAttributes.Count)
                {
                    // Row doesn't exist - create new row
                    var newAttr = new IdentificationBlockAttribute
                    {
                        AttributeTag = $"Attribute{targetRow + 1}",
                        Value = value
                    };
                    // Each append raises the count, so the next line's index is compared against
                    // the grown collection and appends again.
                    _identificationBlockAttributes.Add(newAttr);
                }
            }
        }

        /// <summary>
        /// Pastes a block of lines and tab-separated fields into existing link rows, one line per
        /// row and one field per attribute column, counting only tagged columns so the button
        /// columns are stepped over. Lines past the last row are dropped, unlike the identification
        /// grid, which appends rows.
        /// </summary>
        private void PasteIntoLinkBlocks(string[] rows)
        {
            if (DgLinkBlocks.SelectedCells.Count == 0) return;
            if (_linkBlocks.Count == 0) return;

            int startRow = DgLinkBlocks.Items.IndexOf(DgLinkBlocks.SelectedCells[0].Item);
            int startCol = DgLinkBlocks.Columns.IndexOf(DgLinkBlocks.SelectedCells[0].Column);

            // Either index is -1 when the selected cell no longer belongs to the grid.
            if (startRow < 0 || startCol < 0) return;

            // Check if first is an attribute column
            string columnTag = DgLinkBlocks.SelectedCells[0].Column.GetValue(FrameworkElement.TagProperty)?.ToString() ?? "";
            if (string.IsNullOrEmpty(columnTag)) return; // Not an attribute column

            // Get all attribute columns in order
            List<int> attributeColumnIndices = new List<int>();
            // Collects attribute column positions so field offsets count tagged columns only;
            // columns A, B, C, +, X give positions 0, 1 and 2.
            for (int i = 0; i < DgLinkBlocks.Columns.Count; i++)
            {
                string tag = DgLinkBlocks.Columns[i].GetValue(FrameworkElement.TagProperty)?.ToString() ?? "";
                if (!string.IsNullOrEmpty(tag))
                {
                    attributeColumnIndices.Add(i);
                }
            }

            // Start position among attribute columns: starting at B, the line "x\ty\tz" puts x
            // into B and y into C, while z falls past the last attribute column and is dropped.
            int startAttrColIndex = attributeColumnIndices.IndexOf(startCol);
            if (startAttrColIndex < 0) return;

            // Paste data
            for (int r = 0; r < rows.Length; r++)
            {
                var columns = rows[r].Split('\t');
                int targetRow = startRow + r;

                // Skip rows beyond the existing ones
                if (targetRow < 0 || targetRow >= _linkBlocks.Count) continue;

                // The row is read from _linkBlocks at the same index the grid's Items gave for the
                // start cell.
                var linkBlock = _linkBlocks[targetRow];

                for (int c = 0; c < columns.Length; c++)
                {
                    int targetAttrIndex = startAttrColIndex + c;
                    if (targetAttrIndex < 0 || targetAttrIndex >= attributeColumnIndices.Count) continue;

                    int actualColIndex = attributeColumnIndices[targetAttrIndex];
                    string attrTag = DgLinkBlocks.Columns[actualColIndex].GetValue(FrameworkElement.TagProperty)?.ToString() ?? "";

                    if (!string.IsNullOrEmpty(attrTag))
                    {
                        // Fields are trimmed, and an empty field clears the attribute.
                        string value = columns[c].Trim();
                        linkBlock.Attributes[attrTag] = value;
                        linkBlock.NotifyAttributeChanged(attrTag);
                    }
                }
            }

            // Commit any pending edits before refreshing so pasted values are preserved
            DgLinkBlocks.CommitEdit(DataGridEditingUnit.Cell, true);
            DgLinkBlocks.CommitEdit(DataGridEditingUnit.Row, true);

            DgLinkBlocks.Items.Refresh();
            // Pasted values change the longest text per column, so the star weights are computed
            // again.
            RecalculateLinkBlockColumnWidths();
        }

        /// <summary>
        /// Adds the message hook once the control has a window. The attempt is queued at Render
        /// priority because PresentationSource is null until the visual is connected, and a null
        /// source or an exception queues another attempt through this method. The counter is tested
        /// before it increments, so calls made at counts 0 through 10 proceed, eleven in all, and
        /// later ones return; only UninstallKeyboardHook resets it.
        /// </summary>
        private void EnsureKeyboardHookInstalled()
        {
            // Idempotent: only install once
            if (_keyboardHookInstalled)
                return;

            if (_keyboardHookTryCount++ > 10)
                return; // Safety limit

            // Defer installation until the visual is connected
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Get the HwndSource for this window
                    var source = System.Windows.PresentationSource.FromVisual(this) as HwndSource;
                    
                    if (source == null)
                    {
                        // Try again later
                        EnsureKeyboardHookInstalled();
                        return;
                    }

                    _hwndSource = source;
                    // The delegate is stored so the same instance can later be passed to
                    // RemoveHook.
                    _keyboardHook = new System.Windows.Interop.HwndSourceHook(KeyboardHook);
                    _hwndSource.AddHook(_keyboardHook);
                    _keyboardHookInstalled = true;
                }
                catch
                {
                    // If hook fails, try again later
                    EnsureKeyboardHookInstalled();
                }
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Removes the hook, ignoring errors, and clears every hook field in finally so the next
        /// Loaded starts with a zero retry count.
        /// </summary>
        private void UninstallKeyboardHook()
        {
            try
            {
                if (_hwndSource != null && _keyboardHook != null)
                {
                    _hwndSource.RemoveHook(_keyboardHook);
                }
            }
            catch
            {
                // Ignore errors during cleanup
            }
            finally
            {
                _hwndSource = null;
                _keyboardHook = null;
                _keyboardHookInstalled = false;
                _keyboardHookTryCount = 0;
            }
        }

        /// <summary>
        /// Window procedure hook. For WM_GETDLGCODE it returns the combined DLGC flags and marks
        /// the message handled, so dialog-style key processing in the host leaves Tab, arrows,
        /// characters and other keys to this window and the grid editors receive them. Every other
        /// message returns zero with handled left false, so normal processing continues.
        /// </summary>
        private IntPtr KeyboardHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETDLGCODE)
            {
                handled = true;
                return new IntPtr(DLGC_WANTCHARS | DLGC_WANTARROWS | DLGC_HASSETSEL | DLGC_WANTTAB | DLGC_WANTALLKEYS);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Stores the bridge and lists, replacing null lists with empty ones. With layouts present
        /// it selects the drawing's active layout, or the first one when the active layout is not
        /// in the list, since -1 clamps to 0; a change of SelectedIndex raises
        /// CmbLayouts_SelectionChanged, which activates the layout and loads both grids.
        /// </summary>
        public void Initialize(IXDataCadBridge xdataCad, List<CadLayoutInfo> layouts, List<string> componentNameBlockMappings, List<TargetComponentBlockMapping> linkBlockMappings)
        {
            _xdataCad = xdataCad;
            _layouts = layouts ?? new List<CadLayoutInfo>();
            _componentNameBlockMappings = componentNameBlockMappings ?? new List<string>();
            _linkBlockMappings = linkBlockMappings ?? new List<TargetComponentBlockMapping>();

            CmbLayouts.ItemsSource = _layouts;
            
            if (_layouts.Count > 0)
            {
                _currentLayoutIndex = Math.Max(0, CurrentLayoutIndex());
                CmbLayouts.SelectedIndex = _currentLayoutIndex;
            }

            UpdateNavigationButtons();
        }

        /// <summary>
        /// Reloads layouts and mappings from the drawing and settings. Without a bridge or active
        /// document it empties both collections, removes the generated link columns and detaches
        /// the combo box, then returns.
        /// </summary>
        public void RefreshData()
        {
            if (_xdataCad == null || !_xdataCad.HasActiveDocument)
            {
                _layouts.Clear();
                CmbLayouts.ItemsSource = null;
                _identificationBlockAttributes.Clear();
                _linkBlocks.Clear();
                // Rebinding the emptied collections keeps each grid on the instance that later
                // loads refill.
                DgIdentificationBlockAttributes.ItemsSource = _identificationBlockAttributes;
                DgLinkBlocks.ItemsSource = _linkBlocks;
                DgLinkBlocks.Columns.Clear();
                return;
            }

            var layouts = _xdataCad.GetAllLayouts(out var scanError);
            _layouts = layouts?.ToList() ?? new List<CadLayoutInfo>();
            CmbLayouts.ItemsSource = _layouts;

            // Get mappings from settings
            var settings = PelvoniaConfParser.LoadPelvoniaConf(PelvoniaCadSettingsStore.GetCurrentRepositoryPath(), false);
            _componentNameBlockMappings = settings.ComponentNameBlockMappings;
            _linkBlockMappings = settings.TargetComponentMappings;
            // Mappings are loaded before SelectedIndex is set below, so the load the selection
            // triggers uses the fresh mappings.
            _currentLayoutIndex = CurrentLayoutIndex();

            if (_layouts.Count > 0)
            {
                // When the active layout is not found the index is -1, and the first layout is
                // shown instead.
                if (_currentLayoutIndex >= 0 && _currentLayoutIndex < _layouts.Count)
                {
                    CmbLayouts.SelectedIndex = _currentLayoutIndex;
                }
                else
                {
                    _currentLayoutIndex = 0;
                    CmbLayouts.SelectedIndex = 0;
                }
            }
            else
            {
                _currentLayoutIndex = -1;
            }

            UpdateNavigationButtons();
        }

        /// <summary>Index of the drawing's current layout in the list, or -1.</summary>
        private int CurrentLayoutIndex() =>
            _xdataCad != null && _xdataCad.GetCurrentActiveLayout(out var name, out _)
                ? _layouts.FindIndex(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase))
                : -1;

        /// <summary>
        /// Ignores a null selection. For a layout it records the index so the arrow buttons step
        /// from the shown layout, activates the layout in the drawing, then loads its grids.
        /// </summary>
        private void CmbLayouts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var layout = CmbLayouts.SelectedItem as CadLayoutInfo;
            if (layout != null)
            {
                _currentLayoutIndex = _layouts.IndexOf(layout);
                SelectedLayout = layout;
                
                // The activation error is discarded, and the grids load whether activation
                // succeeded or not.
                _xdataCad?.ActivateLayout(layout.Name, out var _);
                LoadLayoutData(layout.Name);
                UpdateNavigationButtons();
            }
        }

        /// <summary>
        /// The identification block must load first: LoadLinkBlocks reads the
        /// _hasIdentificationBlock flag set there, and reversing the calls would decide from the
        /// previous layout's flag.
        /// </summary>
        private void LoadLayoutData(string layoutName)
        {
            // Load identification block
            LoadIdentificationBlockAttributes(layoutName);
            
            // Load link blocks
            LoadLinkBlocks(layoutName);
        }

        /// <summary>
        /// Fills the identification grid. Missing bridge, blank name or no mappings show a
        /// configuration message; an empty attribute result shows the valid block names; a failed
        /// read shows an error; all three go through ShowNoIdentificationBlockMessage, which also
        /// hides the link area.
        /// </summary>
        private void LoadIdentificationBlockAttributes(string layoutName)
        {
            _identificationBlockAttributes.Clear();
            // Reset before any early return, so LoadLinkBlocks cannot see true left over from
            // another layout.
            _hasIdentificationBlock = false;

            if (_xdataCad == null || string.IsNullOrWhiteSpace(layoutName) || _componentNameBlockMappings.Count == 0)
            {
                ShowNoIdentificationBlockMessage("No identification block configuration found in pelvonia.conf.");
                DgIdentificationBlockAttributes.ItemsSource = _identificationBlockAttributes;
                return;
            }

            // The bridge fills attributes and field flags keyed by tag; a tag absent from
            // fieldFlags is treated as not a field.
            if (_xdataCad.GetLayoutIdentificationBlockAttributes(layoutName, _componentNameBlockMappings, out var attributes, out var fieldFlags, out var error))
            {
                // Check if identification block exists (attributes dictionary will be empty if block not found)
                if (attributes.Count == 0)
                {
                    var validBlocks = GetValidIdentificationBlockNames();
                    string message = $"No identification block for this layout.\nValid Id blocks: {validBlocks}";
                    ShowNoIdentificationBlockMessage(message);
                    DgIdentificationBlockAttributes.ItemsSource = _identificationBlockAttributes;
                    return;
                }

                _hasIdentificationBlock = true;
                ShowIdentificationBlockDataGrid();

                // Attribute tags from two-part mappings: "TB@NAME" gives NAME, while entries
                // without '@' or with several are ignored.
                var mappedAttributeTags = _componentNameBlockMappings
                    .Select(m => m.Split('@'))
                    .Where(parts => parts.Length == 2)
                    .Select(parts => parts[1].Trim())
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Mapped tags first, then the rest by tag: with NAME mapped, tags A, NAME and B
                // are listed as NAME, A, B.
                foreach (var attr in attributes.OrderBy(a => mappedAttributeTags.Contains(a.Key) ? 0 : 1).ThenBy(a => a.Key))
                {
                    bool isField = fieldFlags.TryGetValue(attr.Key, out var isFieldValue) && isFieldValue;
                    bool isMapped = mappedAttributeTags.Contains(attr.Key);

                    // A mapped attribute shows the layout name instead of its stored value; on
                    // save it is left out of the attribute write and its value drives a layout
                    // rename.
                    _identificationBlockAttributes.Add(new IdentificationBlockAttribute
                    {
                        AttributeTag = attr.Key,
                        Value = isMapped ? layoutName : attr.Value,
                        IsField = isField,
                        IsLayoutNameMapping = isMapped,
                        MappingTooltip = GetIdBlockAttributeMappingTooltip(attr.Key, isMapped)
                    });
                }
            }
            else
            {
                ShowNoIdentificationBlockMessage("Error reading identification block.");
            }

            DgIdentificationBlockAttributes.ItemsSource = _identificationBlockAttributes;
        }

        /// <summary>
        /// Also collapses the whole link area, so no link grid shows for a layout without an
        /// identification block.
        /// </summary>
        private void ShowNoIdentificationBlockMessage(string message)
        {
            TxtNoIdentificationBlock.Text = message;
            TxtNoIdentificationBlock.Visibility = Visibility.Visible;
            DgIdentificationBlockAttributes.Visibility = Visibility.Collapsed;
            GridLinkBlocks.Visibility = Visibility.Collapsed;
        }

        private void ShowIdentificationBlockDataGrid()
        {
            TxtNoIdentificationBlock.Visibility = Visibility.Collapsed;
            DgIdentificationBlockAttributes.Visibility = Visibility.Visible;
            GridLinkBlocks.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Block names for the not-found message: the text before '@' of each entry, including
        /// entries with no '@', deduplicated ignoring case with the first spelling kept.
        /// ["TB@NAME", "tb@NO", "OTHER"] gives "TB, OTHER"; an empty list gives "(none
        /// configured)".
        /// </summary>
        private string GetValidIdentificationBlockNames()
        {
            var mappedBlockNames = _componentNameBlockMappings
                .Select(m => m.Split('@'))
                .Where(parts => parts.Length >= 1)
                .Select(parts => parts[0].Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return mappedBlockNames.Count > 0 ? string.Join(", ", mappedBlockNames) : "(none configured)";
        }

        /// <summary>
        /// Tooltip text: the tag, a blank line, then each block whose two-part mapping names this
        /// tag, or an unmapped note. TrimEnd drops the line break the last AppendLine adds.
        /// </summary>
        private string GetIdBlockAttributeMappingTooltip(string attributeTag, bool isLayoutNameMapping)
        {
            var sb = new System.Text.StringBuilder();

            sb.AppendLine($"Attribute: {attributeTag}");
            sb.AppendLine();

            var mappedBlockNames = _componentNameBlockMappings
                .Select(m => m.Split('@'))
                .Where(parts => parts.Length == 2 && string.Equals(parts[1].Trim(), attributeTag, StringComparison.OrdinalIgnoreCase))
                .Select(parts => parts[0].Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (mappedBlockNames.Count == 0)
            {
                sb.AppendLine("Mapping: (unmapped attribute)");
            }
            else
            {
                sb.AppendLine("Mappings:");
                foreach (var blockName in mappedBlockNames)
                {
                    sb.AppendLine($"  Block: {blockName}");
                    sb.AppendLine("  Role: component_name (required)");
                }
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Same listing for link mappings, skipping blank block names and duplicates that differ
        /// only in case.
        /// </summary>
        private string GetValidLinkBlockNames()
        {
            var blockNames = _linkBlockMappings
                .Select(m => m.BlockName)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return blockNames.Count > 0 ? string.Join(", ", blockNames) : "(none configured)";
        }

        private void ShowNoLinkBlocksMessage(string message)
        {
            TxtNoLinkBlocks.Text = message;
            TxtNoLinkBlocks.Visibility = Visibility.Visible;
            DgLinkBlocks.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the grid and hides the message; also used when there is no identification block,
        /// in which case the surrounding link area is already collapsed.
        /// </summary>
        private void HideLinkBlocksMessage()
        {
            TxtNoLinkBlocks.Visibility = Visibility.Collapsed;
            DgLinkBlocks.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Rebuilds the link grid for one layout. Columns are removed and generated again on each
        /// call because the attribute set comes from the bridge's tag order for this layout. Cells
        /// bind to Attributes[tag] in each row's dictionary, and each attribute column keeps its
        /// tag in Tag, which paste, delete and width code use to tell attribute columns from the
        /// two button columns appended after them.
        /// </summary>
        private void LoadLinkBlocks(string layoutName)
        {
            _linkBlocks.Clear();
            DgLinkBlocks.Columns.Clear();

            // Without an identification block the grid stays empty and its surrounding area is
            // already collapsed.
            if (!_hasIdentificationBlock)
            {
                HideLinkBlocksMessage();
                DgLinkBlocks.ItemsSource = _linkBlocks;
                return;
            }

            if (_xdataCad == null || string.IsNullOrWhiteSpace(layoutName) || _linkBlockMappings.Count == 0)
            {
                ShowNoLinkBlocksMessage("No link block configuration found in pelvonia.conf.");
                DgLinkBlocks.ItemsSource = _linkBlocks;
                return;
            }

            if (_xdataCad.GetLayoutLinkBlocks(layoutName, _linkBlockMappings, out var links, out var tagOrder, out var error))
            {
                // A result with rows but no tag order counts as empty as well, since no columns
                // could be built.
                if (links == null || links.Count == 0 || tagOrder.Count == 0)
                {
                    var validBlockNames = GetValidLinkBlockNames();
                    string message = $"No link blocks for this layout.\nValid link blocks: {validBlockNames}";
                    ShowNoLinkBlocksMessage(message);
                    DgLinkBlocks.ItemsSource = _linkBlocks;
                    return;
                }

                HideLinkBlocksMessage();

                // Initial weights use the same calculation that RecalculateLinkBlockColumnWidths
                // applies later.
                var columnWeights = CalculateLinkBlockColumnWeights(tagOrder, links);
                // FindResource throws when a key cannot be found, so these three styles must be
                // defined within the control's resource lookup.
                var cellStyle = (Style)FindResource("UnifiedDataGridCellStyle");
                var editableStyle = (Style)FindResource("UnifiedDataGridTextBoxEditingStyle");
                var readOnlyStyle = (Style)FindResource("UnifiedDataGridTextBlockStyle");

                // Cell style for button columns - remove any border and cursor change
                var noCursorCellStyle = new Style(typeof(DataGridCell));
                noCursorCellStyle.Setters.Add(new Setter(Control.BackgroundProperty, ColorConstants.BackgroundDarkBrush));
                noCursorCellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
                // Making the button cells non-focusable keeps keyboard focus on the attribute
                // cells.
                noCursorCellStyle.Setters.Add(new Setter(UIElement.FocusableProperty, false));

                // Prepare name attribute tags for custom header
                var nameAttributeTags = new HashSet<string>(
                    _linkBlockMappings.Select(m => m.NameAttributeTag).Where(t => !string.IsNullOrWhiteSpace(t)),
                    StringComparer.OrdinalIgnoreCase);

                // One header style instance is shared by every attribute column of this load.
                var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
                headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, ColorConstants.BackgroundDarkBrush));
                headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, ColorConstants.ForegroundLightBrush));
                headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
                headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4,4,4,4)));
                headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
                headerStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));

                // Add attribute columns (weighted by content, with a 10% minimum for small columns)
                foreach (var tag in tagOrder)
                {
                    // Tags used as a mapping's name attribute get formatted text and a validity
                    // tooltip; other tags show plain text.
                    bool isNameColumn = nameAttributeTags.Contains(tag);

                    var headerElement = BuildLinkBlockHeader(tag, GetAttributeMappingTooltip(tag));

                    var column = new DataGridTemplateColumn
                    {
                        Header = headerElement,
                        HeaderStyle = headerStyle,
                        Width = new DataGridLength(columnWeights.TryGetValue(tag, out var colWeight) ? colWeight : 1, DataGridLengthUnitType.Star),
                        CellStyle = cellStyle,
                        ClipboardContentBinding = new System.Windows.Data.Binding($"Attributes[{tag}]")
                    };
                    // This tag is read back later to find attribute columns and the dictionary key
                    // each one edits.
                    column.SetValue(FrameworkElement.TagProperty, tag);
                    // Cell template: display text, or formatted text with invalid indicator for component_name
                    var displayTemplate = new DataTemplate();
                    var textFactory = new FrameworkElementFactory(typeof(TextBlock));
                    textFactory.SetValue(FrameworkElement.StyleProperty, readOnlyStyle);
                    if (isNameColumn)
                    {
                        // Name cells bind through TargetComponentTextHelper's attached property;
                        // the converter returns null for a valid name, so a tooltip appears only
                        // for an invalid value.
                        textFactory.SetBinding(TargetComponentTextHelper.FormattedTextProperty,
                            new System.Windows.Data.Binding($"Attributes[{tag}]"));
                        textFactory.SetBinding(FrameworkElement.ToolTipProperty,
                            new System.Windows.Data.Binding($"Attributes[{tag}]")
                            {
                                Converter = TargetComponentToolTipConverter
                            });
                    }
                    else
                    {
                        textFactory.SetBinding(TextBlock.TextProperty,
                            new System.Windows.Data.Binding($"Attributes[{tag}]"));
                    }
                    displayTemplate.VisualTree = textFactory;
                    column.CellTemplate = displayTemplate;
                    // Editing template: TextBox
                    var editTemplate = new DataTemplate();
                    var textBoxFactory = new FrameworkElementFactory(typeof(TextBox));
                    // Two-way binding updated on each keystroke writes into the row's dictionary
                    // while typing, so the value is in the row when the deferred save from
                    // CellEditEnding runs.
                    textBoxFactory.SetBinding(TextBox.TextProperty,
                        new System.Windows.Data.Binding($"Attributes[{tag}]")
                        {
                            Mode = System.Windows.Data.BindingMode.TwoWay,
                            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                        });
                    textBoxFactory.SetValue(FrameworkElement.StyleProperty, editableStyle);
                    editTemplate.VisualTree = textBoxFactory;
                    column.CellEditingTemplate = editTemplate;
                    DgLinkBlocks.Columns.Add(column);
                }

                // Insert column (+ button)
                var insertColumn = new DataGridTemplateColumn
                {
                    Header = "",
                    Width = new DataGridLength(28),
                    IsReadOnly = true,
                    CellStyle = noCursorCellStyle
                };
                // Insert button; its click handler finds the row from the button's DataContext,
                // which the cell takes from the row item.
                var insertTemplate = new DataTemplate();
                var insertButtonFactory = new FrameworkElementFactory(typeof(Button));
                insertButtonFactory.SetValue(ContentControl.ContentProperty, "+");
                insertButtonFactory.SetValue(FrameworkElement.WidthProperty, (double)20);
                insertButtonFactory.SetValue(FrameworkElement.HeightProperty, (double)20);
                insertButtonFactory.SetValue(Control.FontSizeProperty, (double)12);
                insertButtonFactory.SetValue(Control.FontWeightProperty, FontWeights.Bold);
                insertButtonFactory.SetValue(Control.ForegroundProperty, ColorConstants.ButtonGreenBrush);
                insertButtonFactory.SetValue(Control.BackgroundProperty, Brushes.Transparent);
                insertButtonFactory.SetValue(Control.BorderThicknessProperty, new Thickness(0));
                insertButtonFactory.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
                insertButtonFactory.SetValue(FrameworkElement.ToolTipProperty, "Insert row above and move rows above up");
                // Handlers added to the factory are attached to every button it creates, one per
                // row.
                insertButtonFactory.AddHandler(System.Windows.Controls.Button.ClickEvent, new RoutedEventHandler(InsertRow_Click));
                insertTemplate.VisualTree = insertButtonFactory;
                insertColumn.CellTemplate = insertTemplate;
                DgLinkBlocks.Columns.Add(insertColumn);

                // Delete column (X button)
                var deleteColumn = new DataGridTemplateColumn
                {
                    Header = "",
                    Width = new DataGridLength(28),
                    IsReadOnly = true,
                    CellStyle = noCursorCellStyle
                };
                // Delete button, built like the insert button but bound to DeleteRow_Click.
                var deleteTemplate = new DataTemplate();
                var deleteButtonFactory = new FrameworkElementFactory(typeof(Button));
                deleteButtonFactory.SetValue(ContentControl.ContentProperty, "X");
                deleteButtonFactory.SetValue(FrameworkElement.WidthProperty, (double)20);
                deleteButtonFactory.SetValue(FrameworkElement.HeightProperty, (double)20);
                deleteButtonFactory.SetValue(Control.FontSizeProperty, (double)10);
                deleteButtonFactory.SetValue(Control.FontWeightProperty, FontWeights.Bold);
                deleteButtonFactory.SetValue(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(255, 100, 100)));
                deleteButtonFactory.SetValue(Control.BackgroundProperty, Brushes.Transparent);
                deleteButtonFactory.SetValue(Control.BorderThicknessProperty, new Thickness(0));
                deleteButtonFactory.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
                deleteButtonFactory.SetValue(FrameworkElement.ToolTipProperty, "Delete row and move rows above down");
                deleteButtonFactory.AddHandler(System.Windows.Controls.Button.ClickEvent, new RoutedEventHandler(DeleteRow_Click));
                deleteTemplate.VisualTree = deleteButtonFactory;
                deleteColumn.CellTemplate = deleteTemplate;
                DgLinkBlocks.Columns.Add(deleteColumn);

                // Add rows
                foreach (var link in links.OrderByDescending(b => b.YPosition))
                {
                    // Rows are added by descending YPosition, so the block with the largest Y
                    // comes first in the grid.
                    _linkBlocks.Add(link);
                }
            }

            DgLinkBlocks.ItemsSource = _linkBlocks;

            // When the bridge call failed no columns exist and this returns at once; otherwise it
            // recomputes the same weights from the bound rows.
            RecalculateLinkBlockColumnWidths();
        }

        /// <summary>
        /// Builds a header: the sort buttons are docked right and added first, so under
        /// LastChildFill the tag text added last takes the remaining width. Mapped tags get a
        /// separate colour, name attributes are bold, and the tooltip covers the whole header.
        /// </summary>
        private FrameworkElement BuildLinkBlockHeader(string tag, string tooltip)
        {
            var mappingStatus = GetAttributeMappingStatus(tag);
            bool isMapped = mappingStatus.IsMapped;
            bool isNameAttribute = mappingStatus.IsNameAttribute;

            var panel = new DockPanel { LastChildFill = true, ToolTip = tooltip };

            // Sort buttons to the right of the attribute tag text
            var sortButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
            DockPanel.SetDock(sortButtons, Dock.Right);

            var sortAscendingButton = CreateHeaderSortButton("↑", $"Sort {tag} ascending", SortLinkBlocksAscending_Click, tag, new SolidColorBrush(Color.FromRgb(76, 175, 80)));
            var sortDescendingButton = CreateHeaderSortButton("↓", $"Sort {tag} descending", SortLinkBlocksDescending_Click, tag, new SolidColorBrush(Color.FromRgb(244, 67, 54)), new Thickness(1, 0, 0, 0));

            sortButtons.Children.Add(sortAscendingButton);
            sortButtons.Children.Add(sortDescendingButton);

            panel.Children.Add(sortButtons);

            var tagText = new TextBlock
            {
                Text = tag,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = isMapped
                    ? new SolidColorBrush(Color.FromRgb(186, 104, 200))
                    : ColorConstants.ForegroundLightBrush,
                FontWeight = isNameAttribute ? FontWeights.Bold : FontWeights.Normal
            };

            panel.Children.Add(tagText);

            return panel;
        }

        /// <summary>
        /// Reports whether any link mapping uses the tag as name, quantity or unit, and whether any
        /// uses it as name. The loop stops at the first name match, while a quantity or unit match
        /// sets IsMapped and keeps looking, so a tag that is a quantity in one mapping and the name
        /// in a later one reports both.
        /// </summary>
        private (bool IsMapped, bool IsNameAttribute) GetAttributeMappingStatus(string attributeTag)
        {
            bool isMapped = false;
            bool isNameAttribute = false;

            foreach (var mapping in _linkBlockMappings)
            {
                if (string.Equals(mapping.NameAttributeTag, attributeTag, StringComparison.OrdinalIgnoreCase))
                {
                    isMapped = true;
                    isNameAttribute = true;
                    break;
                }

                if (string.Equals(mapping.QuantityAttributeTag, attributeTag, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(mapping.UnitAttributeTag, attributeTag, StringComparison.OrdinalIgnoreCase))
                {
                    isMapped = true;
                }
            }

            return (isMapped, isNameAttribute);
        }

        /// <summary>
        /// Lists, for each mapping that uses the tag, the block and every role the tag has in it; a
        /// tag used as both name and quantity in one mapping gives "Role: component_name,
        /// quantity".
        /// </summary>
        private string GetAttributeMappingTooltip(string attributeTag)
        {
            var sb = new System.Text.StringBuilder();

            sb.AppendLine($"Attribute: {attributeTag}");
            sb.AppendLine();

            var mappings = _linkBlockMappings
                .Where(m => string.Equals(m.NameAttributeTag, attributeTag, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(m.QuantityAttributeTag, attributeTag, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(m.UnitAttributeTag, attributeTag, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (mappings.Count == 0)
            {
                sb.AppendLine("Mapping: (unmapped attribute)");
            }
            else
            {
                sb.AppendLine("Mappings:");
                foreach (var mapping in mappings)
                {
                    var roles = new List<string>();

                    if (string.Equals(mapping.NameAttributeTag, attributeTag, StringComparison.OrdinalIgnoreCase))
                        roles.Add("component_name");
                    if (string.Equals(mapping.QuantityAttributeTag, attributeTag, StringComparison.OrdinalIgnoreCase))
                        roles.Add("quantity");
                    if (string.Equals(mapping.UnitAttributeTag, attributeTag, StringComparison.OrdinalIgnoreCase))
                        roles.Add("unit");

                    sb.AppendLine($"  Block: {mapping.BlockName}");
                    sb.AppendLine($"  Role: {string.Join(", ", roles)}");
                }
            }

            return sb.ToString().TrimEnd();
        }


        /// <summary>
        /// The attribute tag rides in the button's Tag, from which the sort handlers read it back;
        /// the margin defaults to zero.
        /// </summary>
        private Button CreateHeaderSortButton(string content, string toolTip, RoutedEventHandler handler, string tag, System.Windows.Media.Brush foreground, Thickness? margin = null)
        {
            var button = new Button
            {
                Content = content,
                Width = 15,
                Height = 15,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(0),
                Margin = margin ?? new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = foreground,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = toolTip,
                Tag = tag,
                VerticalAlignment = VerticalAlignment.Center
            };
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Clicks from a button without a string Tag are ignored; the same holds for the descending
        /// handler.
        /// </summary>
        private void SortLinkBlocksAscending_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string tag)
            {
                AlignLinkBlocksByAttribute(tag, true);
            }
        }

        private void SortLinkBlocksDescending_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string tag)
            {
                AlignLinkBlocksByAttribute(tag, false);
            }
        }

        /// <summary>
        /// Tooltip converter for name cells: null, which shows no tooltip, when TryGetComponentName
        /// accepts the text, otherwise the rules text. ConvertBack returns Binding.DoNothing,
        /// leaving the source unchanged.
        /// </summary>
        private sealed class TargetComponentToolTipValueConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var text = value?.ToString() ?? "";

                if (TryGetComponentName(text, out _))
                {
                    return null;
                }

                return TargetComponentInvalidTooltip;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return System.Windows.Data.Binding.DoNothing;
            }
        }

        /// <summary>
        /// Extracts a component name. Plain text gives the whole trimmed text, spaces included: "
        /// my comp " gives "my comp". Text starting with '#' gives the part after it up to the
        /// first space: "#COMP-01 description" gives "COMP-01". "#", "# x" and blank text fail with
        /// an empty name. Only a space ends the name, so a tab stays inside it.
        /// </summary>
        private static bool TryGetComponentName(string text, out string name)
        {
            name = "";
            if (string.IsNullOrWhiteSpace(text)) return false;

            var trimmed = text.Trim();

            if (!trimmed.StartsWith("#", StringComparison.Ordinal))
            {
                name = trimmed;
                return !string.IsNullOrWhiteSpace(name);
            }

            var afterHash = trimmed.Substring(1);
            var spaceIdx = afterHash.IndexOf(' ');
            name = spaceIdx >= 0 ? afterHash.Substring(0, spaceIdx) : afterHash;
            return !string.IsNullOrWhiteSpace(name);
        }

        /// <summary>
        /// Turns content length into star weights. Each tag's weight is its longest value across
        /// the rows, at least 1, then scaled to percent of the total; columns under 10 are raised
        /// to 10 and the difference is taken from the others in proportion to their size. Lengths
        /// 1, 1 and 18 give 5, 5 and 90, then 10, 10 and 80. Blank tags are skipped, and tags
        /// differing only in case share one entry.
        /// </summary>
        private Dictionary<string, double> CalculateLinkBlockColumnWeights(IEnumerable<string> attributeTags, IEnumerable<LinkBlockRow> linkBlocks)
        {
            var maxLengths = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            foreach (var tag in attributeTags)
            {
                if (string.IsNullOrWhiteSpace(tag)) continue;

                int maxLength = 0;
                foreach (var linkBlock in linkBlocks)
                {
                    if (linkBlock.Attributes != null && linkBlock.Attributes.TryGetValue(tag, out var value))
                    {
                        maxLength = Math.Max(maxLength, value?.Length ?? 0);
                    }
                }

                maxLengths[tag] = Math.Max(maxLength, 1);
            }

            // Each counted tag contributes at least 1, so the total is zero only when no tag was
            // counted; the dictionary is then empty and returned as is.
            double totalLength = maxLengths.Values.Sum();
            if (totalLength <= 0)
            {
                foreach (var key in maxLengths.Keys.ToList())
                {
                    maxLengths[key] = 1;
                }
                totalLength = maxLengths.Values.Sum();
            }

            foreach (var key in maxLengths.Keys.ToList())
            {
                maxLengths[key] = (maxLengths[key] / totalLength) * 100.0;
            }

            // Raise columns below 10% to 10%, taking the excess from larger columns proportionally
            var belowMinimum = maxLengths.Where(w => w.Value < 10.0).ToList();
            double excessToDistribute = belowMinimum.Sum(w => 10.0 - w.Value);

            var remaining = maxLengths.Where(w => w.Value >= 10.0).ToList();
            double remainingTotal = remaining.Sum(w => w.Value);

            // The adjustment is skipped when no column is at 10 or above or those columns cannot
            // cover the difference: eleven equal columns of about 9.09 each keep their weights.
            if (excessToDistribute > 0 && remainingTotal > excessToDistribute && remaining.Count > 0)
            {
                foreach (var w in belowMinimum)
                    maxLengths[w.Key] = 10.0;

                foreach (var w in remaining)
                {
                    double share = (w.Value / remainingTotal) * excessToDistribute;
                    maxLengths[w.Key] = w.Value - share;
                }
            }

            return maxLengths;
        }

        /// <summary>
        /// Reapplies star weights to attribute columns; the button columns keep their fixed width
        /// of 28, and nothing happens before columns exist.
        /// </summary>
        private void RecalculateLinkBlockColumnWidths()
        {
            if (DgLinkBlocks.Columns.Count == 0) return;

            var attributeTags = DgLinkBlocks.Columns
                .Select(c => c.GetValue(FrameworkElement.TagProperty)?.ToString() ?? "")
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .ToList();

            var columnWeights = CalculateLinkBlockColumnWeights(attributeTags, _linkBlocks);

            foreach (var column in DgLinkBlocks.Columns)
            {
                string tag = column.GetValue(FrameworkElement.TagProperty)?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(tag)) continue;
                // Only positive weights are applied, and a tag missing from the result keeps its
                // current width.
                if (!columnWeights.TryGetValue(tag, out var weight) || weight <= 0) continue;

                column.Width = new DataGridLength(weight, DataGridLengthUnitType.Star);
            }
        }

        /// <summary>
        /// Steps back with wrap: with three layouts, index 0 or -1 moves to 2. Setting
        /// SelectedIndex runs the selection handler, which activates and loads the layout.
        /// </summary>
        private void BtnPreviousLayout_Click(object sender, RoutedEventArgs e)
        {
            if (_layouts.Count == 0) return;
            _currentLayoutIndex = _currentLayoutIndex <= 0 ? _layouts.Count - 1 : _currentLayoutIndex - 1;
            CmbLayouts.SelectedIndex = _currentLayoutIndex;
        }

        /// <summary>
        /// Steps forward with wrap: index 2 of three moves to 0.
        /// </summary>
        private void BtnNextLayout_Click(object sender, RoutedEventArgs e)
        {
            if (_layouts.Count == 0) return;
            _currentLayoutIndex = _currentLayoutIndex >= _layouts.Count - 1 ? 0 : _currentLayoutIndex + 1;
            CmbLayouts.SelectedIndex = _currentLayoutIndex;
        }

        /// <summary>
        /// Both buttons switch on whenever any layout exists, since wrapping leaves no end to
        /// disable.
        /// </summary>
        private void UpdateNavigationButtons()
        {
            BtnPreviousLayout.IsEnabled = _layouts.Count > 0;
            BtnNextLayout.IsEnabled = _layouts.Count > 0;
        }

        /// <summary>
        /// Deletes the clicked row's block. Pending edits of both grids are written first, which
        /// may rename the layout and update layoutName, so the later bridge calls use the current
        /// name; any write failure stops before deletion. The bridge then supplies a block height
        /// that is passed to DeleteBlockAndMoveAboveDown, and the link grid is reloaded from the
        /// drawing.
        /// </summary>
        private void DeleteRow_Click(object sender, RoutedEventArgs e)
        {
            if (_xdataCad == null || SelectedLayout == null)
            {
                MessageBox.Show("No layout selected or CAD not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var button = sender as Button;
            // The button's DataContext is the row item inherited by its cell, which carries the
            // block handle.
            var linkBlock = button?.DataContext as LinkBlockRow;

            if (linkBlock == null || string.IsNullOrWhiteSpace(linkBlock.BlockHandle))
            {
                MessageBox.Show("Could not identify the block to delete.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var layoutName = SelectedLayout.Name;
            var errors = new List<string>();
            // layoutName is passed as both arguments; the first is a copy, so the method compares
            // against the old name while updating the caller's variable on rename.
            var attributes = ApplyIdentificationBlockAttributesWithComponentNameHandling(layoutName, ref layoutName, errors);

            if (attributes != null && attributes.Count > 0)
            {
                // A failed write counts as an error only when the bridge also returns message
                // text; a false with a blank message is passed over.
                if (!_xdataCad.SetLayoutIdentificationBlockAttributes(layoutName, _componentNameBlockMappings, attributes, out var idErr)
                    && !string.IsNullOrWhiteSpace(idErr))
                {
                    errors.Add($"Title block: {idErr}");
                }
            }

            // Link rows are written even after an identification error, so both errors can be
            // reported together.
            if (!_xdataCad.SetLayoutLinkBlocks(layoutName, _linkBlockMappings, _linkBlocks.ToList(), out var linksError)
                && !string.IsNullOrWhiteSpace(linksError))
            {
                errors.Add($"Link blocks: {linksError}");
            }

            if (errors.Count > 0)
            {
                MessageBox.Show($"Could not apply pending changes before delete:\n\n{string.Join("\n", errors)}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!_xdataCad.GetLinkBlockMinBBoxHeight(layoutName, _linkBlockMappings, out var blockHeight, out var heightError))
            {
                MessageBox.Show($"Could not calculate block height: {heightError}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!_xdataCad.DeleteBlockAndMoveAboveDown(linkBlock.BlockHandle, layoutName, _linkBlockMappings, blockHeight, out var deleteError))
            {
                MessageBox.Show($"Could not delete block: {deleteError}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Only the link grid is reloaded; identification rows keep their values as edited.
            LoadLinkBlocks(layoutName);
        }

        /// <summary>
        /// Follows the same steps as DeleteRow_Click, ending in InsertBlockAndMoveAboveUp for the
        /// clicked row's block; the handle it returns is discarded and the link grid is reloaded
        /// from the drawing instead.
        /// </summary>
        private void InsertRow_Click(object sender, RoutedEventArgs e)
        {
            if (_xdataCad == null || SelectedLayout == null)
            {
                MessageBox.Show("No layout selected or CAD not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var button = sender as Button;
            var linkBlock = button?.DataContext as LinkBlockRow;

            if (linkBlock == null || string.IsNullOrWhiteSpace(linkBlock.BlockHandle))
            {
                MessageBox.Show("Could not identify the block to copy.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var layoutName = SelectedLayout.Name;
            var errors = new List<string>();
            var attributes = ApplyIdentificationBlockAttributesWithComponentNameHandling(layoutName, ref layoutName, errors);

            if (attributes != null && attributes.Count > 0)
            {
                if (!_xdataCad.SetLayoutIdentificationBlockAttributes(layoutName, _componentNameBlockMappings, attributes, out var idErr)
                    && !string.IsNullOrWhiteSpace(idErr))
                {
                    errors.Add($"Title block: {idErr}");
                }
            }

            if (!_xdataCad.SetLayoutLinkBlocks(layoutName, _linkBlockMappings, _linkBlocks.ToList(), out var linksError)
                && !string.IsNullOrWhiteSpace(linksError))
            {
                errors.Add($"Link blocks: {linksError}");
            }

            if (errors.Count > 0)
            {
                MessageBox.Show($"Could not apply pending changes before insert:\n\n{string.Join("\n", errors)}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!_xdataCad.GetLinkBlockMinBBoxHeight(layoutName, _linkBlockMappings, out var blockHeight, out var heightError))
            {
                MessageBox.Show($"Could not calculate block height: {heightError}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!_xdataCad.InsertBlockAndMoveAboveUp(linkBlock.BlockHandle, layoutName, _linkBlockMappings, blockHeight, out var _, out var insertError))
            {
                MessageBox.Show($"Could not insert block: {insertError}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            LoadLinkBlocks(layoutName);
        }

        /// <summary>
        /// Writes pending edits, then asks the bridge to align the layout's link blocks from the
        /// bottom right, and reloads the grid so it matches the drawing.
        /// </summary>
        private void BtnAlignLinkBlocks_Click(object sender, RoutedEventArgs e)
        {
            if (_xdataCad == null || SelectedLayout == null)
            {
                System.Windows.MessageBox.Show("No layout selected or CAD not available.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            var layoutName = SelectedLayout.Name;
            // A rename during the write updates layoutName through ref before the align call uses
            // it.
            if (!TryApplyPendingLinkBlockChanges(ref layoutName, out var preSaveErrors))
            {
                System.Windows.MessageBox.Show(
                    $"Could not apply pending changes before aligning:\n\n{preSaveErrors}",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return;
            }

            if (!_xdataCad.AlignLinkBlocksFromBottomRight(layoutName, _linkBlockMappings, out var error))
            {
                System.Windows.MessageBox.Show($"Could not align link blocks: {error}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            LoadLinkBlocks(layoutName);
        }

        /// <summary>
        /// Writes pending edits, orders the rows by one attribute and passes their handles in that
        /// order to the bridge. Writing first lets the drawing and the sort keys hold the same
        /// values. Ties fall back to YPosition in the same direction, and rows without a handle are
        /// left out.
        /// </summary>
        private void AlignLinkBlocksByAttribute(string attributeTag, bool ascending)
        {
            if (_xdataCad == null || SelectedLayout == null)
            {
                System.Windows.MessageBox.Show("No layout selected or CAD not available.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            var layoutName = SelectedLayout.Name;
            if (!TryApplyPendingLinkBlockChanges(ref layoutName, out var preSaveErrors))
            {
                System.Windows.MessageBox.Show(
                    $"Could not apply pending changes before aligning:\n\n{preSaveErrors}",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return;
            }

            // Keys compare ordinally ignoring case, so numbers sort as text: "10" comes before
            // "9".
            var orderedHandles = (ascending
                    ? _linkBlocks.OrderBy(r => GetSortableAttributeValue(r, attributeTag), StringComparer.OrdinalIgnoreCase).ThenBy(r => r.YPosition)
                    : _linkBlocks.OrderByDescending(r => GetSortableAttributeValue(r, attributeTag), StringComparer.OrdinalIgnoreCase).ThenByDescending(r => r.YPosition))
                .Select(r => r.BlockHandle)
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .ToList();

            if (!_xdataCad.AlignLinkBlocksByHandles(layoutName, _linkBlockMappings, orderedHandles, out var error))
            {
                System.Windows.MessageBox.Show($"Could not align link blocks: {error}", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            LoadLinkBlocks(layoutName);
        }

        /// <summary>
        /// Sort key of a row, applied to any column, not only name columns: a value starting with
        /// '#' reduces to the name after it, so "#P-3 pump" sorts as "P-3". Values the extraction
        /// rejects sort as their trimmed text, and a missing attribute sorts as empty, which comes
        /// first ascending.
        /// </summary>
        private static string GetSortableAttributeValue(LinkBlockRow row, string tag)
        {
            if (row.Attributes != null && row.Attributes.TryGetValue(tag, out var raw))
            {
                if (TryGetComponentName(raw ?? "", out var name)) return name;
                return raw?.Trim() ?? "";
            }

            return "";
        }

        /// <summary>
        /// Writes identification attributes and link rows to the drawing and joins any failures
        /// into one message separated by newlines; layoutName changes when the layout-name
        /// attribute caused a rename.
        /// </summary>
        private bool TryApplyPendingLinkBlockChanges(ref string layoutName, out string errorMessage)
        {
            var errors = new List<string>();
            var attributes = ApplyIdentificationBlockAttributesWithComponentNameHandling(layoutName, ref layoutName, errors);

            if (attributes != null && attributes.Count > 0)
            {
                if (!_xdataCad.SetLayoutIdentificationBlockAttributes(layoutName, _componentNameBlockMappings, attributes, out var idErr)
                    && !string.IsNullOrWhiteSpace(idErr))
                {
                    errors.Add($"Title block: {idErr}");
                }
            }

            if (!_xdataCad.SetLayoutLinkBlocks(layoutName, _linkBlockMappings, _linkBlocks.ToList(), out var linksError)
                && !string.IsNullOrWhiteSpace(linksError))
            {
                errors.Add($"Link blocks: {linksError}");
            }

            if (errors.Count > 0)
            {
                errorMessage = string.Join("\n", errors);
                return false;
            }

            errorMessage = "";
            return true;
        }

        /// <summary>
        /// Builds the attribute dictionary to write and handles renaming. Layout-name rows are left
        /// out; the first such row's trimmed value, when non-empty and different from the current
        /// name ignoring case, renames the layout through the bridge, after which the list is
        /// reloaded and reselected and layoutName gets the new name. Tags of the written rows must
        /// be distinct, because ToDictionary throws on a repeated key.
        /// </summary>
        private Dictionary<string, string> ApplyIdentificationBlockAttributesWithComponentNameHandling(string currentLayoutName, ref string layoutName, List<string> errors)
        {
            // Ordinary attributes only; the layout name mapping is handled separately
            var attributes = _identificationBlockAttributes
                .Where(a => !a.IsLayoutNameMapping)
                .ToDictionary(a => a.AttributeTag, a => a.Value);

            // Handle component_name layout renaming if it's in the attributes
            var componentNameAttr = _identificationBlockAttributes.FirstOrDefault(a => a.IsLayoutNameMapping);
            if (componentNameAttr != null)
            {
                // Trimming before the comparison means added spaces alone never rename the layout.
                string newLayoutName = componentNameAttr.Value?.Trim() ?? "";

                // If component_name has changed, handle rename
                if (!string.IsNullOrEmpty(newLayoutName) && !string.Equals(newLayoutName, currentLayoutName, StringComparison.OrdinalIgnoreCase))
                {
                    if (_xdataCad == null)
                    {
                        errors.Add("CAD bridge not available.");
                        return null; // Return null to indicate error
                    }

                    // Rename the layout in CAD via bridge
                    if (!_xdataCad.RenameLayout(currentLayoutName, newLayoutName, out var renameError))
                    {
                        // Null tells callers to skip the identification write, and the error names
                        // both layout names.
                        errors.Add($"Failed to rename layout from '{currentLayoutName}' to '{newLayoutName}': {renameError ?? "Unknown error"}");
                        return null; // Return null to indicate error
                    }

                    // Refresh layouts list
                    var allLayouts = _xdataCad.GetAllLayouts(out var _);
                    // A null result keeps the current list, and the lookup below may then find no
                    // layout by the new name.
                    if (allLayouts != null)
                    {
                        _layouts = allLayouts.ToList();
                        CmbLayouts.ItemsSource = _layouts;
                    }

                    // Find and select the renamed layout
                    var renamedLayout = _layouts.FirstOrDefault(l => string.Equals(l.Name, newLayoutName, StringComparison.OrdinalIgnoreCase));
                    if (renamedLayout != null)
                    {
                        SelectedLayout = renamedLayout;
                        _currentLayoutIndex = _layouts.IndexOf(renamedLayout);
                        // A change of SelectedIndex raises CmbLayouts_SelectionChanged, which
                        // activates the layout and reloads both grids.
                        CmbLayouts.SelectedIndex = _currentLayoutIndex;
                    }

                    // Update the layout name in the caller to use the new name
                    layoutName = newLayoutName;
                }
            }

            return attributes;
        }

        /// <summary>
        /// Writes both grids for the selected layout. Failures are gathered and shown together as a
        /// warning, after which nothing reloads; when a rename changed the name, both grids load
        /// again under it.
        /// </summary>
        private void ApplyChanges()
        {
            if (_xdataCad == null || SelectedLayout == null) return;

            var layoutName = SelectedLayout.Name;
            var errors = new System.Collections.Generic.List<string>();
            // Kept to detect whether the write renamed the layout.
            var originalLayoutName = layoutName;

            var attributes = ApplyIdentificationBlockAttributesWithComponentNameHandling(layoutName, ref layoutName, errors);
            if (attributes != null && attributes.Count > 0)
            {
                if (!_xdataCad.SetLayoutIdentificationBlockAttributes(layoutName, _componentNameBlockMappings, attributes, out var idErr)
                    && !string.IsNullOrWhiteSpace(idErr))
                {
                    errors.Add($"Title block: {idErr}");
                }
            }

            if (!_xdataCad.SetLayoutLinkBlocks(layoutName, _linkBlockMappings, _linkBlocks.ToList(), out var linksError)
                && !string.IsNullOrWhiteSpace(linksError))
            {
                errors.Add($"Link blocks: {linksError}");
            }

            if (errors.Count > 0)
            {
                System.Windows.MessageBox.Show($"Some changes could not be saved:\n\n{string.Join("\n", errors)}",
                    "Warning", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Refresh if layout was renamed to keep the UI in sync
            if (!string.Equals(layoutName, originalLayoutName, StringComparison.OrdinalIgnoreCase))
            {
                LoadLayoutData(layoutName);
            }
        }

        // Save on cell edit
        private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Save after the edit completes, deferred to Background priority
            if (e.EditAction == DataGridEditAction.Commit)
            {
                // CellEditEnding fires before the edited value is committed to the row, so the
                // save is queued at Background priority to run after the commit. For the link
                // grid, width recalculation is queued at ContextIdle, a lower priority, so it runs
                // after that save.
                Dispatcher.BeginInvoke(new Action(() => ApplyChanges()),
                    System.Windows.Threading.DispatcherPriority.Background);

                // Recalculate column widths after the edit
                if (sender == DgLinkBlocks)
                    Dispatcher.BeginInvoke(new Action(() => RecalculateLinkBlockColumnWidths()),
                        System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// Registers one callback for layout changes from the bridge. Before Initialize supplies a
        /// bridge it returns without setting the flag, so a later call can still subscribe. The
        /// callback queues RefreshData on the control's Dispatcher, so the refresh runs on the UI
        /// thread whichever thread raises it.
        /// </summary>
        public void SubscribeToCadEvents()
        {
            if (_xdataCad == null || _isSubscribedToCadEvents) return;
            _isSubscribedToCadEvents = true;
            _xdataCad.SubscribeToLayoutChanges(() => Dispatcher.BeginInvoke(new Action(() => RefreshData())));
        }
    }
}
