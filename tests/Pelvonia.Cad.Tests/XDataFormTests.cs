/*
 * Checks the XData value format, where each value carries one key and value as a JSON object, and
 * checks that component names keep to a limited character set.
 */
using Pelvonia.Cad.Panel.Models;
using Xunit;

namespace Pelvonia.Cad.Tests;

public class XDataFormTests
{
    [Fact]
    public void Each_value_holds_one_key_as_json_and_anything_else_is_not_a_pair()
    {
        var encoded = XDataReadWriteUtilities.EncodeJsonKeyValue("NOTE", "Träger \"HEA\" 200");

        // Group code 1000 holds the text, with its quotes escaped by JSON.
        Assert.Equal((1000, "{\"NOTE\":\"Träger \\\"HEA\\\" 200\"}"), (encoded.Code, encoded.Value));
        Assert.True(XDataReadWriteUtilities.TryParseJsonKeyValue(encoded.Value, out var key, out var value));
        Assert.Equal(("NOTE", "Träger \"HEA\" 200"), (key, value));
        // Two keys in one object, or a plain key=value string, fail to parse.
        Assert.False(XDataReadWriteUtilities.TryParseJsonKeyValue("{\"A\":\"1\",\"B\":\"2\"}", out _, out _));
        Assert.False(XDataReadWriteUtilities.TryParseJsonKeyValue("COMPONENT_NAME=X", out _, out _));
    }

    [Fact]
    public void Component_names_take_letters_digits_dash_underscore_and_dot_only()
    {
        Assert.True(XDataReadWriteUtilities.IsValidComponentName("BEAM-HEA200_2.1"));
        Assert.All(new[] { "", "BEAM 1", "#BEAM", "BEAM/1" }, n => Assert.False(XDataReadWriteUtilities.IsValidComponentName(n)));
    }
}
