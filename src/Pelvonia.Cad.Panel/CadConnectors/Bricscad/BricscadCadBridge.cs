/*
 * Carries out the panel's drawing work in BricsCAD: layouts, identification and link blocks on
 * layouts, renames, drawing inserts, MText, selection and XData. Most public methods hand a lambda
 * to Run, which locks the active document, opens one transaction, commits only if the lambda
 * finishes, and turns any exception into the error string, so a failed call commits nothing. The
 * lambdas store results in locals that the method copies to its out parameters after Run returns.
 * Link blocks come from LinkBlocks, sorted top first by insertion Y, and the stacking methods move
 * them through Move, MoveAbove and Stack. Selection and layout callbacks are kept in fields and
 * fired from document, pickfirst and layout events, each hooked once.
 */
using System.Globalization;
using System.IO;
using Bricscad.ApplicationServices;
using Bricscad.EditorInput;
using Pelvonia.Cad.Panel.Interfaces;
using Pelvonia.Cad.Panel.Models;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Application = Bricscad.ApplicationServices.Application;

namespace Pelvonia.Cad.Panel.CadConnectors.Bricscad;

/// <summary>
/// BricsCAD implementation of IXDataCadBridge: reads and writes the active drawing through BricsCAD's .NET API.
/// </summary>
internal sealed class BricscadCadBridge : IXDataCadBridge
{
    /// <summary>
    /// DXF group code of an XData application name. Each application section in a result buffer
    /// starts with one, and ReadXData splits sections on it.
    /// </summary>
    private const int AppNameCode = 1001;
    /// <summary>
    /// Error returned by Run, and so by every Run-based method, when no drawing is active.
    /// </summary>
    private const string NoDocument = "No active drawing.";
    /// <summary>
    /// Slack for Y comparisons in MoveAbove, so a block at the reference height, including the
    /// reference block itself, does not count as above it.
    /// </summary>
    private const double Tolerance = 1e-6;

    /// <summary>
    /// Holds a single selection callback: each SubscribeToSelectionChanges call replaces it, while
    /// the layout callback accumulates.
    /// </summary>
    private Action? _selectionChangedCallback;
    /// <summary>
    /// Multicast delegate built up by SubscribeToLayoutChanges. It also fires when another document
    /// is activated.
    /// </summary>
    private Action? _layoutChangedCallback;
    /// <summary>
    /// Guards the DocumentActivated and DocumentToBeDestroyed handlers so they are attached to the
    /// document manager only once, however often selection subscription is called.
    /// </summary>
    private bool _isDocumentManagerSubscribed;
    private bool _isLayoutManagerSubscribed;
    /// <summary>
    /// Documents whose ImpliedSelectionChanged event already has a handler. It prevents double
    /// handlers and is pruned when a document is destroyed.
    /// </summary>
    private readonly HashSet<Document> _watchedDocuments = new();

    /// <summary>Gets the CAD application name.</summary>
    public string CadApplicationName => "BricsCAD";

    /// <summary>
    /// Reads the document manager directly rather than through Run, so it opens no transaction.
    /// </summary>
    public bool HasActiveDocument => Application.DocumentManager.MdiActiveDocument != null;

    // ==================== Layout Identification Block Operations ====================

    /// <summary>All attributes of the layout's identification block (a block named in a <c>Block@Tag</c> mapping) and
    /// which hold fields; both empty when the layout has no such block.</summary>
    public bool GetLayoutIdentificationBlockAttributes(string layoutName, List<string> blockAttributeMappings, out Dictionary<string, string> attributes, out Dictionary<string, bool> attributeIsField, out string error)
    {
        // Both dictionaries ignore tag case, so tags that differ only in case collapse to one
        // entry, and the last one read wins.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fields = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        bool ok = Run(out error, (_, tr) =>
        {
            // A layout without a matching block yields empty dictionaries and true. An unknown
            // layout throws inside Run and yields false.
            var (block, _) = IdentificationBlock(tr, layoutName, blockAttributeMappings);
            foreach (var attribute in block == null ? Enumerable.Empty<AttributeReference>() : Attributes(tr, block))
            {
                values[attribute.Tag] = attribute.TextString;
                fields[attribute.Tag] = attribute.HasFields;
            }
        });
        // These are assigned even when Run fails, so they may hold entries gathered before the
        // exception.
        attributes = values;
        attributeIsField = fields;
        return ok;
    }

    /// <summary>Writes the given values into the identification block's attributes; attributes holding fields keep them.</summary>
    public bool SetLayoutIdentificationBlockAttributes(string layoutName, List<string> blockAttributeMappings, Dictionary<string, string> attributes, out string error) =>
        Run(out error, (_, tr) =>
        {
            var (block, _) = IdentificationBlock(tr, layoutName, blockAttributeMappings);
            // Unlike the getter, a missing identification block is an error here, so the
            // transaction is abandoned and nothing is written.
            if (block == null) throw new InvalidOperationException($"Layout '{layoutName}' has no identification block.");
            foreach (var attribute in Attributes(tr, block))
            {
                // Attributes whose tags are absent from the dictionary keep their text. Tag
                // matching follows the dictionary's own comparer, as built by the caller.
                if (!attribute.HasFields && attributes.TryGetValue(attribute.Tag, out var text)) SetText(attribute, text);
            }
        });

    public bool GetBlockDefinitionAttributes(string blockName, out List<string> attributeTags, out string error)
    {
        var tags = new List<string>();
        // Collects the tags of the definition's attribute definitions in definition order.
        // BlockDefinition throws for a blank or unknown name, giving false.
        bool ok = Run(out error, (doc, tr) =>
            tags.AddRange(Entities(tr, BlockDefinition(tr, doc.Database, blockName)).OfType<AttributeDefinition>().Select(a => a.Tag)));
        attributeTags = tags;
        return ok;
    }

    // ==================== Layout Operations ====================

    /// <summary>The drawing's layouts in tab order, model space first.</summary>
    public List<CadLayoutInfo> GetAllLayouts(out string error)
    {
        var infos = new List<CadLayoutInfo>();
        // The Run result is discarded, so failure shows only as a non-empty error next to an empty
        // or partial list.
        Run(out error, (doc, tr) =>
        {
            var layouts = new List<Layout>();
            // Layout dictionary order is not tab order, so the layouts are collected first and
            // sorted below.
            foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead))
                layouts.Add((Layout)tr.GetObject(entry.Value, OpenMode.ForRead));
            // Sorting by TabOrder puts the Model layout, whose tab order is 0, first. HandleHex is
            // the layout object's own handle.
            infos.AddRange(layouts.OrderBy(l => l.TabOrder)
                .Select(l => new CadLayoutInfo { Name = l.LayoutName, IsModelSpace = l.ModelType, HandleHex = l.Handle.ToString() }));
        });
        return infos;
    }

    /// <summary>
    /// ExistingLayout throws for an unknown name before the current layout is switched.
    /// </summary>
    public bool ActivateLayout(string layoutName, out string error) =>
        Run(out error, (_, _) => LayoutManager.Current.CurrentLayout = ExistingLayout(layoutName));

    public bool GetCurrentActiveLayout(out string layoutName, out string error)
    {
        string name = "";
        // Reads the LayoutManager's current layout name; the transaction is opened but not used.
        bool ok = Run(out error, (_, _) => name = LayoutManager.Current.CurrentLayout);
        layoutName = name;
        return ok;
    }

    public bool CreateLayout(string layoutName, out string error) =>
        Run(out error, (_, _) =>
        {
            // The name is trimmed and checked for blank and duplicate before creation, so '  Sheet
            // 2 ' creates 'Sheet 2', or fails if that name exists.
            string name = (layoutName ?? "").Trim();
            if (name.Length == 0) throw new InvalidOperationException("Layout name is empty.");
            if (LayoutManager.Current.LayoutExists(name)) throw new InvalidOperationException($"A layout named '{name}' already exists.");
            LayoutManager.Current.CreateLayout(name);
        });

    public bool DeleteLayout(string layoutName, out string error) =>
        Run(out error, (_, tr) =>
        {
            // Opens the layout record only to test ModelType. Deletion then goes by the layout's
            // own stored name.
            var layout = (Layout)tr.GetObject(LayoutManager.Current.GetLayoutId(ExistingLayout(layoutName)), OpenMode.ForRead);
            if (layout.ModelType) throw new InvalidOperationException("The Model layout cannot be deleted.");
            LayoutManager.Current.DeleteLayout(layout.LayoutName);
        });

    /// <summary>The value of the mapped attribute of the layout's identification block ("" when it has none).</summary>
    public bool GetLayoutComponentName(string layoutName, List<string> blockAttributeMappings, out string componentName, out string error)
    {
        string name = "";
        bool ok = Run(out error, (_, tr) =>
        {
            // Tag is the attribute named by the mapping that matched this block. A layout with no
            // matching block leaves the name empty and still returns true.
            var (block, tag) = IdentificationBlock(tr, layoutName, blockAttributeMappings);
            if (block != null)
                name = Attributes(tr, block).FirstOrDefault(a => string.Equals(a.Tag, tag, StringComparison.OrdinalIgnoreCase))?.TextString.Trim() ?? "";
        });
        componentName = name;
        return ok;
    }

    /// <summary>The components named by the layout's link blocks (top first): plain names or <c>#NAME text</c>,
    /// quantity (1 when not a number) and unit ("pcs" when empty); blocks without a name are left out.</summary>
    public bool GetLayoutTargetComponents(string layoutName, List<TargetComponentBlockMapping> mappings, out List<TargetComponentInfo> targets, out string error)
    {
        var list = new List<TargetComponentInfo>();
        bool ok = Run(out error, (_, tr) =>
        {
            // LinkBlocks returns blocks top first, so the result follows descending Y on the
            // sheet.
            foreach (var block in LinkBlocks(tr, layoutName, mappings))
            {
                // Each block is read through its own mapping, because different link block names
                // can map different attribute tags.
                var mapping = MappingOf(mappings, block);
                var byTag = AttributesByTag(tr, block);
                // Missing tags read as '', which the defaults below then replace.
                string Text(string tag) => byTag.TryGetValue(tag, out var a) ? a.TextString.Trim() : "";
                // '#A120 Bracket' gives 'A120' and 'A120' stays 'A120'. '' or a lone '#' gives '',
                // and the block is skipped.
                string name = ComponentNameOf(Text(mapping.NameAttributeTag));
                if (name.Length == 0) continue;
                // Quantity parses as an invariant integer, so '3' gives 3 while '', 'x' or '2.5'
                // give 1. A blank unit becomes 'pcs'.
                list.Add(new TargetComponentInfo
                {
                    ComponentName = name,
                    Quantity = int.TryParse(Text(mapping.QuantityAttributeTag), NumberStyles.Integer, CultureInfo.InvariantCulture, out int quantity) ? quantity : 1,
                    Unit = Text(mapping.UnitAttributeTag) is { Length: > 0 } unit ? unit : "pcs"
                });
            }
        });
        targets = list;
        return ok;
    }

    /// <summary>Writes the targets into the layout's link blocks, top first; a name already shown (e.g. as
    /// <c>#NAME text</c>) keeps its text, and link blocks left over are emptied.</summary>
    public bool SetLayoutTargetComponents(string layoutName, List<TargetComponentBlockMapping> mappings, List<TargetComponentInfo> targets, out string error) =>
        Run(out error, (_, tr) =>
        {
            var blocks = LinkBlocks(tr, layoutName, mappings);
            // This is checked before any write, so 3 link blocks with 4 targets change nothing.
            // Fewer targets than blocks is allowed.
            if (targets.Count > blocks.Count)
                throw new InvalidOperationException($"Layout '{layoutName}' has {blocks.Count} link block(s) for {targets.Count} target component(s).");
            // Pairs blocks and targets by position, the top block with targets[0]. Blocks past the
            // last target get a null target and are emptied.
            for (int i = 0; i < blocks.Count; i++)
            {
                var mapping = MappingOf(mappings, blocks[i]);
                var byTag = AttributesByTag(tr, blocks[i]);
                var target = i < targets.Count ? targets[i] : null;
                // Each of the three attributes is written only when the block has that tag; a
                // missing tag is skipped without an error.
                if (byTag.TryGetValue(mapping.NameAttributeTag, out var name))
                {
                    // Keeps decorated text: a block showing '#A120 Bracket' with target 'a120'
                    // keeps its text. Any other text is replaced by the bare component name.
                    bool shown = target != null && string.Equals(ComponentNameOf(name.TextString), target.ComponentName, StringComparison.OrdinalIgnoreCase);
                    SetText(name, shown ? name.TextString : target?.ComponentName ?? "");
                }
                // Writes the quantity in invariant culture, the same way GetLayoutTargetComponents
                // parses it back.
                if (byTag.TryGetValue(mapping.QuantityAttributeTag, out var quantity)) SetText(quantity, target?.Quantity.ToString(CultureInfo.InvariantCulture) ?? "");
                if (byTag.TryGetValue(mapping.UnitAttributeTag, out var unit)) SetText(unit, target?.Unit ?? "");
            }
        });

    /// <summary>The layout's link blocks (top first): handle, Y position and attributes, with the attribute tags in order.</summary>
    public bool GetLayoutLinkBlocks(string layoutName, List<TargetComponentBlockMapping> linkBlockMappings, out List<LinkBlockRow> linkBlocks, out List<string> attributeTags, out string error)
    {
        var rows = new List<LinkBlockRow>();
        var tags = new List<string>();
        bool ok = Run(out error, (_, tr) =>
        {
            foreach (var block in LinkBlocks(tr, layoutName, linkBlockMappings))
            {
                // The handle is hex like every other handle string in this class, so rows can be
                // passed back to SetLayoutLinkBlocks or DeleteBlockAndMoveAboveDown.
                var row = new LinkBlockRow { BlockHandle = block.Handle.ToString(), YPosition = block.Position.Y };
                foreach (var attribute in Attributes(tr, block))
                {
                    row.Attributes[attribute.Tag] = attribute.TextString;
                    // Builds the union of tags across blocks in first-seen order, ignoring case.
                    // Blocks tagged POS,QTY and POS,UNIT give POS,QTY,UNIT.
                    if (!tags.Contains(attribute.Tag, StringComparer.OrdinalIgnoreCase)) tags.Add(attribute.Tag);
                }
                rows.Add(row);
            }
        });
        linkBlocks = rows;
        attributeTags = tags;
        return ok;
    }

    /// <summary>Writes each row's attribute values into its link block on the layout.</summary>
    public bool SetLayoutLinkBlocks(string layoutName, List<TargetComponentBlockMapping> linkBlockMappings, List<LinkBlockRow> linkBlocks, out string error) =>
        Run(out error, (_, tr) =>
        {
            // Blocks are fetched once and searched per row. A row whose handle is not one of this
            // layout's link blocks throws and rolls back every row written before it.
            var blocks = LinkBlocks(tr, layoutName, linkBlockMappings);
            foreach (var row in linkBlocks)
            {
                foreach (var attribute in Attributes(tr, LinkBlock(blocks, row.BlockHandle, layoutName)))
                {
                    if (row.Attributes.TryGetValue(attribute.Tag, out var text)) SetText(attribute, text);
                }
            }
        });

    /// <summary>Copies the block reference (with its attribute values) <paramref name="yOffset"/> higher.</summary>
    public bool CopyBlockReferenceWithYOffset(string blockHandle, double yOffset, out string newBlockHandle, out string error)
    {
        string handle = "";
        bool ok = Run(out error, (doc, tr) =>
        {
            // The handle may name any entity kind; anything other than a block reference is
            // rejected here.
            var source = OpenEntity(tr, doc.Database, blockHandle, OpenMode.ForRead) as BlockReference
                ?? throw new InvalidOperationException($"Entity {blockHandle} is not a block reference.");
            // With keepValues true, the source's attribute text is copied into the new reference,
            // which is placed in the same owner space and on the same layer.
            handle = CopyBlock(tr, source, yOffset, true).Handle.ToString();
        });
        newBlockHandle = handle;
        return ok;
    }

    /// <summary>The smallest bounding-box height among the layout's link blocks.</summary>
    public bool GetLinkBlockMinBBoxHeight(string layoutName, List<TargetComponentBlockMapping> linkBlockMappings, out double minHeight, out string error)
    {
        double height = 0;
        bool ok = Run(out error, (_, tr) =>
        {
            var blocks = LinkBlocks(tr, layoutName, linkBlockMappings);
            // An empty layout is an error rather than a height of 0.
            if (blocks.Count == 0) throw new InvalidOperationException($"Layout '{layoutName}' has no link blocks.");
            // Takes the minimum over extents heights: blocks 12, 8 and 15 units tall give 8.
            height = blocks.Min(Height);
        });
        minHeight = height;
        return ok;
    }

    /// <summary>Erases the link block and moves the link blocks above it down by <paramref name="moveDownOffset"/>.</summary>
    public bool DeleteBlockAndMoveAboveDown(string blockHandle, string layoutName, List<TargetComponentBlockMapping> linkBlockMappings, double moveDownOffset, out string error) =>
        Run(out error, (_, tr) =>
        {
            var blocks = LinkBlocks(tr, layoutName, linkBlockMappings);
            // The handle must belong to a link block on this layout, or the call fails before
            // anything is erased.
            var block = LinkBlock(blocks, blockHandle, layoutName);
            // The blocks were opened for read, so this one is upgraded to write before it is
            // erased.
            block.UpgradeOpen();
            block.Erase();
            // MoveAbove skips the erased block and moves only blocks strictly higher. Deleting the
            // block at Y 50 with offset 12 moves a block at Y 80 to 68.
            MoveAbove(blocks, block.Position.Y, -moveDownOffset);
        });

    /// <summary>Moves the link blocks above the given one up by <paramref name="moveUpOffset"/> and puts an empty copy of it in the gap.</summary>
    public bool InsertBlockAndMoveAboveUp(string blockHandle, string layoutName, List<TargetComponentBlockMapping> linkBlockMappings, double moveUpOffset, out string newBlockHandle, out string error)
    {
        string handle = "";
        bool ok = Run(out error, (_, tr) =>
        {
            var blocks = LinkBlocks(tr, layoutName, linkBlockMappings);
            var block = LinkBlock(blocks, blockHandle, layoutName);
            // The blocks above are moved first, then the copy goes into the gap. A block at Y 50
            // with offset 12 gets a copy at 62, and a block that was at 62 moves to 74.
            MoveAbove(blocks, block.Position.Y, moveUpOffset);
            // keepValues false passes an empty value dictionary, so every attribute of the copy
            // starts as ''.
            handle = CopyBlock(tr, block, moveUpOffset, false).Handle.ToString();
        });
        newBlockHandle = handle;
        return ok;
    }

    /// <summary>Stacks the link blocks without gaps in their present order, right-aligned on the lowest one's bottom right corner.</summary>
    public bool AlignLinkBlocksFromBottomRight(string layoutName, List<TargetComponentBlockMapping> linkBlockMappings, out string error) =>
        Run(out error, (_, tr) => Stack(LinkBlocks(tr, layoutName, linkBlockMappings).OrderBy(b => b.Position.Y).ToList()));

    /// <summary>Stacks the link blocks like <see cref="AlignLinkBlocksFromBottomRight"/>, the first handle at the bottom;
    /// blocks not listed go on top in their present order.</summary>
    public bool AlignLinkBlocksByHandles(string layoutName, List<TargetComponentBlockMapping> linkBlockMappings, List<string> orderedBlockHandles, out string error) =>
        Run(out error, (_, tr) =>
        {
            // Handles compare ignoring case. Unlisted blocks rank int.MaxValue, so they sort after
            // every listed block and among themselves by Y through ThenBy.
            int Rank(BlockReference b) =>
                orderedBlockHandles.FindIndex(h => string.Equals(h, b.Handle.ToString(), StringComparison.OrdinalIgnoreCase)) is int i and >= 0 ? i : int.MaxValue;
            Stack(LinkBlocks(tr, layoutName, linkBlockMappings).OrderBy(Rank).ThenBy(b => b.Position.Y).ToList());
        });

    /// <summary>Where the next link block of the current layout's stack goes: on top of the highest one.</summary>
    public bool GetLinkBlockStackInsertionPoint(List<TargetComponentBlockMapping> linkBlockMappings, out Point3D insertionPoint, out string error)
    {
        var point = new Point3D(0, 0, 0);
        bool ok = Run(out error, (_, tr) =>
        {
            // Unlike the other link block methods, this one always works on the current layout,
            // not a named one.
            string layoutName = LayoutManager.Current.CurrentLayout;
            // LinkBlocks is top first, so its first entry is the highest block.
            var top = LinkBlocks(tr, layoutName, linkBlockMappings).FirstOrDefault()
                ?? throw new InvalidOperationException($"Layout '{layoutName}' has no link blocks.");
            // Keeps X and Z and adds the extents height to the insertion Y: a top block inserted
            // at Y 100 and 14 units tall gives Y 114.
            point = new Point3D(top.Position.X, top.Position.Y + Height(top), top.Position.Z);
        });
        insertionPoint = point;
        return ok;
    }

    // ==================== Rename Operations ====================

    private bool RenameDbObject(RenameTarget target, string oldName, string newName, out string error)
    {
        error = "";

        // Names are trimmed before every check, so '  A ' is handled as 'A'.
        oldName = (oldName ?? "").Trim();
        newName = (newName ?? "").Trim();

        // This noun is used only in the error messages.
        string targetName = target switch
        {
            RenameTarget.Layout => "layout",
            RenameTarget.Block => "block",
            RenameTarget.Layer => "layer",
            _ => "object"
        };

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

        // A rename that changes only letter case is treated as done and returns true without
        // touching the drawing.
        if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
        {
            return true; // nothing to do
        }

        string from = oldName, to = newName;
        return Run(out error, (doc, tr) =>
        {
            // Layouts are renamed through the LayoutManager rather than a symbol table, after
            // existence checks that give specific messages.
            if (target == RenameTarget.Layout)
            {
                var layouts = LayoutManager.Current;
                if (!layouts.LayoutExists(from)) throw new InvalidOperationException($"No layout named '{from}' exists.");
                if (layouts.LayoutExists(to)) throw new InvalidOperationException($"A layout named '{to}' already exists.");
                layouts.RenameLayout(from, to);
                return;
            }

            // Blocks and layers share this path: the table is opened for read, and only the
            // matched record is opened for write to change its name.
            var table = (SymbolTable)tr.GetObject(target == RenameTarget.Block ? doc.Database.BlockTableId : doc.Database.LayerTableId, OpenMode.ForRead);
            if (!table.Has(from)) throw new InvalidOperationException($"No {targetName} named '{from}' exists.");
            if (table.Has(to)) throw new InvalidOperationException($"A {targetName} named '{to}' already exists.");
            ((SymbolTableRecord)tr.GetObject(table[from], OpenMode.ForWrite)).Name = to;
        });
    }

    public bool RenameLayout(string oldName, string newName, out string error) =>
        RenameDbObject(RenameTarget.Layout, oldName, newName, out error);

    public bool RenameBlock(string oldName, string newName, out string error) =>
        RenameDbObject(RenameTarget.Block, oldName, newName, out error);

    public bool RenameLayer(string oldName, string newName, out string error) =>
        RenameDbObject(RenameTarget.Layer, oldName, newName, out error);

    // ==================== Drawing File Operations ====================

    public string GetDrawingFileName() => Path.GetFileName(Application.DocumentManager.MdiActiveDocument?.Name ?? "");

    /// <summary>Inserts the drawing as a block at a point the user picks; cancelling answers false with an empty error.</summary>
    public bool InsertDrawingFile(string filePath, out string error) => InsertDrawingInteractively(filePath, false, out error);

    /// <summary>Inserts the drawing at each point the user picks until they cancel.</summary>
    public bool InsertDrawingFileMultiple(string filePath, out string error) => InsertDrawingInteractively(filePath, true, out error);

    public bool InsertDrawingFileAtPoint(string filePath, Point3D insertionPoint, out string error) =>
        Run(out error, (doc, tr) => AppendInsert(tr, CurrentSpace(tr, doc.Database), DefineBlockFromDrawing(tr, doc.Database, filePath),
            new Point3d(insertionPoint.X, insertionPoint.Y, insertionPoint.Z), null));

    /// <summary>
    /// Defines the block once, then loops: a single pass when repeat is false, otherwise until a
    /// pick is not OK.
    /// </summary>
    private static bool InsertDrawingInteractively(string filePath, bool repeat, out string error) =>
        Run(out error, (doc, tr) =>
        {
            var blockId = DefineBlockFromDrawing(tr, doc.Database, filePath);
            int inserted = 0;
            do
            {
                // The prompt shows the file name without its folder or extension.
                var point = doc.Editor.GetPoint(new PromptPointOptions($"\nInsertion point for {Path.GetFileNameWithoutExtension(filePath)}: "));
                // Any non-OK status ends the loop. Inserts already made stay in place and are
                // committed.
                if (point.Status != PromptStatus.OK) break;
                // values is null, so each attribute keeps its definition's default text.
                AppendInsert(tr, CurrentSpace(tr, doc.Database), blockId, point.Value, null);
                inserted++;
            }
            while (repeat);
            // The empty message makes a cancel with nothing inserted return false with an empty
            // error, which callers can tell apart from a real failure.
            if (inserted == 0) throw new OperationCanceledException("");
        });

    // ==================== Text Operations ====================

    /// <summary>Places an MText with the contents (one paragraph per line) at a point the user picks.</summary>
    public bool CreateMText(string contents, out string error) =>
        Run(out error, (doc, tr) =>
        {
            var point = doc.Editor.GetPoint(new PromptPointOptions("\nMText location: "));
            // Cancelling throws, so nothing is added and the error carries this message.
            if (point.Status != PromptStatus.OK) throw new OperationCanceledException("MText creation cancelled.");
            // Line breaks become MText paragraph codes. \r\n is replaced first so no stray \r
            // remains, so 'A\r\nB' becomes 'A\PB'.
            var mtext = new MText { Location = point.Value, Contents = (contents ?? "").Replace("\r\n", "\n").Replace("\n", "\\P") };
            // The new entity is appended to the space and then registered with the transaction so
            // the commit keeps it.
            CurrentSpace(tr, doc.Database).AppendEntity(mtext);
            tr.AddNewlyCreatedDBObject(mtext, true);
        });

    // ==================== Regenerate Fields ====================

    public bool RegenerateFields(out string error) => Run(out error, (doc, _) => doc.Editor.Regen());

    // ==================== Document and Selection Subscriptions ====================

    /// <summary>Calls back when the pickfirst selection of the active drawing changes (or another drawing becomes active).</summary>
    public void SubscribeToSelectionChanges(Action callback)
    {
        // Replaces any earlier callback. The event handlers read this field when they fire, so
        // they always call the newest one.
        _selectionChangedCallback = callback;
        var documents = Application.DocumentManager;
        if (!_isDocumentManagerSubscribed)
        {
            _isDocumentManagerSubscribed = true;
            // A newly activated document gets its pickfirst handler, and both callbacks fire,
            // since the selection and the current layout both change with the document.
            documents.DocumentActivated += (_, e) =>
            {
                WatchDocument(e.Document);
                _selectionChangedCallback?.Invoke();
                _layoutChangedCallback?.Invoke();
            };
            // Removes destroyed documents so the set does not keep them.
            documents.DocumentToBeDestroyed += (_, e) => _watchedDocuments.Remove(e.Document);
        }
        // The document already active when subscribing raises no DocumentActivated, so it is
        // watched here; the set stops repeated calls from adding handlers.
        if (documents.MdiActiveDocument != null) WatchDocument(documents.MdiActiveDocument);
    }

    /// <summary>Calls back when another layout becomes current.</summary>
    public void SubscribeToLayoutChanges(Action callback)
    {
        // += keeps earlier callbacks, so each call adds another listener, and all of them fire on
        // every layout switch.
        _layoutChangedCallback += callback;
        if (_isLayoutManagerSubscribed) return;
        _isLayoutManagerSubscribed = true;
        // Hooked on the LayoutManager only once, guarded by the flag above.
        LayoutManager.Current.LayoutSwitched += (_, _) => _layoutChangedCallback?.Invoke();
    }

    private void WatchDocument(Document doc)
    {
        // Add returns false for a document already watched, so each document gets at most one
        // handler.
        if (_watchedDocuments.Add(doc))
            doc.ImpliedSelectionChanged += (_, _) => _selectionChangedCallback?.Invoke();
    }

    // ==================== Entity Selection and XData Operations ====================

    public List<CadEntityRef> GetAllSelectedEntities(out string error)
    {
        var entities = new List<CadEntityRef>();
        Run(out error, (doc, tr) =>
        {
            // Reads the pickfirst set. No selection or a non-OK status gives an empty list, and
            // the Run result is not checked.
            var selection = doc.Editor.SelectImplied();
            if (selection.Status != PromptStatus.OK || selection.Value == null) return;
            foreach (var id in selection.Value.GetObjectIds())
            {
                var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
                // BlockName is set only for block references and is null otherwise.
                entities.Add(new CadEntityRef { HandleHex = entity.Handle.ToString(), TypeName = entity.GetType().Name, BlockName = (entity as BlockReference)?.Name });
            }
        });
        return entities;
    }

    /// <summary>
    /// Replaces the pickfirst set with this one entity. An unparsable, unknown or erased handle
    /// fails.
    /// </summary>
    public bool SelectEntityByHandle(string handleHex, out string error) =>
        Run(out error, (doc, _) => doc.Editor.SetImpliedSelection(new[] { EntityId(doc.Database, handleHex) }));

    /// <summary>
    /// Filtering on code 1001 matches every entity that carries XData under appName.
    /// </summary>
    public bool SelectAllEntitiesWithXData(string appName, out int count, out string error) =>
        SelectAll(new SelectionFilter(new[] { new TypedValue(AppNameCode, appName) }), out count, out error);

    /// <summary>
    /// DXF codes 0 and 2 limit the selection to block references (INSERT) of the named block.
    /// </summary>
    public bool SelectBlockInserts(string blockName, out int count, out string error) =>
        SelectAll(new SelectionFilter(new[] { new TypedValue(0, "INSERT"), new TypedValue(2, blockName) }), out count, out error);

    private static bool SelectAll(SelectionFilter filter, out int count, out string error)
    {
        int selected = 0;
        bool ok = Run(out error, (doc, _) =>
        {
            var result = doc.Editor.SelectAll(filter);
            // A failed or empty SelectAll still sets an empty pickfirst set and reports 0.
            var ids = result.Status == PromptStatus.OK && result.Value != null ? result.Value.GetObjectIds() : Array.Empty<ObjectId>();
            doc.Editor.SetImpliedSelection(ids);
            selected = ids.Length;
        });
        count = selected;
        return ok;
    }

    /// <summary>Lets the user pick a block reference; cancelling answers false with the error "cancelled".</summary>
    public bool SelectBlockFromDrawing(out string blockName, out string error)
    {
        string name = "";
        bool ok = Run(out error, (doc, tr) =>
        {
            var pick = doc.Editor.GetEntity(new PromptEntityOptions("\nSelect a block: "));
            // Cancel maps to the fixed error 'cancelled' so callers can detect it. Other non-OK
            // results report that nothing was selected.
            if (pick.Status == PromptStatus.Cancel) throw new OperationCanceledException("cancelled");
            if (pick.Status != PromptStatus.OK) throw new InvalidOperationException("Nothing was selected.");
            name = (tr.GetObject(pick.ObjectId, OpenMode.ForRead) as BlockReference)?.Name
                ?? throw new InvalidOperationException("The selected object is not a block reference.");
        });
        blockName = name;
        return ok;
    }

    public XDataReadResult ReadXData(CadEntityRef entity, out string error)
    {
        var result = new XDataReadResult();
        Run(out error, (doc, tr) =>
        {
            // XData holds every application's section and is null when the entity has none, which
            // gives an empty result.
            using var buffer = OpenEntity(tr, doc.Database, entity.HandleHex, OpenMode.ForRead).XData;
            XDataAppSection? section = null;
            foreach (TypedValue value in buffer?.AsArray() ?? Array.Empty<TypedValue>())
            {
                // Each 1001 value opens a new section, and values before the first one have no
                // section and are dropped. Other values are stored as invariant-culture strings,
                // so a real 2.5 becomes '2.5'.
                if (value.TypeCode == AppNameCode)
                    result.Sections.Add(section = new XDataAppSection { AppName = (string)value.Value });
                else
                    section?.Values.Add(new XDataTypedValue(value.TypeCode, Convert.ToString(value.Value, CultureInfo.InvariantCulture) ?? ""));
            }
        });
        return result;
    }

    /// <summary>Replaces the entity's XData under <paramref name="appName"/> (registered when new); an empty list clears it.</summary>
    public bool WriteXDataForApp(
        CadEntityRef entity,
        string appName,
        List<XDataTypedValue> values,
        out string error) =>
        Run(out error, (doc, tr) =>
        {
            // Opened for write before registering, so a bad handle fails before the
            // registered-application table is touched.
            var target = OpenEntity(tr, doc.Database, entity.HandleHex, OpenMode.ForWrite);
            // The database rejects XData under an unregistered application name, so the name is
            // added to the table first when it is missing.
            RegisterApplication(tr, doc.Database, appName);
            // The buffer starts with the application name. Assigning it replaces only this
            // application's section, and with no values that section is removed.
            using var buffer = new ResultBuffer(new TypedValue(AppNameCode, appName));
            foreach (var value in values) buffer.Add(new TypedValue(value.Code, value.Value));
            target.XData = buffer;
        });

    /// <summary>Entities with the application's XData in model space and inside block definitions.</summary>
    public bool ListAllEntitiesWithPelvoniaXData(
        string appName,
        out List<PelvoniaXDataListItem> items,
        out string error)
    {
        var list = new List<PelvoniaXDataListItem>();
        bool ok = Run(out error, (doc, tr) =>
        {
            foreach (var block in BlockRecords(tr, doc.Database))
            {
                bool isModel = string.Equals(block.Name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase);
                // Keeps model space and named block definitions, and skips paper space layouts and
                // anonymous blocks.
                if (!isModel && (block.IsLayout || block.IsAnonymous)) continue;
                foreach (var entity in Entities(tr, block).Where(e => HasXData(e, appName)))
                {
                    // Model space items get Layout 'Model' and, for block references, the
                    // referenced block's name. Items inside a definition get that definition's
                    // name. XData joins the parsed pairs as KEY=value with commas, such as
                    // 'K1=a,K2=b'.
                    list.Add(new PelvoniaXDataListItem
                    {
                        Layout = isModel ? "Model" : null,
                        HandleHex = entity.Handle.ToString(),
                        AppName = appName,
                        EntityType = entity.GetType().Name,
                        BlockName = isModel ? (entity as BlockReference)?.Name : block.Name,
                        IsInsideBlockDefinition = !isModel,
                        XData = string.Join(",", KeyValues(entity, appName).Select(kv => $"{kv.Key}={kv.Value}"))
                    });
                }
            }
        });
        items = list;
        return ok;
    }

    public bool ClearXDataFromPaperSpaceEntities(string appName, out int clearedCount, out string error)
    {
        int cleared = 0;
        bool ok = Run(out error, (doc, tr) =>
        {
            // Restricted to paper space, meaning layout block records other than model space.
            foreach (var block in BlockRecords(tr, doc.Database).Where(b => b.IsLayout && !string.Equals(b.Name, BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var entity in Entities(tr, block).Where(e => HasXData(e, appName)))
                {
                    // Entities were read with read access, so each one is upgraded before its
                    // XData is replaced.
                    entity.UpgradeOpen();
                    // A buffer holding only the application name removes this application's XData
                    // and leaves other applications' sections.
                    entity.XData = new ResultBuffer(new TypedValue(AppNameCode, appName));
                    // Counts entities, not values.
                    cleared++;
                }
            }
        });
        clearedCount = cleared;
        return ok;
    }

    /// <summary>Block definitions holding entities with the application's XData, with the components they contain.</summary>
    public bool ListBlocksWithXDataEntities(
        string appName,
        out List<BlockXDataInfo> blocks,
        out string error)
    {
        var list = new List<BlockXDataInfo>();
        // Only named, non-layout definitions are listed. BlockInfo returns null for those with no
        // tagged entities, and OfType drops them.
        bool ok = Run(out error, (doc, tr) =>
            list.AddRange(BlockRecords(tr, doc.Database).Where(b => !b.IsLayout && !b.IsAnonymous)
                .Select(b => BlockInfo(tr, b, appName)).OfType<BlockXDataInfo>()));
        blocks = list;
        return ok;
    }

    public bool GetBlockTargetComponents(
        string blockName,
        string appName,
        out List<TargetComponentInfo> targets,
        out string error)
    {
        var list = new List<TargetComponentInfo>();
        // An existing block with no tagged entities gives an empty list and true; an unknown block
        // gives false.
        bool ok = Run(out error, (doc, tr) =>
            list.AddRange(BlockInfo(tr, BlockDefinition(tr, doc.Database, blockName), appName)?.TargetComponents ?? new()));
        targets = list;
        return ok;
    }

    // ==================== Additional Interface Methods ====================

    public bool BlockContainsComponent(string blockName, string appName, out bool hasComponent, out string error)
    {
        bool has = false;
        bool ok = Run(out error, (doc, tr) =>
            has = BlockInfo(tr, BlockDefinition(tr, doc.Database, blockName), appName)?.ContainsComponents ?? false);
        hasComponent = has;
        return ok;
    }

    /// <summary>Whether the entity's pelvonia.cad XData holds a component name of the allowed form.</summary>
    public bool EntityIsValidComponent(string handleHex, out bool isValidComponent, out string error)
    {
        bool valid = false;
        bool ok = Run(out error, (doc, tr) =>
        {
            // Reads under the fixed application name from PelvoniaXDataKeys, not a parameter, and
            // takes the last ComponentName pair when there are several.
            var name = KeyValues(OpenEntity(tr, doc.Database, handleHex, OpenMode.ForRead), UI.PelvoniaXDataKeys.AppName)
                .LastOrDefault(kv => string.Equals(kv.Key, UI.PelvoniaXDataKeys.ComponentName, StringComparison.OrdinalIgnoreCase)).Value;
            // A missing name is tested as '', so IsValidComponentName decides what an absent name
            // means.
            valid = XDataReadWriteUtilities.IsValidComponentName(name ?? "");
        });
        isValidComponent = valid;
        return ok;
    }

    // ==================== Helpers ====================

    /// <summary>Runs <paramref name="work"/> on the active drawing, locked and in one transaction; a thrown exception
    /// aborts the transaction and becomes the error.</summary>
    private static bool Run(out string error, Action<Document, Transaction> work)
    {
        error = "";
        // Always works on the active drawing; no method can target another open document.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            error = NoDocument;
            return false;
        }

        try
        {
            // The lock is held for the whole transaction, which is required when the drawing is
            // changed from outside a command, such as from a palette.
            using var docLock = doc.LockDocument();
            using var tr = doc.Database.TransactionManager.StartTransaction();
            work(doc, tr);
            // Reached only when work finishes. After an exception the transaction is disposed
            // without a commit, which undoes every change made in work.
            tr.Commit();
            return true;
        }
        catch (System.Exception ex)
        {
            // Keeps only the message; the exception type and stack trace are not passed on.
            error = ex.Message;
            return false;
        }
    }

    private static ObjectId EntityId(Database db, string? handleHex)
    {
        // Handles are hex strings, so '1A2F' is 6703. Null, non-hex, unknown and erased handles
        // all end in the same not-found error.
        if (long.TryParse(handleHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value) &&
            db.TryGetObjectId(new Handle(value), out var id) && !id.IsErased)
            return id;
        throw new InvalidOperationException($"Entity {handleHex} not found.");
    }

    private static Entity OpenEntity(Transaction tr, Database db, string? handleHex, OpenMode mode) =>
        tr.GetObject(EntityId(db, handleHex), mode) as Entity ?? throw new InvalidOperationException($"Object {handleHex} is not an entity.");

    /// <summary>
    /// The sequence is lazy: objects are opened as it is enumerated, so it must be consumed inside
    /// the transaction. Non-entities are dropped.
    /// </summary>
    private static IEnumerable<Entity> Entities(Transaction tr, BlockTableRecord block) =>
        block.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Entity>();

    /// <summary>
    /// Yields every block table record, including model space, paper space layouts and anonymous
    /// blocks.
    /// </summary>
    private static IEnumerable<BlockTableRecord> BlockRecords(Transaction tr, Database db) =>
        ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)).Cast<ObjectId>().Select(id => (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead));

    private static BlockTableRecord BlockDefinition(Transaction tr, Database db, string blockName)
    {
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (string.IsNullOrWhiteSpace(blockName) || !table.Has(blockName)) throw new InvalidOperationException($"Block '{blockName}' not found.");
        return (BlockTableRecord)tr.GetObject(table[blockName], OpenMode.ForRead);
    }

    /// <summary>
    /// The drawing's current space, model space or the active paper space, opened for write so
    /// entities can be appended.
    /// </summary>
    private static BlockTableRecord CurrentSpace(Transaction tr, Database db) =>
        (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

    /// <summary>
    /// Returns the name unchanged. The existence test uses '' for null, so a null name fails as not
    /// found.
    /// </summary>
    private static string ExistingLayout(string layoutName) =>
        LayoutManager.Current.LayoutExists(layoutName ?? "") ? layoutName! : throw new InvalidOperationException($"Layout '{layoutName}' not found.");

    private static BlockTableRecord LayoutBlock(Transaction tr, string layoutName)
    {
        var layout = (Layout)tr.GetObject(LayoutManager.Current.GetLayoutId(ExistingLayout(layoutName)), OpenMode.ForRead);
        return (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
    }

    /// <summary>The first block reference on the layout named in a <c>Block@Tag</c> mapping, with the mapped tag.</summary>
    private static (BlockReference? Block, string Tag) IdentificationBlock(Transaction tr, string layoutName, List<string> blockAttributeMappings)
    {
        // Mappings that BlockAttributeMapping.Parse cannot read come back null and are dropped by
        // OfType.
        var mappings = blockAttributeMappings.Select(BlockAttributeMapping.Parse).OfType<BlockAttributeMapping>().ToList();
        // Scans the layout in entity order and stops at the first reference whose block name
        // matches any mapping, ignoring case.
        foreach (var block in Entities(tr, LayoutBlock(tr, layoutName)).OfType<BlockReference>())
        {
            var mapping = mappings.FirstOrDefault(m => string.Equals(m.BlockName, block.Name, StringComparison.OrdinalIgnoreCase));
            if (mapping != null) return (block, mapping.AttributeTag);
        }
        return (null, "");
    }

    /// <summary>The layout's references to the mapped link blocks, top first.</summary>
    private static List<BlockReference> LinkBlocks(Transaction tr, string layoutName, List<TargetComponentBlockMapping> mappings) =>
        Entities(tr, LayoutBlock(tr, layoutName)).OfType<BlockReference>()
            .Where(b => mappings.Any(m => string.Equals(m.BlockName, b.Name, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(b => b.Position.Y)
            .ToList();

    /// <summary>
    /// Matches the hex handle, ignoring case, only among the blocks already collected for this
    /// layout.
    /// </summary>
    private static BlockReference LinkBlock(List<BlockReference> blocks, string blockHandle, string layoutName) =>
        blocks.FirstOrDefault(b => string.Equals(b.Handle.ToString(), blockHandle, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"Link block {blockHandle} is not on layout '{layoutName}'.");

    /// <summary>
    /// First cannot fail for blocks from LinkBlocks, which returns only names some mapping matches.
    /// When several mappings share a name, the first one wins.
    /// </summary>
    private static TargetComponentBlockMapping MappingOf(List<TargetComponentBlockMapping> mappings, BlockReference block) =>
        mappings.First(m => string.Equals(m.BlockName, block.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Attribute references are opened read-only; writes go through SetText, which upgrades them.
    /// </summary>
    private static IEnumerable<AttributeReference> Attributes(Transaction tr, BlockReference block) =>
        block.AttributeCollection.Cast<ObjectId>().Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead));

    /// <summary>
    /// The lookup ignores case, and when a block has duplicate tags the first attribute wins.
    /// </summary>
    private static Dictionary<string, AttributeReference> AttributesByTag(Transaction tr, BlockReference block) =>
        Attributes(tr, block).GroupBy(a => a.Tag, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    private static void SetText(AttributeReference attribute, string? text)
    {
        // Equal text returns early, so an attribute is opened for write only when its text
        // changes. Null counts as ''.
        if (attribute.TextString == (text ?? "")) return;
        attribute.UpgradeOpen();
        attribute.TextString = text ?? "";
    }

    /// <summary>A plain name, or the word after '#' in <c>#NAME text</c>.</summary>
    private static string ComponentNameOf(string? text)
    {
        string trimmed = (text ?? "").Trim();
        if (!trimmed.StartsWith('#')) return trimmed;
        // The name ends at the first space: '#A120 Bracket' gives 'A120', and '#A120' also gives
        // 'A120'.
        int space = trimmed.IndexOf(' ');
        return space < 0 ? trimmed[1..] : trimmed[1..space];
    }

    private static double Height(Entity entity)
    {
        // Extents are the axis-aligned world box, so a rotated block counts with its bounding-box
        // height.
        var box = entity.GeometricExtents;
        return box.MaxPoint.Y - box.MinPoint.Y;
    }

    private static void Move(Entity entity, double dx, double dy)
    {
        entity.UpgradeOpen();
        // A pure translation in X and Y that leaves Z unchanged.
        entity.TransformBy(Matrix3d.Displacement(new Vector3d(dx, dy, 0)));
    }

    private static void MoveAbove(IEnumerable<BlockReference> blocks, double y, double dy)
    {
        // A block must be more than Tolerance above y and not erased, so the reference block and
        // any block at the same height stay where they are.
        foreach (var block in blocks.Where(b => !b.IsErased && b.Position.Y > y + Tolerance)) Move(block, 0, dy);
    }

    /// <summary>Stacks the blocks upward without gaps, the first at the bottom, their right edges on the lowest block's bottom right corner.</summary>
    private static void Stack(List<BlockReference> bottomFirst)
    {
        if (bottomFirst.Count == 0) return;
        // The anchor is the block whose extents reach lowest, which for AlignLinkBlocksByHandles
        // need not be the first in the list.
        var lowest = bottomFirst.Select(b => b.GeometricExtents).MinBy(box => box.MinPoint.Y);
        double right = lowest.MaxPoint.X, bottom = lowest.MinPoint.Y;
        foreach (var block in bottomFirst)
        {
            // Extents are read before the move, so the height added below is the block's own
            // height.
            var box = block.GeometricExtents;
            // With the anchor's right edge at 200 and bottom at 10, a block spanning X to 190 and
            // Y 40..55 moves by (10, -30), and the next bottom becomes 25.
            Move(block, right - box.MaxPoint.X, bottom - box.MinPoint.Y);
            bottom += box.MaxPoint.Y - box.MinPoint.Y;
        }
    }

    /// <summary>A reference to the same block in the same space, <paramref name="dy"/> higher, with the source's attribute values or empty ones.</summary>
    private static BlockReference CopyBlock(Transaction tr, BlockReference source, double dy, bool keepValues)
    {
        // Source values are keyed by tag, ignoring case. Without them an empty dictionary is
        // passed, so every attribute of the copy becomes ''.
        var values = keepValues ? AttributesByTag(tr, source).ToDictionary(a => a.Key, a => a.Value.TextString, StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>();
        // The copy goes into the source's owner space, opened for write, at the same X and Z and
        // dy higher.
        var copy = AppendInsert(tr, (BlockTableRecord)tr.GetObject(source.OwnerId, OpenMode.ForWrite), source.BlockTableRecord,
            new Point3d(source.Position.X, source.Position.Y + dy, source.Position.Z), values);
        // Only the layer is copied; rotation, scale and other properties keep the new reference's
        // defaults.
        copy.Layer = source.Layer;
        return copy;
    }

    private static void RegisterApplication(Transaction tr, Database db, string appName)
    {
        // The table is opened for read and upgraded only when the name is missing.
        var apps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (apps.Has(appName)) return;
        apps.UpgradeOpen();
        var record = new RegAppTableRecord { Name = appName };
        apps.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    private static bool HasXData(Entity entity, string appName)
    {
        // Null means the entity has no XData for appName. The buffer is disposed either way.
        using var buffer = entity.GetXDataForApplication(appName);
        return buffer != null;
    }

    /// <summary>The <c>{"KEY":"value"}</c> strings (code 1000) stored under the application, in order.</summary>
    private static List<KeyValuePair<string, string>> KeyValues(Entity entity, string appName)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        using var buffer = entity.GetXDataForApplication(appName);
        foreach (TypedValue value in buffer?.AsArray() ?? Array.Empty<TypedValue>())
        {
            // Keeps only string values (code 1000) that parse as a key/value pair; other codes and
            // unparsable strings are skipped.
            if (value.TypeCode == 1000 && XDataReadWriteUtilities.TryParseJsonKeyValue(value.Value as string ?? "", out var key, out var text))
                pairs.Add(new(key, text));
        }
        return pairs;
    }

    /// <summary>The block's entities with the application's XData and the component names among them (null when none).</summary>
    private static BlockXDataInfo? BlockInfo(Transaction tr, BlockTableRecord block, string appName)
    {
        var tagged = Entities(tr, block).Where(e => HasXData(e, appName)).ToList();
        if (tagged.Count == 0) return null;
        // Takes one name per tagged entity, the last ComponentName pair in its XData. Entities
        // without one are dropped.
        var names = tagged
            .Select(e => KeyValues(e, appName).LastOrDefault(kv => string.Equals(kv.Key, UI.PelvoniaXDataKeys.ComponentName, StringComparison.OrdinalIgnoreCase)).Value)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList();
        // Names group ignoring case, so 'A120', 'a120' and 'B7' give A120 with quantity 2 and B7
        // with 1, each key spelled as first seen. Unit is not set here.
        return new BlockXDataInfo
        {
            BlockName = block.Name,
            HandleHex = block.Handle.ToString(),
            ContainsComponents = names.Count > 0,
            TargetComponents = names.GroupBy(n => n!, StringComparer.OrdinalIgnoreCase)
                .Select(g => new TargetComponentInfo { ComponentName = g.Key, Quantity = g.Count() })
                .ToList()
        };
    }

    /// <summary>The block named after the drawing file; defined from the file when the drawing lacks it.</summary>
    private static ObjectId DefineBlockFromDrawing(Transaction tr, Database db, string filePath)
    {
        // Checked before the block table, so a missing file fails even when a block of that name
        // already exists.
        if (!File.Exists(filePath)) throw new FileNotFoundException($"Drawing not found: {filePath}");
        string blockName = Path.GetFileNameWithoutExtension(filePath);
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // An existing block of the same name is reused and the file is not read, so 'Frame.dwg'
        // maps to the block 'Frame'.
        if (table.Has(blockName)) return table[blockName];
        // A side database with no default drawing and no document, disposed after its contents are
        // copied.
        using var source = new Database(false, true);
        source.ReadDwgFile(filePath, FileOpenMode.OpenForReadAndAllShare, true, "");
        // Copies the file's model space into a new block definition named blockName and returns
        // its id.
        return db.Insert(blockName, source, true);
    }

    /// <summary>Adds a reference to the block with an attribute reference per attribute definition: the definition's
    /// text, or the value given for its tag ("" when <paramref name="values"/> lacks the tag).</summary>
    private static BlockReference AppendInsert(Transaction tr, BlockTableRecord space, ObjectId blockId, Point3d position, IReadOnlyDictionary<string, string>? values)
    {
        var reference = new BlockReference(position, blockId);
        // The reference joins the space and the transaction before attributes are appended,
        // because attribute references are attached to a reference that is already in the
        // database.
        space.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        foreach (var definition in Entities(tr, (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead)).OfType<AttributeDefinition>())
        {
            var attribute = new AttributeReference();
            // Takes the tag, text and placement from the definition, transformed by the
            // reference's insertion transform.
            attribute.SetAttributeFromBlock(definition, reference.BlockTransform);
            // With values null the definition's default text stays; with values given, a tag
            // missing from them becomes ''.
            if (values != null) attribute.TextString = values.TryGetValue(definition.Tag, out var text) ? text : "";
            reference.AttributeCollection.AppendAttribute(attribute);
            tr.AddNewlyCreatedDBObject(attribute, true);
        }
        return reference;
    }
}
