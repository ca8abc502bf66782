using Bricscad.ApplicationServices;
using Pelvonia.Cad.Panel.CadConnectors.Bricscad;
using Pelvonia.Cad.Panel.Models;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace Pelvonia.Cad.Tests;

/// <summary>Builds drawings in the BricsCAD stand-in through its API, as a user would have drawn them.</summary>
internal static class StandInDrawing
{
    /// <summary>
    /// Application name that the bridge writes XData under and that every listing, selection and
    /// clearing call below filters on.
    /// </summary>
    public const string App = "pelvonia.cad";

    /// <summary>Opens a new drawing; it becomes the active one.</summary>
    public static Document New() => Application.DocumentManager.Add("");

    /// <summary>
    /// Appends the entity to the current space, or to the block table record named by space such as
    /// ModelSpace or PaperSpace. It registers the entity with the transaction and commits. The same
    /// entity is returned so callers can take its Handle or ObjectId.
    /// </summary>
    public static T Add<T>(Document doc, T entity, string? space = null) where T : Entity
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var table = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
        var block = (BlockTableRecord)tr.GetObject(space == null ? doc.Database.CurrentSpaceId : table[space], OpenMode.ForWrite);
        block.AppendEntity(entity);
        tr.AddNewlyCreatedDBObject(entity, true);
        tr.Commit();
        return entity;
    }

    /// <summary>
    /// A 10-unit horizontal line from (0, y) to (10, y); for example, Line(doc, 5) runs from (0, 5)
    /// to (10, 5). Tests vary y only to get distinct lines.
    /// </summary>
    public static Line Line(Document doc, double y = 0, string? space = null) => Add(doc, new Line(new Point3d(0, y, 0), new Point3d(10, y, 0)), space);

    /// <summary>
    /// Adds a new block table record under name and puts the given entities in it, so they sit
    /// inside a block definition rather than in any layout. The table is opened ForWrite because a
    /// record is added.
    /// </summary>
    public static void DefineBlock(Database db, string name, params Entity[] entities)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        var block = new BlockTableRecord { Name = name };
        table.Add(block);
        tr.AddNewlyCreatedDBObject(block, true);
        foreach (var e in entities)
        {
            block.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }
        tr.Commit();
    }

    /// <summary>
    /// An attribute definition at (1, y) with the given tag and default text. Insert falls back to
    /// that default text when no value is given for the tag.
    /// </summary>
    public static AttributeDefinition Tag(string tag, double y = 0, string text = "") =>
        new() { Tag = tag, TextString = text, Position = new Point3d(1, y, 0), Height = 1 };

    /// <summary>Inserts the block with an attribute reference per definition, valued from <paramref name="values"/>.</summary>
    public static BlockReference Insert(Document doc, string blockName, Point3d at, string? space = null, params (string Tag, string Value)[] values)
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var table = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
        var owner = (BlockTableRecord)tr.GetObject(space == null ? doc.Database.CurrentSpaceId : table[space], OpenMode.ForWrite);
        var reference = new BlockReference(at, table[blockName]);
        owner.AppendEntity(reference);
        tr.AddNewlyCreatedDBObject(reference, true);
        // Walks the block definition and makes one attribute reference per attribute definition,
        // in definition order. Each is placed through the reference's BlockTransform, and all
        // other entities in the block are skipped.
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(table[blockName], OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition definition) continue;
            var attribute = new AttributeReference();
            attribute.SetAttributeFromBlock(definition, reference.BlockTransform);
            // FirstOrDefault on the tuple array gives (null, null) when no tag matches, so ??
            // falls back to the definition's default. For example, TITLE inserted with no values
            // keeps DRAWING_NO as "".
            attribute.TextString = values.FirstOrDefault(v => v.Tag == definition.Tag).Value ?? definition.TextString;
            reference.AttributeCollection.AppendAttribute(attribute);
            tr.AddNewlyCreatedDBObject(attribute, true);
        }
        tr.Commit();
        return reference;
    }

    /// <summary>
    /// The bridge finds entities by the hexadecimal text of their handle, so every reference to an
    /// entity goes through Handle.ToString().
    /// </summary>
    public static CadEntityRef Ref(Entity e) => new() { HandleHex = e.Handle.ToString() };

    /// <summary>
    /// Encodes each pair as one JSON key/value string and fails the test at once if the bridge
    /// reports failure. The first test shows each pair reading back as its own code-1000 value,
    /// such as {"COMPONENT_NAME":"P-01"}.
    /// </summary>
    public static void SetXData(BricscadCadBridge bridge, Entity e, params (string Key, string Value)[] pairs) =>
        Assert.True(bridge.WriteXDataForApp(Ref(e), App, pairs.Select(p => XDataReadWriteUtilities.EncodeJsonKeyValue(p.Key, p.Value)).ToList(), out _));

    /// <summary>
    /// Reads every entity of type T in the named space in the record's enumeration order. The
    /// insertion test relies on that order when it takes inserts[0] as the first one placed. ToList
    /// runs before the transaction is disposed.
    /// </summary>
    public static List<T> Entities<T>(Document doc, string space) where T : Entity
    {
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var table = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
        return ((BlockTableRecord)tr.GetObject(table[space], OpenMode.ForRead)).Cast<ObjectId>()
            .Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
    }

    /// <summary>
    /// Opens a transaction on the reference's own database and reads its attribute references as
    /// (tag, text) pairs in collection order.
    /// </summary>
    public static List<(string Tag, string Text)> Attributes(BlockReference reference)
    {
        using var tr = reference.Database!.TransactionManager.StartTransaction();
        return reference.AttributeCollection.Cast<ObjectId>()
            .Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead)).Select(a => (a.Tag, a.TextString)).ToList();
    }
}

[Collection("BricsCAD stand-in")]
public class BricscadBridgeEntityTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets a fresh bridge.
    /// </summary>
    private readonly BricscadCadBridge _bridge = new();

    [Fact]
    public void XData_written_is_read_back_and_an_empty_list_clears_only_that_application()
    {
        var doc = StandInDrawing.New();
        var line = StandInDrawing.Line(doc);
        // XData under another application is written first, so the later clear can show that it
        // stays in place.
        Assert.True(_bridge.WriteXDataForApp(StandInDrawing.Ref(line), "OTHER", new() { new XDataTypedValue(1000, "keep") }, out _));
        StandInDrawing.SetXData(_bridge, line, ("COMPONENT_NAME", "P-01"), ("COATING", "zinc, hot"));

        var read = _bridge.ReadXData(StandInDrawing.Ref(line), out var error);
        Assert.Equal("", error);
        var section = Assert.Single(read.Sections, s => s.AppName == StandInDrawing.App);
        Assert.Equal(new[] { "{\"COMPONENT_NAME\":\"P-01\"}", "{\"COATING\":\"zinc, hot\"}" }, section.Values.Select(v => v.Value));
        Assert.All(section.Values, v => Assert.Equal(1000, v.Code));

        // An empty value list removes only the pelvonia.cad section, leaving OTHER as the one
        // application still read back.
        Assert.True(_bridge.WriteXDataForApp(StandInDrawing.Ref(line), StandInDrawing.App, new(), out _));
        Assert.Equal(new[] { "OTHER" }, _bridge.ReadXData(StandInDrawing.Ref(line), out _).Sections.Select(s => s.AppName));

        // A handle that names no entity makes the write fail, with a message that names the
        // handle.
        Assert.False(_bridge.WriteXDataForApp(new CadEntityRef { HandleHex = "FFFF" }, StandInDrawing.App, new(), out error));
        Assert.Equal("Entity FFFF not found.", error);
    }

    [Fact]
    public void Listing_finds_model_space_entities_and_those_inside_block_definitions_but_not_paper_space()
    {
        var doc = StandInDrawing.New();
        var model = StandInDrawing.Line(doc);
        StandInDrawing.SetXData(_bridge, model, ("COMPONENT_NAME", "BEAM-1"), ("COMPONENT_TYPE", "beam"));
        // An untagged model-space line, which the listing must leave out.
        StandInDrawing.Line(doc, 5);
        // A tagged paper-space line, which the listing skips and the clear at the end removes.
        var paper = StandInDrawing.Line(doc, 0, BlockTableRecord.PaperSpace);
        StandInDrawing.SetXData(_bridge, paper, ("COMPONENT_NAME", "STRAY"));
        var inner = new[] { new Line(), new Line(), new Line() };
        StandInDrawing.DefineBlock(doc.Database, "FRAME", inner);
        StandInDrawing.SetXData(_bridge, inner[0], ("COMPONENT_NAME", "BOLT"));
        // These names differ only in case, and the block summary below counts BOLT and bolt as one
        // component with quantity 2, reported as BOLT.
        StandInDrawing.SetXData(_bridge, inner[1], ("COMPONENT_NAME", "bolt"));

        Assert.True(_bridge.ListAllEntitiesWithPelvoniaXData(StandInDrawing.App, out var items, out _));
        // The three items are the beam in model space plus the two tagged lines inside FRAME. The
        // untagged lines and the paper-space line are left out.
        Assert.Equal(3, items.Count);
        var beam = Assert.Single(items, i => !i.IsInsideBlockDefinition);
        Assert.Equal(("Model", model.Handle.ToString(), "Line", "BEAM-1", "beam"), (beam.Layout, beam.HandleHex, beam.EntityType, beam.ComponentName, beam.ComponentType));
        Assert.All(items.Where(i => i.IsInsideBlockDefinition), i => Assert.Equal("FRAME", i.BlockName));

        Assert.True(_bridge.ListBlocksWithXDataEntities(StandInDrawing.App, out var blocks, out _));
        var frame = Assert.Single(blocks);
        Assert.True(frame.ContainsComponents);
        var bolt = Assert.Single(frame.TargetComponents);
        Assert.Equal(("BOLT", 2), (bolt.ComponentName, bolt.Quantity));

        // Only the paper-space line carried XData there, so exactly one entity is cleared.
        Assert.True(_bridge.ClearXDataFromPaperSpaceEntities(StandInDrawing.App, out int cleared, out _));
        Assert.Equal(1, cleared);
        Assert.Empty(_bridge.ReadXData(StandInDrawing.Ref(paper), out _).Sections);
    }

    [Fact]
    public void Select_all_with_XData_sets_the_pickfirst_selection_and_calls_the_subscriber()
    {
        var doc = StandInDrawing.New();
        var tagged = new[] { StandInDrawing.Line(doc), StandInDrawing.Line(doc, 2) };
        StandInDrawing.Line(doc, 4);
        foreach (var line in tagged) StandInDrawing.SetXData(_bridge, line, ("COMPONENT_NAME", "X" + line.Handle));
        int changes = 0;
        // changes counts subscriber calls, and the test expects one call for the whole selection
        // rather than one per entity.
        _bridge.SubscribeToSelectionChanges(() => changes++);

        Assert.True(_bridge.SelectAllEntitiesWithXData(StandInDrawing.App, out int count, out _));

        Assert.Equal(2, count);
        Assert.Equal(1, changes);
        var selected = _bridge.GetAllSelectedEntities(out _);
        // Selection comes back in creation order, with the untagged third line left out.
        Assert.Equal(tagged.Select(l => l.Handle.ToString()), selected.Select(s => s.HandleHex));
        Assert.All(selected, s => Assert.Equal("Line", s.TypeName));
    }

    [Fact]
    public void A_closed_drawing_is_let_go_by_the_selection_subscriber()
    {
        // The subscription exists before the drawing is opened. The test then expects the closed
        // document to be collectable, which fails if anything still held from the bridge keeps a
        // strong reference to it.
        _bridge.SubscribeToSelectionChanges(() => { });

        var closed = OpenAndClose();
        // The sequence collects, runs pending finalizers and collects again, so that objects
        // released by finalizers are reclaimed before IsAlive is read.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();

        Assert.False(closed.IsAlive);
    }

    /// <summary>
    /// NoInlining keeps the Document local inside this frame, so no variable of the calling test
    /// roots it while the collector runs.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static WeakReference OpenAndClose()
    {
        var doc = StandInDrawing.New();
        Application.DocumentManager.Close(doc);
        return new WeakReference(doc);
    }

    [Fact]
    public void A_block_drawing_saved_by_the_stand_in_is_inserted_at_picked_points_with_its_attributes()
    {
        string folder = Directory.CreateTempSubdirectory("pelvonia-dwg").FullName;
        try
        {
            string path = Path.Combine(folder, "LINK.dwg");
            // A bare database with a line and two attribute definitions straight in its current
            // space, saved as LINK.dwg. The test expects the file name to become the block name.
            using (var source = new Database(true, true))
            {
                using var tr = source.TransactionManager.StartTransaction();
                var space = (BlockTableRecord)tr.GetObject(source.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var e in new Entity[] { new Line(new Point3d(0, 0, 0), new Point3d(20, 5, 0)), StandInDrawing.Tag("NAME", 1, "#?"), StandInDrawing.Tag("QTY", 3, "1") })
                {
                    space.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                }
                tr.Commit();
                source.SaveAs(path, DwgVersion.Current);
            }
            var doc = StandInDrawing.New();
            // One queued point serves the first insert. The second insert finds nothing queued and
            // fails with an empty message, which is how a cancel is reported here.
            doc.Editor.QueueInput(new Point3d(100, 50, 0));

            Assert.True(_bridge.InsertDrawingFile(path, out _));
            Assert.False(_bridge.InsertDrawingFile(path, out var cancelled));
            Assert.Equal("", cancelled);
            // Two points for the multiple insert, which the test expects to place one copy per
            // queued point. Together with the first insert that makes 1 + 2 = 3 references.
            doc.Editor.QueueInput(new Point3d(0, 0, 0));
            doc.Editor.QueueInput(new Point3d(0, 10, 0));
            Assert.True(_bridge.InsertDrawingFileMultiple(path, out _));

            var inserts = StandInDrawing.Entities<BlockReference>(doc, BlockTableRecord.ModelSpace);
            Assert.Equal(3, inserts.Count);
            Assert.All(inserts, i => Assert.Equal("LINK", i.Name));
            // The source file's defaults, NAME "#?" and QTY "1", are copied into the first insert
            // in definition order.
            Assert.Equal(new[] { ("NAME", "#?"), ("QTY", "1") }, StandInDrawing.Attributes(inserts[0]));
            using var check = doc.Database.TransactionManager.StartTransaction();
            var qty = (AttributeReference)check.GetObject(inserts[0].AttributeCollection.Cast<ObjectId>().Last(), OpenMode.ForRead);
            // QTY was defined at (1, 3) and the first insert went to (100, 50), so its attribute
            // sits at (101, 53).
            Assert.Equal(new Point3d(101, 53, 0), qty.Position);
        }
        finally
        {
            // Removes the folder and the saved drawing even when an assertion has failed.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void Picking_a_block_gives_its_name_and_tags_a_cancel_gives_cancelled_and_other_objects_are_refused()
    {
        var doc = StandInDrawing.New();
        // REV sits at y = 2, and the line in the block yields no tag.
        StandInDrawing.DefineBlock(doc.Database, "TITLE", new Line(), StandInDrawing.Tag("DRAWING_NO"), StandInDrawing.Tag("REV", 2));
        var title = StandInDrawing.Insert(doc, "TITLE", new Point3d(0, 0, 0));
        var line = StandInDrawing.Line(doc);

        // The queued ObjectId stands for the user picking the title block reference.
        doc.Editor.QueueInput(title.ObjectId);
        Assert.True(_bridge.SelectBlockFromDrawing(out var name, out _));
        Assert.Equal("TITLE", name);
        Assert.True(_bridge.GetBlockDefinitionAttributes(name, out var tags, out _));
        Assert.Equal(new[] { "DRAWING_NO", "REV" }, tags);

        // With nothing queued the pick counts as cancelled, and the error reads exactly
        // "cancelled".
        Assert.False(_bridge.SelectBlockFromDrawing(out _, out var error));
        Assert.Equal("cancelled", error);
        doc.Editor.QueueInput(line.ObjectId);
        Assert.False(_bridge.SelectBlockFromDrawing(out _, out error));
        Assert.Equal("The selected object is not a block reference.", error);
        Assert.False(_bridge.GetBlockDefinitionAttributes("NONE", out _, out error));
        Assert.Equal("Block 'NONE' not found.", error);
    }

    [Fact]
    public void Renaming_refuses_empty_and_taken_names_and_takes_the_same_name_as_done()
    {
        var doc = StandInDrawing.New();
        StandInDrawing.DefineBlock(doc.Database, "A");
        StandInDrawing.DefineBlock(doc.Database, "B");
        var reference = StandInDrawing.Insert(doc, "A", new Point3d(0, 0, 0));

        // A whitespace-only name counts as empty.
        Assert.False(_bridge.RenameBlock("A", " ", out var error));
        Assert.Equal("New block name is empty.", error);
        // "a" differs from "A" only in case and is accepted. The next call still finds the block
        // as "A" and refuses "b" because B exists, so both block lookups ignore case.
        Assert.True(_bridge.RenameBlock("A", "a", out _));
        Assert.False(_bridge.RenameBlock("A", "b", out error));
        Assert.Equal("A block named 'b' already exists.", error);
        Assert.False(_bridge.RenameLayer("MISSING", "L2", out error));
        Assert.Equal("No layer named 'MISSING' exists.", error);

        // The existing reference follows its renamed definition, so its Name now reads C.
        Assert.True(_bridge.RenameBlock("A", "C", out _));
        Assert.Equal("C", reference.Name);
    }
}
