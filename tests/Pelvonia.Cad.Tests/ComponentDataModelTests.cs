using Pelvonia.Cad.Panel.Models;
using Xunit;

namespace Pelvonia.Cad.Tests;

/// <summary>The XData tab's model: static rows follow the configured keys; raw pairs end with one empty pair.</summary>
public class ComponentDataModelTests
{
    [Fact]
    public void StaticRowsFollowConfiguredKeys()
    {
        var model = new ComponentDataModel();
        model.SetStaticAttributeKeys(new() { "MATERIAL", "WEIGHT" });
        model.SetStaticXDataKeys(new() { "DESCRIPTION" });
        // Keys are matched case-insensitively: "material" sets the MATERIAL row.
        model.SetStaticAttributeValue("material", "steel");

        // New keys keep the values of keys that stay and drop rows for keys that go, such as
        // WEIGHT.
        model.SetStaticAttributeKeys(new() { "MATERIAL", "FINISH" });

        Assert.Equal(new object[] { "MATERIAL", "FINISH" }, model.StaticAttributeRows.Select(r => r.Tag!));
        Assert.Equal("steel", model.StaticAttributeRows[0].Value);
        Assert.Equal(new object[] { "DESCRIPTION" }, model.StaticXDataRows.Select(r => r.Tag!));
        var shown = model.FilteredComponentInfoRows.Select(r => r.Tag).ToList();
        Assert.Contains("FINISH", shown);
        Assert.Contains("DESCRIPTION", shown);
        Assert.DoesNotContain("WEIGHT", shown);
    }

    [Fact]
    public void RawPairsEndWithExactlyOneEmptyPair()
    {
        var model = new ComponentDataModel();
        // Cleared first so the count starts from the one pair added here.
        model.RawXDataPairs.Clear();
        model.RawXDataPairs.Add(new XDataKeyValuePair { Key = "COMPONENT_NAME", Value = "C1", IsReadOnly = true });
        model.EnsureEmptyRawXDataRow();
        Assert.Equal(2, model.RawXDataPairs.Count);

        model.RawXDataPairs[1].Key = "COLOR";           // typing into the empty pair
        // Typing into the trailing empty pair appends a new empty one.
        Assert.Equal(3, model.RawXDataPairs.Count);
        Assert.Equal("", model.RawXDataPairs[2].Key);

        model.RawXDataPairs[1].Key = "";                // emptied again
        // Emptying it again removes the extra, so exactly one empty pair is left.
        Assert.Equal(2, model.RawXDataPairs.Count);
        // Calling it again adds nothing.
        model.EnsureEmptyRawXDataRow();
        Assert.Equal(2, model.RawXDataPairs.Count);
    }
}
