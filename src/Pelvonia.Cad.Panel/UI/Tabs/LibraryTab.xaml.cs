/*
 * Exposes the library tab's named WPF elements through read-only properties, so code outside the
 * control can reach its status box, file grid, repository picker and placeholder, filter text,
 * active and inactive checkboxes and type picker.
 */
using System.Windows.Controls;

namespace Pelvonia.Cad.Panel.UI.Tabs
{
    /// <summary>
    ///  Library tab.
    /// </summary>
    public partial class LibraryTab : UserControl
    {
        public LibraryTab()
        {
            InitializeComponent();
        }

        public RichTextBox StatusRichTextBox => RtbLibraryStatus;
        public DataGrid FilesGrid => DgLibraryFiles;
        public ComboBox RepoComboBox => CmbLibraryRepo;
        public TextBlock RepoPlaceholder => TbLibraryRepoPlaceholder;
        public TextBox FilterTextBox => TxtLibraryFilter;
        public CheckBox ActiveCheckBox => ChkLibraryActive;
        public CheckBox InactiveCheckBox => ChkLibraryInactive;
        public ComboBox TypeComboBox => CmbLibraryType;
    }
}
