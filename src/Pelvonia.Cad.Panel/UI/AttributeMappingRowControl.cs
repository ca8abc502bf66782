using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pelvonia.Cad.Panel.Constants;

namespace Pelvonia.Cad.Panel.UI
{
    /// <summary>
    /// A single row in the Attribute Match panel representing one block's attribute dropdown.
    /// Contains a block tag label on the left, an arrow in the middle, and a dropdown (ComboBox)
    /// on the right with all available config attributes.
    /// When a selection changes, the previously chosen value becomes available to other rows
    /// and the newly chosen value is removed from other rows.
    /// </summary>
    internal class AttributeMappingRowControl
    {
        public string BlockTag { get; }
        public Grid Container { get; }

        private readonly ComboBox _configComboBox;
        /// <summary>
        /// Shared list of all rows, this one included. Each row edits the other rows' dropdowns so
        /// that no attribute is offered twice.
        /// </summary>
        private readonly List<AttributeMappingRowControl> _allRows;
        private readonly List<string> _allConfigAttributes;
        /// <summary>
        /// "(none)" means unmapped. It is never handed between rows, and it is what a row reports
        /// before its dropdown has items.
        /// </summary>
        private string _previousSelection = "(none)";
        private readonly HashSet<string> _mandatoryAttributes;

        /// <summary>
        /// With no comboBoxStyle, the manual styling below is used.
        /// </summary>
        public AttributeMappingRowControl(string blockTag, List<string> allConfigAttributes, List<AttributeMappingRowControl> allRows, HashSet<string> mandatoryAttributes, Style comboBoxStyle = null)
        {
            BlockTag = blockTag;
            _allConfigAttributes = allConfigAttributes;
            _allRows = allRows;
            _mandatoryAttributes = mandatoryAttributes;

            Container = new Grid
            {
                Margin = new Thickness(0, 0, 0, 6)
            };

            // Define columns: Block tag (flex), Arrow (fixed), Config attr dropdown (flex)
            Container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Fixed 30 px for the arrow; the tag and dropdown share the rest equally.
            Container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30, GridUnitType.Pixel) });
            Container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Block tag text
            var blockTagLabel = new TextBlock
            {
                Text = blockTag,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Background = ColorConstants.BackgroundDarkBrush,
                Padding = new Thickness(6, 3, 6, 3)
            };
            Grid.SetColumn(blockTagLabel, 0);
            Container.Children.Add(blockTagLabel);

            // Arrow label
            var arrowLabel = new TextBlock
            {
                Text = "→",
                Foreground = ColorConstants.ForegroundLightBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 14
            };
            Grid.SetColumn(arrowLabel, 1);
            Container.Children.Add(arrowLabel);

            // Config attributes dropdown
            _configComboBox = new ComboBox
            {
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 2, 0, 2)
            };
            
            // Apply the given style if one was provided
            if (comboBoxStyle is not null)
            {
                _configComboBox.Style = comboBoxStyle;
            }
            else
            {
                // Manual styling if style is not available
                _configComboBox.Background = new SolidColorBrush(Color.FromRgb(90, 95, 101));
                _configComboBox.Foreground = Brushes.Black;
                _configComboBox.BorderThickness = new Thickness(0);
                _configComboBox.BorderBrush = Brushes.Transparent;
                _configComboBox.Padding = new Thickness(6, 0, 6, 0);
                // Items are TextBlocks, so typed text is matched against their Text property.
                _configComboBox.IsEditable = true;
                TextSearch.SetTextPath(_configComboBox, "Text");
            }
            
            // Attached last, so the SelectedIndex set in InitializeDropdown reaches this handler.
            _configComboBox.SelectionChanged += OnSelectionChanged;
            Grid.SetColumn(_configComboBox, 2);
            Container.Children.Add(_configComboBox);
        }

        /// <summary>
        /// Initializes the dropdown list with all available config attributes except those already taken by other rows.
        /// </summary>
        public void InitializeDropdown()
        {
            // Get all currently selected config attributes from other rows
            var takenAttributes = _allRows
                .Where(r => r != this)
                .Select(r => r.GetSelectedConfigAttribute())
                .Where(a => a != "(none)")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Clear and populate the dropdown
            _configComboBox.Items.Clear();
            
            // Add "(none)" option with regular font
            _configComboBox.Items.Add(CreateComboBoxItem("(none)", false));

            // Add available config attributes with mandatory ones in bold
            foreach (var attr in _allConfigAttributes)
            {
                // Skip if this attribute is taken by another row
                if (!takenAttributes.Contains(attr))
                {
                    // Mandatory attributes are shown in bold; order follows the config list.
                    bool isMandatory = _mandatoryAttributes.Contains(attr);
                    _configComboBox.Items.Add(CreateComboBoxItem(attr, isMandatory));
                }
            }

            // Every (re)initialization starts the row unmapped.
            _configComboBox.SelectedIndex = 0;
            // Kept in step with the selection so that the next change frees the right value in
            // other rows.
            _previousSelection = "(none)";
        }

        /// <summary>
        /// Creates a TextBlock item with proper styling for combo box items.
        /// </summary>
        private TextBlock CreateComboBoxItem(string text, bool isMandatory)
        {
            return new TextBlock
            {
                Text = text,
                FontWeight = isMandatory ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal
            };
        }
        
        /// <summary>
        /// Gets the text from a combo box item (handles both string and TextBlock items).
        /// </summary>
        private string GetItemText(object? item)
        {
            if (item is TextBlock tb)
                return tb.Text ?? "(none)";
            return item?.ToString() ?? "(none)";
        }

        /// <summary>
        /// Event handler for when the config attribute selection changes.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Exact-case comparison. Nothing is passed on when the text is unchanged.
            var newSelection = GetItemText(_configComboBox.SelectedItem);

            // If the selection hasn't actually changed, do nothing
            if (newSelection == _previousSelection)
                return;

            // Update all other rows: add the previously selected to their dropdowns, remove the newly selected
            foreach (var row in _allRows)
            {
                if (row != this)
                {
                    // Switching A to B makes A selectable in every other row and hides B there.
                    row.UpdateAvailableOptions(_previousSelection, newSelection);
                }
            }

            // Updated only after the other rows are told, since they need the old value.
            _previousSelection = newSelection;
        }

        /// <summary>
        /// Updates the available options in this row's dropdown:
        /// - Adds the previously selected attribute back as an option (if it was real, not "(none)")
        /// - Removes the newly selected attribute from the options
        /// </summary>
        public void UpdateAvailableOptions(string freedAttribute, string takenAttribute)
        {
            // Read before any edit; a row never removes the item it currently shows.
            var currentSelection = GetItemText(_configComboBox.SelectedItem);

            // Add freed attribute back if it was a real selection and not already in the list
            if (!string.IsNullOrEmpty(freedAttribute) && freedAttribute != "(none)" && 
                _allConfigAttributes.Contains(freedAttribute) && !ItemExistsInComboBox(freedAttribute))
            {
                // Insert at appropriate position (after "(none)" option)
                int insertIndex = 1;
                // The freed attribute goes after "(none)" at its config-list position, counting
                // only earlier attributes still listed. Example: config [A, B, C], items [(none),
                // C]; freeing B gives [(none), B, C].
                foreach (var attr in _allConfigAttributes)
                {
                    if (attr == freedAttribute)
                    {
                        bool isMandatory = _mandatoryAttributes.Contains(freedAttribute);
                        _configComboBox.Items.Insert(insertIndex, CreateComboBoxItem(freedAttribute, isMandatory));
                        break;
                    }
                    // Count items that appear before this position
                    if (ItemExistsInComboBox(attr))
                        insertIndex++;
                }
            }

            // Remove taken attribute if it's not the current selection
            if (!string.IsNullOrEmpty(takenAttribute) && takenAttribute != "(none)" && takenAttribute != currentSelection)
            {
                // Matched ignoring case; absent items are skipped.
                var itemToRemove = FindItemByText(takenAttribute);
                if (itemToRemove != null)
                {
                    _configComboBox.Items.Remove(itemToRemove);
                }
            }
        }

        /// <summary>
        /// Checks if an item with the given text exists in the combo box.
        /// </summary>
        private bool ItemExistsInComboBox(string text)
        {
            // Ignores case, like FindItemByText.
            foreach (var item in _configComboBox.Items)
            {
                if (GetItemText(item).Equals(text, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        
        /// <summary>
        /// Finds an item in the combo box by its text.
        /// </summary>
        private object? FindItemByText(string text)
        {
            foreach (var item in _configComboBox.Items)
            {
                if (GetItemText(item).Equals(text, StringComparison.OrdinalIgnoreCase))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Returns the currently selected config attribute name.
        /// </summary>
        public string GetSelectedConfigAttribute()
        {
            // Returns "(none)" both when nothing is selected and when "(none)" is chosen; callers
            // treat both as unmapped.
            return GetItemText(_configComboBox.SelectedItem);
        }
    }
}
