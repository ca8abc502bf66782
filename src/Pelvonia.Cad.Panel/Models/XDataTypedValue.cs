namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// One XData value (group code and text) as read from or written to a CAD entity.
/// </summary>
public sealed class XDataTypedValue
{
    /// <summary>
    /// Text is kept as a string whatever the group code.
    /// </summary>
    public XDataTypedValue(int code, string value)
    {
        Code = code;
        Value = value;
    }

    /// <summary>DXF group code (1000 = string).</summary>
    public int Code { get; }

    public string Value { get; }
}
