/*
 * Defines the operations a CAD connector offers the panel: selection, layouts, blocks, layers,
 * drawing insertion, text and per-entity extended data. Most members return a bool for success and
 * hand results and a message through out parameters; a few return a list, result object or string
 * directly. Entities are addressed by CadEntityRef or by handle string, and layouts and blocks by
 * name. Selection and layout change notices arrive as argument-less callbacks.
 */
using System;
using System.Collections.Generic;
using Pelvonia.Cad.Panel.Models;

namespace Pelvonia.Cad.Panel.Interfaces
{
    /// <summary>
    /// Minimal abstraction for interacting with CAD entity xData (CAD-specific implementations, e.g., BricsCAD).
    /// Includes selection capture and named-data get/update operations.
    /// </summary>
    public interface IXDataCadBridge
    {
        /// <summary>
        /// Display name of the host CAD program; the AutoCAD bridge returns 'AutoCAD'.
        /// </summary>
        string CadApplicationName { get; }
        /// <summary>
        /// The callback takes no arguments, so a listener learns only that something changed and
        /// must query again, for example through GetAllSelectedEntities.
        /// </summary>
        void SubscribeToSelectionChanges(Action callback);
        void SubscribeToLayoutChanges(Action callback);
        bool RegenerateFields(out string error);
        bool InsertDrawingFile(string filePath, out string error);
        bool InsertDrawingFileMultiple(string filePath, out string error);
        /// <summary>
        /// A property with no error channel; the AutoCAD bridge returns a constant false.
        /// </summary>
        bool HasActiveDocument { get; }
        /// <summary>
        /// Returns the collection directly and reports problems only through error, unlike most
        /// members, which also return a bool.
        /// </summary>
        List<CadEntityRef> GetAllSelectedEntities(out string error);
        /// <summary>
        /// The result groups what was read into sections; the AutoCAD bridge returns one with an
        /// empty Sections list.
        /// </summary>
        XDataReadResult ReadXData(CadEntityRef entity, out string error);
        /// <summary>
        /// Takes one entity, an app name and a list of typed values. Success comes back as the
        /// bool, with a message in error.
        /// </summary>
        bool WriteXDataForApp(
            CadEntityRef entity,
            string appName,
            List<XDataTypedValue> values,
            out string error);
        bool CreateMText(string contents, out string error);
        bool SelectAllEntitiesWithXData(string appName, out int count, out string error);
        bool ListAllEntitiesWithPelvoniaXData(string appName, out List<PelvoniaXDataListItem> items, out string error);
        bool SelectEntityByHandle(string handleHex, out string error);
        bool SelectBlockInserts(string blockName, out int count, out string error);
        bool ActivateLayout(string layoutName, out string error);
        List<CadLayoutInfo> GetAllLayouts(out string error);
        /// <summary>
        /// Renames for layouts, blocks and layers share one shape: old name, new name and an error
        /// out.
        /// </summary>
        bool RenameLayout(string oldName, string newName, out string error);
        bool CreateLayout(string layoutName, out string error);
        bool DeleteLayout(string layoutName, out string error);
        bool ListBlocksWithXDataEntities(string appName, out List<BlockXDataInfo> blocks, out string error);
        bool RenameBlock(string oldName, string newName, out string error);
        bool RenameLayer(string oldName, string newName, out string error);
        bool ClearXDataFromPaperSpaceEntities(string appName, out int clearedCount, out string error);
        bool GetBlockTargetComponents(string blockName, string appName, out List<TargetComponentInfo> targets, out string error);
        bool GetLayoutTargetComponents(string layoutName, List<TargetComponentBlockMapping> mappings, out List<TargetComponentInfo> targets, out string error);
        bool SetLayoutTargetComponents(string layoutName, List<TargetComponentBlockMapping> mappings, List<TargetComponentInfo> targets, out string error);
        /// <summary>
        /// One of the few members with neither a bool result nor an error out; the AutoCAD bridge
        /// answers with an empty string.
        /// </summary>
        string GetDrawingFileName();
        bool GetCurrentActiveLayout(out string layoutName, out string error);
        bool GetLayoutComponentName(string layoutName, List<string> blockAttributeMappings, out string componentName, out string error);
        /// <summary>
        /// Has both a bool return and an out bool, so a caller can tell a failed call from a
        /// negative answer; EntityIsValidComponent follows the same shape.
        /// </summary>
        bool BlockContainsComponent(string blockName, string appName, out bool hasComponent, out string error);
        bool EntityIsValidComponent(string handleHex, out bool isValidComponent, out string error);
        bool GetBlockDefinitionAttributes(string blockName, out List<string> attributeTags, out string error);
        bool SelectBlockFromDrawing(out string blockName, out string error);
        /// <summary>
        /// Returns two dictionaries side by side: values in attributes and a flag per entry in
        /// attributeIsField. The AutoCAD bridge returns both empty on failure.
        /// </summary>
        bool GetLayoutIdentificationBlockAttributes(string layoutName, List<string> blockAttributeMappings, out Dictionary<string, string> attributes, out Dictionary<string, bool> attributeIsField, out string error);
        bool SetLayoutIdentificationBlockAttributes(string layoutName, List<string> blockAttributeMappings, Dictionary<string, string> attributes, out string error);
        bool GetLayoutLinkBlocks(
            string layoutName,
            List<TargetComponentBlockMapping> linkBlockMappings,
            out List<LinkBlockRow> linkBlocks,
            out List<string> attributeTags,
            out string error);
        bool SetLayoutLinkBlocks(
            string layoutName,
            List<TargetComponentBlockMapping> linkBlockMappings,
            List<LinkBlockRow> linkBlocks,
            out string error);
        /// <summary>
        /// The new block's handle comes back through newBlockHandle, so later handle-based calls
        /// can address it.
        /// </summary>
        bool CopyBlockReferenceWithYOffset(
            string blockHandle,
            double yOffset,
            out string newBlockHandle,
            out string error);
        bool GetLinkBlockMinBBoxHeight(
            string layoutName,
            List<TargetComponentBlockMapping> linkBlockMappings,
            out double minHeight,
            out string error);
        /// <summary>
        /// Takes a block handle, a layout, the link block mappings and an offset. The companion
        /// InsertBlockAndMoveAboveUp adds a newBlockHandle out.
        /// </summary>
        bool DeleteBlockAndMoveAboveDown(
            string blockHandle,
            string layoutName,
            List<TargetComponentBlockMapping> linkBlockMappings,
            double moveDownOffset,
            out string error);
        bool InsertBlockAndMoveAboveUp(
            string blockHandle,
            string layoutName,
            List<TargetComponentBlockMapping> linkBlockMappings,
            double moveUpOffset,
            out string newBlockHandle,
            out string error);
        bool AlignLinkBlocksFromBottomRight(
            string layoutName,
            List<TargetComponentBlockMapping> linkBlockMappings,
            out string error);
        bool AlignLinkBlocksByHandles(
            string layoutName,
            List<TargetComponentBlockMapping> linkBlockMappings,
            List<string> orderedBlockHandles,
            out string error);
        /// <summary>
        /// Point3D here is the type from this Interfaces namespace, the same one
        /// InsertDrawingFileAtPoint takes, so the returned point can be passed straight to it.
        /// </summary>
        bool GetLinkBlockStackInsertionPoint(
            List<TargetComponentBlockMapping> linkBlockMappings,
            out Point3D insertionPoint,
            out string error);
        bool InsertDrawingFileAtPoint(
            string filePath,
            Point3D insertionPoint,
            out string error);
    }
}
