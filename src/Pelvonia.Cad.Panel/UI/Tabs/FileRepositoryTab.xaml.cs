using System.Windows.Controls;

namespace Pelvonia.Cad.Panel.UI.Tabs
{
    /// <summary>
    ///  File repository tab: the active repository's folder as a tree.
    /// </summary>
    public partial class FileRepositoryTab : UserControl
    {
        public FileRepositoryTab()
        {
            InitializeComponent();
        }

        public RichTextBox StatusRichTextBox => RtbFileRepoStatus;
        public Label RepoSelectedValueLabel => LblRepoExplorerRepoSelectedValue;
        public FileTreeView TreeView => TreeRepoExplorer;
    }
}
