/*
 * Gives outside code read-only access to the repository components tab's status box, remote
 * component grid, repository name label, filter box, active and inactive checkboxes and type
 * picker.
 */
using System.Windows.Controls;

namespace Pelvonia.Cad.Panel.UI.Tabs
{
    public partial class RepositoryComponentsTab : UserControl
    {
        public RepositoryComponentsTab()
        {
            InitializeComponent();
        }

        public RichTextBox StatusRichTextBox => RtbComponentsStatus;
        public DataGrid RemoteComponentListGrid => DgRemoteComponentList;
        public TextBlock RepoNameLabel => LblComponentsRepoName;
        public TextBox FilterTextBox => TxtComponentsFilter;
        public CheckBox ActiveCheckBox => ChkComponentsActive;
        public CheckBox InactiveCheckBox => ChkComponentsInactive;
        public ComboBox TypeComboBox => CmbComponentsType;
    }
}
