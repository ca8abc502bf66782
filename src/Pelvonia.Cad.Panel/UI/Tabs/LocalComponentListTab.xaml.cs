/*
 * Publishes the local component list tab's count text, grid, status box, filter box and
 * consolidate checkbox as read-only properties for code outside the control.
 */
using System.Windows.Controls;

namespace Pelvonia.Cad.Panel.UI.Tabs
{
    public partial class LocalComponentListTab : UserControl
    {
        public LocalComponentListTab()
        {
            InitializeComponent();
        }

        public TextBlock ComponentListCountText => TbComponentListCount;
        public DataGrid LocalComponentListGrid => DgLocalComponentList;
        public RichTextBox StatusRichTextBox => RtbComponentListStatus;
        public TextBox FilterTextBox => TxtLocalComponentFilter;
        public CheckBox ConsolidateCheckBox => ChkConsolidate;
    }
}
