using System.Windows.Controls;

namespace Pelvonia.Cad.Panel.UI.Tabs
{
    /// <summary>
    ///  Layouts tab: hosts the layout manager.
    /// </summary>
    public partial class LayoutsTab : UserControl
    {
        public LayoutsTab()
        {
            InitializeComponent();
        }

        public LayoutManagerControl LayoutManager => CtlLayoutManager;
    }
}
