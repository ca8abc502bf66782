/*
 * Exposes the settings tab's elements to code outside the control as read-only properties, in two
 * groups. The first covers connection and repositories: URL, database, user and password inputs
 * with their labels, a remember-credentials checkbox, the login button, repository selection and
 * creation inside a tab control, the root directory choice and the status expander. The second
 * covers block setup: identification and link block pickers with insert buttons, a radio pair for
 * the block type, picking a block from the drawing, error text, the attribute mapping panel, a
 * save button and a configuration path text.
 */
using System.Windows.Controls;

namespace Pelvonia.Cad.Panel.UI.Tabs
{
    public partial class SettingsTab : UserControl
    {
        public SettingsTab()
        {
            InitializeComponent();
        }

        public RichTextBox StatusRichTextBox => RtbSettingsStatus;
        public TextBox UrlTextBox => TxtUrl;
        public TextBox DbTextBox => TxtDb;
        public TextBox UserTextBox => TxtUser;
        public Label UrlLabel => LblUrl;
        public Label DbLabel => LblDb;
        public Label UserLabel => LblUser;
        /// <summary>
        /// Typed as a PasswordBox rather than a TextBox, so the entered text is read through its
        /// Password property, not Text.
        /// </summary>
        public PasswordBox PasswordBox => TxtPass;
        public CheckBox RememberCredentialsCheckBox => ChkRememberCredentials;
        public Button LoginButton => BtnLogin;
        public ComboBox RepoSelectComboBox => CmbRepoSelect;
        public TextBlock RepoSelectPlaceholder => TbRepoSelectPlaceholder;
        public Button RootDirButton => BtnRootDir;
        public Button CreateRepoButton => BtnCreateRepo;
        public TextBlock RootDirValueLabel => LblRootDirValue;
        public Grid ConnectionFieldsGridControl => ConnectionFieldsGrid;
        public Grid SelectRootRowGrid => SelectRootRow;
        public Label PasswordLabel => LblPassword;
        public TabControl ReposTabControl => TabControlRepos;
        public TabItem SelectRepositoryTabItem => TabItemSelectRepository;
        public TabItem NewRepositoryTabItem => TabItemNewRepository;
        /// <summary>
        /// Unlike its neighbours this property returns null on every read, so any caller that uses
        /// it needs a null check before touching the expander.
        /// </summary>
        public Expander? CreateRepoExpander => null;  // no longer in XAML
        public ComboBox CreateRepoSubcodeComboBox => CmbCreateRepoSubcode;
        public TextBox CreateRepoNameTextBox => TxtCreateRepoName;
        public TextBox CreateRepoDescriptionTextBox => TxtCreateRepoDescription;
        public Expander SettingsStatusExpander => ExpanderSettingsStatus;

        public TabControl BlocksTabControl => TabControlBlocks;
        public ComboBox IdentificationBlockComboBox => CmbIdentificationBlock;
        public ComboBox LinkBlockComboBox => CmbLinkBlock;
        public Button InsertIdentificationBlockButton => BtnInsertIdentificationBlock;
        public Button InsertLinkBlockButton => BtnInsertLinkBlock;
        public RadioButton IdentificationBlockRadioButton => RbIdentificationBlock;
        public RadioButton LinkBlockRadioButton => RbLinkBlock;
        public StackPanel BlockTypePanelControl => BlockTypePanel;
        public Button SelectBlockFromDrawingButton => BtnSelectBlockFromDrawing;
        public TextBlock SelectedBlockNameText => TxtSelectedBlockName;
        public TextBlock BlockErrorText => TxtBlockError;
        public StackPanel AttributeMappingsPanelControl => AttributeMappingsPanel;
        public Button SaveBlockDefinitionButton => BtnSaveBlockDefinition;
        public TextBlock PelvoniaConfPathText => TxtPelvoniaConfPath;
    }
}
