namespace Pelvonia.Cad.Panel.UI;

/// <summary>
/// A file in conflict after a merge, with the last author and date on each side and the side to keep.
/// </summary>
public sealed class MergeConflictItem
{
    /// <summary>
    /// Used as the key in MergeConflictDialog.Resolutions, so each path should appear only once per
    /// conflict list.
    /// </summary>
    public string FilePath { get; init; } = "";

    /// <summary>"Local" or "Remote".</summary>
    public string Resolution { get; set; } = "Local";

    public string LocalAuthor { get; set; } = "";
    public DateTime? LocalDate { get; set; }
    public string RemoteAuthor { get; set; } = "";
    public DateTime? RemoteDate { get; set; }
}
