using System.Windows;

namespace Pelvonia.Cad.Panel.UI;

/// <summary>
/// Lists the files in conflict after a merge and lets the user keep the Local or the Remote side of each.
/// </summary>
public partial class MergeConflictDialog : Window
{
    private readonly List<MergeConflictItem> _conflicts;

    public MergeConflictDialog(List<MergeConflictItem> conflicts, string operation)
    {
        InitializeComponent();
        _conflicts = conflicts;
        TxtInfo.Text = $"The {operation} left {conflicts.Count} file(s) in conflict. Choose the side to keep for each file.";
        // The grid edits these same item instances, so the OK handler reads each chosen Resolution
        // back from _conflicts.
        DgConflicts.ItemsSource = conflicts;
    }

    /// <summary>File path → "Local" or "Remote"; filled when OK is pressed.</summary>
    public Dictionary<string, string> Resolutions { get; } = new();

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // FilePath is the key, so if two items share a path, the later item's Resolution wins.
        foreach (var conflict in _conflicts)
            Resolutions[conflict.FilePath] = conflict.Resolution;
        DialogResult = true;
    }
}
