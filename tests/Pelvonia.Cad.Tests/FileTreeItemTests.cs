using Pelvonia.Common;
using Xunit;

namespace Pelvonia.Cad.Tests;

/// <summary>The file repository tree reads a folder's children: folders first, then files, each by name.</summary>
public class FileTreeItemTests
{
    [Fact]
    public void FolderItemListsItsChildren()
    {
        var root = Directory.CreateTempSubdirectory("pelvonia-tree-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "b"));
            Directory.CreateDirectory(Path.Combine(root, "A"));
            File.WriteAllText(Path.Combine(root, "A", "inner.dwg"), "");
            File.WriteAllText(Path.Combine(root, "z.txt"), "");
            File.WriteAllText(Path.Combine(root, "c.dwg"), "");

            var item = new FileTreeItem(root, true);

            Assert.Equal(new[] { "A", "b", "c.dwg", "z.txt" }, item.Children.Select(c => c.Name));
            Assert.Equal(new[] { true, true, false, false }, item.Children.Select(c => c.IsFolder));
            Assert.Equal(Path.Combine(root, "A", "inner.dwg"), Assert.Single(item.Children[0].Children).Path);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
