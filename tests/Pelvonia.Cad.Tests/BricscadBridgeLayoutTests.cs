using Bricscad.ApplicationServices;
using Pelvonia.Cad.Panel.CadConnectors.Bricscad;
using Pelvonia.Cad.Panel.Models;
using Teigha.DatabaseServices;
using Teigha.Geometry;
using Xunit;

namespace Pelvonia.Cad.Tests;

[Collection("BricsCAD stand-in")]
public class BricscadBridgeLayoutTests
{
    /// <summary>
    /// The paper layout a new drawing has next to Model.
    /// </summary>
    private const string Sheet = "Layout1";
    private readonly BricscadCadBridge _bridge = new();
    /// <summary>
    /// LINK rows: NAME holds the component name, QTY the quantity, UNIT the unit.
    /// </summary>
    private readonly List<TargetComponentBlockMapping> _links = new()
    {
        new() { BlockName = "LINK", NameAttributeTag = "NAME", QuantityAttributeTag = "QTY", UnitAttributeTag = "UNIT" }
    };

    /// <summary>A new drawing whose block LINK is a 20 x 5 frame with the attributes NAME, QTY and UNIT.</summary>
    private static Document DrawingWithLinkBlock()
    {
        var doc = StandInDrawing.New();
        // A 20 x 5 frame, so a link row is 5 high, the height the row tests step by.
        StandInDrawing.DefineBlock(doc.Database, "LINK",
            new Line(new Point3d(0, 0, 0), new Point3d(20, 0, 0)), new Line(new Point3d(20, 0, 0), new Point3d(20, 5, 0)),
            new Line(new Point3d(20, 5, 0), new Point3d(0, 5, 0)), new Line(new Point3d(0, 5, 0), new Point3d(0, 0, 0)),
            StandInDrawing.Tag("NAME", 1), StandInDrawing.Tag("QTY", 1), StandInDrawing.Tag("UNIT", 1));
        return doc;
    }

    /// <summary>
    /// Link rows go into paper space; omitted quantity and unit are written as empty text.
    /// </summary>
    private BlockReference Link(Document doc, double x, double y, string name, string quantity = "", string unit = "") =>
        StandInDrawing.Insert(doc, "LINK", new Point3d(x, y, 0), BlockTableRecord.PaperSpace, ("NAME", name), ("QTY", quantity), ("UNIT", unit));

    private List<LinkBlockRow> Rows()
    {
        // The error is the assertion message, so a failing read shows why.
        Assert.True(_bridge.GetLayoutLinkBlocks(Sheet, _links, out var rows, out _, out var error), error);
        return rows;
    }

    [Fact]
    public void Layouts_are_listed_created_renamed_activated_and_deleted()
    {
        StandInDrawing.New();
        int switches = 0, layoutsTabSwitches = 0; // the panel and the Layouts tab both listen
        _bridge.SubscribeToLayoutChanges(() => switches++);
        _bridge.SubscribeToLayoutChanges(() => layoutsTabSwitches++);

        var layouts = _bridge.GetAllLayouts(out _);
        // Model comes first and is the only one flagged as model space.
        Assert.Equal(new[] { ("Model", true), (Sheet, false) }, layouts.Select(l => (l.Name, l.IsModelSpace)));
        Assert.All(layouts, l => Assert.False(string.IsNullOrEmpty(l.HandleHex)));

        Assert.True(_bridge.CreateLayout("Sheet 2", out _));
        // Layout names are compared case-insensitively.
        Assert.False(_bridge.CreateLayout("layout1", out var error));
        Assert.Equal("A layout named 'layout1' already exists.", error);
        Assert.True(_bridge.RenameLayout("Sheet 2", "S2", out _));
        Assert.False(_bridge.RenameLayout("S2", Sheet, out error));
        Assert.Equal("A layout named 'Layout1' already exists.", error);

        Assert.True(_bridge.ActivateLayout("S2", out _));
        Assert.True(_bridge.GetCurrentActiveLayout(out var current, out _));
        // Both subscribers are called, each once per activation.
        Assert.Equal(("S2", 1, 1), (current, switches, layoutsTabSwitches));
        Assert.False(_bridge.ActivateLayout("S3", out error));
        Assert.Equal("Layout 'S3' not found.", error);

        Assert.False(_bridge.DeleteLayout("Model", out error));
        Assert.Equal("The Model layout cannot be deleted.", error);
        Assert.True(_bridge.DeleteLayout("S2", out _));
        Assert.Equal(new[] { "Model", Sheet }, _bridge.GetAllLayouts(out _).Select(l => l.Name));
        Assert.True(_bridge.GetCurrentActiveLayout(out current, out _));
        // After the active layout is deleted, Model is the current one.
        Assert.Equal("Model", current);
    }

    [Fact]
    public void The_identification_block_gives_the_component_name_and_attributes_and_keeps_fields_when_written()
    {
        var doc = StandInDrawing.New();
        StandInDrawing.DefineBlock(doc.Database, "TITLE", StandInDrawing.Tag("CMP"), StandInDrawing.Tag("DESC", 2), StandInDrawing.Tag("DATE", 4));
        // The trailing space in CMP is kept in the drawing and dropped only when the name is read.
        var title = StandInDrawing.Insert(doc, "TITLE", new Point3d(0, 0, 0), BlockTableRecord.PaperSpace, ("CMP", "PLATE-01 "), ("DESC", "old"), ("DATE", "2026-01-01"));
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var date = (AttributeReference)tr.GetObject(title.AttributeCollection.Cast<ObjectId>().Last(), OpenMode.ForWrite);
            // A field on DATE: it is reported as a field and writes leave it alone.
            date.SetField(new Field("%<\\AcVar SaveDate>%"));
            tr.Commit();
        }
        // Mappings are BLOCK@TAG; FRAME has no reference here, so TITLE@CMP is the one that
        // matches.
        var mappings = new List<string> { "FRAME@NAME", "TITLE@CMP" };

        Assert.True(_bridge.GetLayoutComponentName(Sheet, mappings, out var name, out _));
        Assert.Equal("PLATE-01", name);
        Assert.True(_bridge.GetLayoutIdentificationBlockAttributes(Sheet, mappings, out var attributes, out var isField, out _));
        Assert.Equal(new[] { "CMP", "DESC", "DATE" }, attributes.Keys);
        Assert.Equal(new[] { false, false, true }, isField.Values);

        Assert.True(_bridge.SetLayoutIdentificationBlockAttributes(Sheet, mappings, new() { ["DESC"] = "new", ["DATE"] = "today" }, out _));
        // CMP is unchanged, DESC is written, and DATE keeps its text because it holds a field.
        Assert.Equal(new[] { ("CMP", "PLATE-01 "), ("DESC", "new"), ("DATE", "2026-01-01") }, StandInDrawing.Attributes(title));

        // A layout without the identification block reads as empty, but writing to it fails.
        Assert.True(_bridge.GetLayoutIdentificationBlockAttributes("Model", mappings, out attributes, out _, out _));
        Assert.Empty(attributes);
        Assert.False(_bridge.SetLayoutIdentificationBlockAttributes("Model", mappings, new() { ["DESC"] = "x" }, out var error));
        Assert.Equal("Layout 'Model' has no identification block.", error);
        Assert.False(_bridge.GetLayoutComponentName("Sheet 9", mappings, out _, out error));
        Assert.Equal("Layout 'Sheet 9' not found.", error);
    }

    [Fact]
    public void Link_rows_are_read_a_row_inserted_and_one_deleted_with_the_stack_moving_and_then_aligned_in_a_given_order()
    {
        var doc = DrawingWithLinkBlock();
        // Rows at y = 0, 5 and 10.
        var a = Link(doc, 100, 0, "A", "1");
        var b = Link(doc, 100, 5, "B");
        // At x = 97, off from the others, so the alignment below has something to move.
        var c = Link(doc, 97, 10, "C");
        // A paper-space line, not a link block, so it is not a row.
        StandInDrawing.Line(doc, 50, BlockTableRecord.PaperSpace);

        var rows = Rows();
        // Rows are listed top to bottom, by descending Y.
        Assert.Equal(new[] { ("C", 10.0), ("B", 5.0), ("A", 0.0) }, rows.Select(r => (r.Attributes["NAME"], r.YPosition)));
        Assert.True(_bridge.GetLayoutLinkBlocks(Sheet, _links, out _, out var tags, out _));
        Assert.Equal(new[] { "NAME", "QTY", "UNIT" }, tags);
        Assert.True(_bridge.GetLinkBlockMinBBoxHeight(Sheet, _links, out double height, out _));
        // The frame's height: 0 to 5.
        Assert.Equal(5, height);

        Assert.True(_bridge.InsertBlockAndMoveAboveUp(b.Handle.ToString(), Sheet, _links, height, out var added, out _));
        // The new empty row goes one height above B at 10, and C moves up from 10 to 15.
        Assert.Equal(new[] { ("C", 15.0), ("", 10.0), ("B", 5.0), ("A", 0.0) }, Rows().Select(r => (r.Attributes["NAME"], r.YPosition)));
        Assert.True(_bridge.DeleteBlockAndMoveAboveDown(a.Handle.ToString(), Sheet, _links, height, out _));
        Assert.Equal(new[] { c.Handle.ToString(), added, b.Handle.ToString() }, Rows().Select(r => r.BlockHandle));
        // Removing A at 0 moves every row above it down 5: 15, 10, 5 become 10, 5, 0.
        Assert.Equal(new[] { 10.0, 5.0, 0.0 }, Rows().Select(r => r.YPosition));

        // C then B are put at the bottom in the given order, and the unlisted row goes above them.
        Assert.True(_bridge.AlignLinkBlocksByHandles(Sheet, _links, new() { c.Handle.ToString(), b.Handle.ToString() }, out _));
        Assert.Equal(new[] { (added, 10.0), (b.Handle.ToString(), 5.0), (c.Handle.ToString(), 0.0) }, Rows().Select(r => (r.BlockHandle, r.YPosition)));
        // C is also moved to x = 100, where the other rows stand.
        Assert.Equal(new Point3d(100, 0, 0), c.Position);
        Assert.False(_bridge.DeleteBlockAndMoveAboveDown("FFFF", Sheet, _links, height, out var error));
        Assert.Equal("Link block FFFF is not on layout 'Layout1'.", error);
    }

    [Fact]
    public void Target_components_read_plain_and_hash_names_and_are_written_back_with_the_rows()
    {
        var doc = DrawingWithLinkBlock();
        // For a name starting with "#", the component is the text up to the first space,
        // "BOLT-M8"; an empty unit reads as "pcs".
        Link(doc, 0, 10, "#BOLT-M8 hex bolt", "4", "");
        // A row with an empty name is not a target component.
        Link(doc, 0, 5, "");
        // A quantity that is not a number reads as 1.
        Link(doc, 0, 0, "PLATE", "x", "kg");

        Assert.True(_bridge.GetLayoutTargetComponents(Sheet, _links, out var targets, out _));
        Assert.Equal(new[] { ("BOLT-M8", 4, "pcs"), ("PLATE", 1, "kg") }, targets.Select(t => (t.ComponentName, t.Quantity, t.Unit)));

        targets = new() { new() { ComponentName = "bolt-m8", Quantity = 2 }, new() { ComponentName = "NUT", Quantity = 8 } };
        Assert.True(_bridge.SetLayoutTargetComponents(Sheet, _links, targets, out _));
        var rows = Rows();
        // Targets fill rows from the top. "bolt-m8" matches the hash row case-insensitively, so
        // its full text is kept; rows left over are cleared.
        Assert.Equal(new[] { ("#BOLT-M8 hex bolt", "2", "pcs"), ("NUT", "8", "pcs"), ("", "", "") },
            rows.Select(r => (r.Attributes["NAME"], r.Attributes["QTY"], r.Attributes["UNIT"])));

        // Rows are written back exactly as edited.
        rows[2].Attributes["NAME"] = "WASHER";
        Assert.True(_bridge.SetLayoutLinkBlocks(Sheet, _links, rows, out _));
        Assert.Equal("WASHER", Rows()[2].Attributes["NAME"]);
        // 4 targets for 3 rows: refused, no rows are added.
        targets.AddRange(targets.ToList());
        Assert.False(_bridge.SetLayoutTargetComponents(Sheet, _links, targets, out var error));
        Assert.Equal("Layout 'Layout1' has 3 link block(s) for 4 target component(s).", error);
    }
}
