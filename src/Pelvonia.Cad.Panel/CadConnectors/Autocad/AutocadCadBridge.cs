/*
 * Adapts the panel's CAD bridge contract to AutoCAD. Most operations give each out parameter an
 * empty or zero value and then return false, an empty list or an empty result, with a fixed
 * connector message in error. The three rename methods share one helper that trims and validates
 * both names first. A pair that differs only in letter case counts as success. Selection and
 * layout callbacks are kept in static fields, so every instance shares them and a later
 * subscription replaces an earlier one.
 */
using Pelvonia.Cad.Panel.Constants;
using Pelvonia.Cad.Panel.Interfaces;
using Pelvonia.Cad.Panel.Models;
using System;
using System.Collections.Generic;

namespace Pelvonia.Cad.Panel.CadConnectors.Autocad
{
    /// <summary>
    /// AutoCAD-specific implementation of IXDataCadBridge.
    /// </summary>
    internal sealed class AutocadCadBridge : IXDataCadBridge
    {
        /// <summary>
        /// Gets the CAD application name.
        /// </summary>
        public string CadApplicationName => "AutoCAD";

        /// <summary>
        /// Fixed at false; the value does not depend on the host, so it reads the same whether or
        /// not a drawing is open.
        /// </summary>
        public bool HasActiveDocument => false;

        // ==================== Layout Identification Block Operations ====================

        public bool GetLayoutIdentificationBlockAttributes(string layoutName, System.Collections.Generic.List<string> blockAttributeMappings, out System.Collections.Generic.Dictionary<string, string> attributes, out System.Collections.Generic.Dictionary<string, bool> attributeIsField, out string error)
        {
            // Both dictionaries are created empty before the false return, so a caller that reads
            // them after a failure finds no entries instead of null.
            attributes = new System.Collections.Generic.Dictionary<string, string>();
            attributeIsField = new System.Collections.Generic.Dictionary<string, bool>();
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        /// <summary>
        /// Reports failure without reading layoutName, the mappings or the attributes, so the
        /// dictionary passed in is not changed by this call.
        /// </summary>
        public bool SetLayoutIdentificationBlockAttributes(string layoutName, System.Collections.Generic.List<string> blockAttributeMappings, System.Collections.Generic.Dictionary<string, string> attributes, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool GetBlockDefinitionAttributes(string blockName, out System.Collections.Generic.List<string> attributeTags, out string error)
        {
            // attributeTags is a new empty list, not null, whenever this returns false.
            attributeTags = new System.Collections.Generic.List<string>();
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        // ==================== Layout Operations ====================

        public System.Collections.Generic.List<Models.CadLayoutInfo> GetAllLayouts(out string error)
        {
            // Failure shows only through the non-empty error. An empty returned list alone cannot
            // be told apart from a drawing with no layouts.
            error = "AutoCAD connector not yet implemented.";
            return new System.Collections.Generic.List<Models.CadLayoutInfo>();
        }

        public bool ActivateLayout(string layoutName, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool GetCurrentActiveLayout(out string layoutName, out string error)
        {
            // layoutName is set to an empty string, so it is never null on the false return.
            layoutName = string.Empty;
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool CreateLayout(string layoutName, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool DeleteLayout(string layoutName, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool GetLayoutComponentName(string layoutName, System.Collections.Generic.List<string> blockAttributeMappings, out string componentName, out string error)
        {
            componentName = string.Empty;
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool GetLayoutTargetComponents(string layoutName, System.Collections.Generic.List<TargetComponentBlockMapping> mappings, out List<TargetComponentInfo> targets, out string error)
        {
            // targets is an empty list on failure, matching the other list-returning outs in this
            // class.
            targets = new List<TargetComponentInfo>();
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool SetLayoutTargetComponents(string layoutName, System.Collections.Generic.List<TargetComponentBlockMapping> mappings, System.Collections.Generic.List<TargetComponentInfo> targets, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool GetLayoutLinkBlocks(string layoutName, System.Collections.Generic.List<TargetComponentBlockMapping> linkBlockMappings, out System.Collections.Generic.List<Models.LinkBlockRow> linkBlocks, out System.Collections.Generic.List<string> attributeTags, out string error)
        {
            // Both lists are new and empty, so a caller gets zero rows and zero tags rather than
            // nulls.
            linkBlocks = new System.Collections.Generic.List<LinkBlockRow>();
            attributeTags = new System.Collections.Generic.List<string>();
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool SetLayoutLinkBlocks(string layoutName, System.Collections.Generic.List<TargetComponentBlockMapping> linkBlockMappings, System.Collections.Generic.List<LinkBlockRow> linkBlocks, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool CopyBlockReferenceWithYOffset(string blockHandle, double yOffset, out string newBlockHandle, out string error)
        {
            // newBlockHandle is an empty string here rather than null; InsertBlockAndMoveAboveUp
            // below does the same.
            newBlockHandle = "";
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool GetLinkBlockMinBBoxHeight(string layoutName, System.Collections.Generic.List<TargetComponentBlockMapping> linkBlockMappings, out double minHeight, out string error)
        {
            // minHeight is 0 on this false return, so it must not be read as a measured height
            // unless the call reports success.
            minHeight = 0;
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool DeleteBlockAndMoveAboveDown(string blockHandle, string layoutName, System.Collections.Generic.List<TargetComponentBlockMapping> linkBlockMappings, double moveDownOffset, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool InsertBlockAndMoveAboveUp(string blockHandle, string layoutName, System.Collections.Generic.List<TargetComponentBlockMapping> linkBlockMappings, double moveUpOffset, out string newBlockHandle, out string error)
        {
            newBlockHandle = "";
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool AlignLinkBlocksFromBottomRight(string layoutName, System.Collections.Generic.List<TargetComponentBlockMapping> linkBlockMappings, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool AlignLinkBlocksByHandles(string layoutName, System.Collections.Generic.List<TargetComponentBlockMapping> linkBlockMappings, System.Collections.Generic.List<string> orderedBlockHandles, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool GetLinkBlockStackInsertionPoint(System.Collections.Generic.List<TargetComponentBlockMapping> linkBlockMappings, out Interfaces.Point3D insertionPoint, out string error)
        {
            // The out point is the origin (0, 0, 0), which is also a valid drawing coordinate, so
            // only the false return marks it as unset.
            insertionPoint = new Interfaces.Point3D(0, 0, 0);
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool InsertDrawingFileAtPoint(string filePath, Interfaces.Point3D insertionPoint, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        // ==================== Rename Operations ====================

        private bool RenameDbObject(RenameTarget target, string oldName, string newName, out string error)
        {
            // Starting with an empty error matters for the equal-names case below, which returns
            // true with this empty message.
            error = "";

            // Null becomes empty and both names are trimmed before any check. For example, ' A-1 '
            // becomes 'A-1', and a name of only spaces becomes empty and fails the checks below.
            oldName = (oldName ?? "").Trim();
            newName = (newName ?? "").Trim();

            // The noun is used only in the messages. The default arm covers a RenameTarget value
            // outside the three named members, such as one cast from an integer, and reads
            // 'object'.
            string targetName = target switch
            {
                RenameTarget.Layout => "layout",
                RenameTarget.Block => "block",
                RenameTarget.Layer => "layer",
                _ => "object"
            };

            // The old name is checked first. When both names are empty in a layout rename, the
            // caller sees only 'Old layout name is empty.'
            if (string.IsNullOrWhiteSpace(oldName))
            {
                error = $"Old {targetName} name is empty.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(newName))
            {
                error = $"New {targetName} name is empty.";
                return false;
            }

            // The trimmed names are compared ignoring case. Renaming 'Sheet1' to ' SHEET1 '
            // returns true with an empty error and does nothing else, so a change of letter case
            // alone is treated as no rename.
            if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
            {
                return true; // nothing to do
            }

            // Only a pair of non-empty names that differ beyond letter case reaches this point,
            // and it returns the fixed failure message.
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        /// <summary>
        /// The three public rename methods differ only in the RenameTarget they pass, which sets
        /// the noun in RenameDbObject's validation messages.
        /// </summary>
        public bool RenameLayout(string oldName, string newName, out string error) =>
            RenameDbObject(RenameTarget.Layout, oldName, newName, out error);

        public bool RenameBlock(string oldName, string newName, out string error) =>
            RenameDbObject(RenameTarget.Block, oldName, newName, out error);

        public bool RenameLayer(string oldName, string newName, out string error) =>
            RenameDbObject(RenameTarget.Layer, oldName, newName, out error);

        // ==================== Drawing File Operations ====================

        public string GetDrawingFileName()
        {
            // Returns an empty string and has no error out, so a caller cannot tell this apart
            // from a drawing whose name is empty.
            return string.Empty;
        }

        public bool InsertDrawingFile(string filePath, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool InsertDrawingFileMultiple(string filePath, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        // ==================== Text Operations ====================

        public bool CreateMText(string contents, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        // ==================== Regenerate Fields ====================

        public bool RegenerateFields(out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        // ==================== Document and Selection Subscriptions ====================

        private static System.Action _selectionChangedCallback;
        private static bool _isDocumentManagerSubscribed;
        private static System.Action _layoutChangedCallback;

        /// <summary>
        /// Stores the callback for selection changes.
        /// </summary>
        public void SubscribeToSelectionChanges(System.Action callback)
        {
            // Replaces any earlier callback, and passing null clears it. The field is static, so
            // one stored callback is shared by every instance of this bridge.
            _selectionChangedCallback = callback;
        }

        /// <summary>
        /// Stores the callback for layout changes.
        /// </summary>
        public void SubscribeToLayoutChanges(System.Action callback)
        {
            // Follows the same rule as the selection callback: the last subscriber wins, and the
            // static field is shared across all instances.
            _layoutChangedCallback = callback;
        }

        private static void InvokeSelectionCallback()
        {
            if (_selectionChangedCallback == null)
                return;

            var app = System.Windows.Application.Current;
            if (app?.Dispatcher != null)
            {
                app.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    _selectionChangedCallback);
            }
            else
            {
                _selectionChangedCallback();
            }
        }

        private static void InvokeLayoutChangedCallback()
        {
            if (_layoutChangedCallback == null)
                return;

            var app = System.Windows.Application.Current;
            if (app?.Dispatcher != null)
            {
                app.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    _layoutChangedCallback);
            }
            else
            {
                _layoutChangedCallback();
            }
        }

        // ==================== Entity Selection and XData Operations ====================

        public List<CadEntityRef> GetAllSelectedEntities(out string error)
        {
            // Returns a new empty list with error set, so failure is visible only through error.
            error = "AutoCAD connector not yet implemented.";
            return new List<CadEntityRef>();
        }

        public bool SelectEntityByHandle(string handleHex, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool SelectAllEntitiesWithXData(string appName, out int count, out string error)
        {
            // count is 0 on failure. The return value, not the count, separates 'none found' from
            // 'not done'.
            count = 0;
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool SelectBlockInserts(string blockName, out int count, out string error)
        {
            count = 0;
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool SelectBlockFromDrawing(out string blockName, out string error)
        {
            blockName = "";
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public XDataReadResult ReadXData(CadEntityRef entity, out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            // Sections is given an empty list explicitly, so a caller iterating the result's
            // sections sees none.
            return new XDataReadResult { Sections = new List<XDataAppSection>() };
        }

        public bool WriteXDataForApp(
            CadEntityRef entity,
            string appName,
            List<XDataTypedValue> values,
            out string error)
        {
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool ListAllEntitiesWithPelvoniaXData(
            string appName,
            out List<PelvoniaXDataListItem> items,
            out string error)
        {
            // items is an empty list, so callers that bind it directly show nothing after a false
            // return.
            items = new List<PelvoniaXDataListItem>();
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool ClearXDataFromPaperSpaceEntities(string appName, out int clearedCount, out string error)
        {
            // clearedCount 0 pairs with the false return; no entity is touched by this call.
            clearedCount = 0;
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool ListBlocksWithXDataEntities(
            string appName,
            out List<BlockXDataInfo> blocks,
            out string error)
        {
            blocks = new List<BlockXDataInfo>();
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool GetBlockTargetComponents(
            string blockName,
            string appName,
            out List<TargetComponentInfo> targets,
            out string error)
        {
            targets = new List<TargetComponentInfo>();
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        // ==================== Additional Interface Methods ====================

        public bool BlockContainsComponent(string blockName, string appName, out bool hasComponent, out string error)
        {
            // hasComponent false here does not mean the block lacks a component. The false return
            // says the check did not run, so a caller must test it before trusting the out value.
            hasComponent = false;
            error = "AutoCAD connector not yet implemented.";
            return false;
        }

        public bool EntityIsValidComponent(string handleHex, out bool isValidComponent, out string error)
        {
            // Same pattern: isValidComponent false is paired with a false return, so the result
            // means unknown, not invalid.
            isValidComponent = false;
            error = "AutoCAD connector not yet implemented.";
            return false;
        }
    }

    /// <summary>
    /// Picks the noun RenameDbObject puts into its messages. Its three members match the three
    /// public rename methods.
    /// </summary>
    internal enum RenameTarget
    {
        Layout,
        Block,
        Layer
    }
}
