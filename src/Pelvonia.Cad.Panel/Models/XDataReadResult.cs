namespace Pelvonia.Cad.Panel.Models;

/// <summary>
/// The XData of one entity, grouped by registered application.
/// </summary>
public sealed class XDataReadResult
{
    /// <summary>
    /// Settable, while each section's Values list is get-only.
    /// </summary>
    public List<XDataAppSection> Sections { get; set; } = new();
}

/// <summary>
/// The values stored under one registered application.
/// </summary>
public sealed class XDataAppSection
{
    public string AppName { get; set; } = "";
    /// <summary>
    /// Get-only: add values instead of replacing the list.
    /// </summary>
    public List<XDataTypedValue> Values { get; } = new();
}
