using System.Windows.Controls;

namespace Pelvonia.Cad.Panel.UI.Tabs
{
    /// <summary>
    ///  XData tab: Component info and Raw XData of the selected entities (DataContext: ComponentDataModel).
    /// </summary>
    public partial class XDataTab : UserControl
    {
        public XDataTab()
        {
            InitializeComponent();
        }

        public DataGrid ComponentInfoGrid => DgComponentInfo;
        public DataGrid RawXDataGrid => DgRawXData;
        public Button ClearButton => BtnClearXData;
        public Button CreateMtextButton => BtnCreateMtext;
        public Button SelectAllButton => BtnSelectAllWithXData;
        public Button AutoNameButton => BtnAutoName;
        public RichTextBox StatusRichTextBox => RtbXDataStatus;
    }
}
