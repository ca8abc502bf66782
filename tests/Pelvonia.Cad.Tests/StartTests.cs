using Pelvonia.Cad.Panel.CadConnectors;
using Pelvonia.Cad.Panel.Models;
using Xunit;

namespace Pelvonia.Cad.Tests;

[Collection("BricsCAD stand-in")]
public class StartTests
{
    [Fact]
    public void Factory_gives_the_running_BricsCAD_a_bridge_to_its_active_drawing()
    {
        var doc = StandInDrawing.New();
        var line = StandInDrawing.Line(doc);

        var bridge = CadBridgeFactory.Create();

        Assert.NotNull(bridge);
        Assert.True(bridge!.WriteXDataForApp(StandInDrawing.Ref(line), StandInDrawing.App,
            new() { XDataReadWriteUtilities.EncodeJsonKeyValue("COMPONENT_NAME", "C-01") }, out var error), error);
        Assert.True(bridge.ListAllEntitiesWithPelvoniaXData(StandInDrawing.App, out var items, out error), error);
        Assert.Equal("C-01", Assert.Single(items).ComponentName);
    }
}
