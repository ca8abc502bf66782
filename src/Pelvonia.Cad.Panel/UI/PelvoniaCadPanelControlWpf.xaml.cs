/*
 * Hosts the panel's tabbed WPF user interface and ties it to Git, a JSON-RPC server session and a
 * CAD bridge. The constructor checks Git and Git LFS, loads settings and wires events while the
 * control is not yet shown. The Loaded handler then installs a window-message hook, attaches the
 * component grids and may log in with remembered credentials. It then refreshes the selected tab.
 * RefreshCurrentTab picks, by tab name, whether to load from the server or the CAD bridge, using
 * the shared session, client, repository ids and the lazily created _xdataCad.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Data;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Interop;
using System.Net.Http;
using Pelvonia.Cad.Panel.Utilities;
using SyroMex;
using SyroMex.Models;
using Pelvonia.Cad.Panel.Models;
using Pelvonia.Cad.Panel.Interfaces;
using Pelvonia.Cad.Panel.Git;
using Pelvonia.Cad.Panel.UI.Tabs;

namespace Pelvonia.Cad.Panel.UI
{
    public partial class PelvoniaCadPanelControlWpf : UserControl
    {
        private static readonly Brush PlaceholderBrush = new SolidColorBrush(Colors.Gray);
        private static readonly Brush NormalComboTextBrush = new SolidColorBrush(Colors.Black);
        private const string GitDownloadUrl = "https://git-scm.com/download/win";
        private const string GitLfsDownloadUrl = "https://git-lfs.com";
        /// <summary>
        /// Win32 WM_GETDLGCODE and DLGC_* values that KeyboardHook uses to claim keyboard input
        /// from the host window.
        /// </summary>
        private const int WM_GETDLGCODE = 0x0087;
        private const int DLGC_WANTARROWS = 0x0001;
        private const int DLGC_WANTTAB = 0x0002;
        private const int DLGC_WANTALLKEYS = 0x0004;
        private const int DLGC_HASSETSEL = 0x0008;
        private const int DLGC_WANTCHARS = 0x0080;


        /// <summary>
        /// Both "no block" options hold the same display text, so a comparison against either
        /// matches the same combo entry.
        /// </summary>
        private const string NoIdentificationBlockOption = "no block selected";
            private const string NoLinkBlockOption = "no block selected";

        /// <summary>
        /// Default identification attributes; "Id" is listed here but is not in the mandatory set
        /// below.
        /// </summary>
        private static readonly List<string> DefaultIdentificationBlockAttributes = new()
        {
            "Name", "Number", "Date", "Version", "State", "Id"
        };

        private static readonly List<string> DefaultLinkBlockAttributes = new()
        {
            "codeName", "codeNumber", "codeVersion", "codeState", "codeType", "codeCategory", "codeDate", "codeId"
        };

        /// <summary>
        /// Mandatory sets compare case-insensitively, so "name" and "Name" count as the same
        /// attribute.
        /// </summary>
        private static readonly HashSet<string> DefaultIdentificationBlockMandatory = new(StringComparer.OrdinalIgnoreCase)
        {
            "Name", "Number", "Version", "State", "Date"
        };

        /// <summary>
        /// Every default link attribute except "codeId" is mandatory.
        /// </summary>
        private static readonly HashSet<string> DefaultLinkBlockMandatory = new(StringComparer.OrdinalIgnoreCase)
        {
            "codeName", "codeNumber", "codeVersion", "codeState", "codeType", "codeCategory", "codeDate"
        };

        private const string CommitMessagePlaceholder = "commit message ....";

        private string _selectedBlockName = "";

        private List<string> _blockAttributeTags = new();
        private readonly List<AttributeMappingRowControl> _mappingRows = new();
        private List<string> _identificationBlockConfigAttributes = new();
        private List<string> _linkBlockConfigAttributes = new();
        private HashSet<string> _identificationBlockMandatoryAttributes = new(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _linkBlockMandatoryAttributes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True while the commit box still shows CommitMessagePlaceholder instead of user text.
        /// </summary>
        private bool _isCommitMessagePlaceholder = true;
        private string _baseUrl = "";
        private string _activeRepoDisplay = "";
        private string _folderRoot = "";
        private string _libraryRepoDisplay = "";
        private List<PelvoniaRepository> _availableLibraryRepos = new();
        private string _repoExplorerFolderPath = "";
        private List<PelvoniaRepositoryComponent> _libraryComponents = new();
        private ComponentDataModel _componentDataModel = new();
        private List<CadEntityRef> _xdataCurrentEntities = new();
        private List<Dictionary<string, string>> _xdataValuesPerEntity = new();
        private ObservableCollection<PelvoniaRepositoryComponent> _componentsList = new ObservableCollection<PelvoniaRepositoryComponent>();
        private List<string> _staticXDataKeys = new();
        private List<string> _staticAttributeKeys = new();
        private List<string> _componentNameBlockMappings = new();
        private List<TargetComponentBlockMapping> _targetComponentMappings = new();
        /// <summary>
        /// Maps each component list item to a name string, keyed by the item instance.
        /// </summary>
        private readonly Dictionary<ComponentListItem, string> _componentListOriginalNames = new();
        private ObservableCollection<ComponentListItem> _componentList = new ObservableCollection<ComponentListItem>();

        private static readonly Brush StatusModifiedBrush = new SolidColorBrush(Color.FromRgb(0xD9, 0x77, 0x06));
        private static readonly Brush StatusUntrackedBrush = new SolidColorBrush(Color.FromRgb(0x60, 0x5A, 0x4D));
        private static readonly Brush StatusDeletedBrush = new SolidColorBrush(Color.FromRgb(0xC0, 0x2B, 0x2B));
        private static readonly Brush StatusAddedBrush = new SolidColorBrush(Color.FromRgb(0x4A, 0x9E, 0x2F));
        private static readonly Brush StatusRenamedBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x6E, 0xC7));

        private int _repoFetchBusyCount = 0;
        private const string CommitIconPath =
            "M12,15 A3,3 0 1,0 12,9 A3,3 0 0,0 12,15 M9,12 L3,12 M15,12 L21,12";


        private HwndSource _hwndSource;
        /// <summary>
        /// The hook delegate is kept in a field because HwndSource holds its hooks weakly; without
        /// this reference the delegate could be collected and the hook would silently stop.
        /// </summary>
        private HwndSourceHook _keyboardHook;
        private bool _keyboardHookInstalled = false;
        /// <summary>
        /// Counts install attempts so the retry loop in EnsureKeyboardHookInstalled stops instead
        /// of requeuing forever.
        /// </summary>
        private int _keyboardHookTryCount = 0;

        private bool _isLoggedIn;
        private OdooJsonRpcClient _client;
        private OdooSession _session;
        private string _password;
        private CancellationTokenSource _cts;
        private string _sessionCookie;
        private int _activeRepoId;
        private string _activeRepoSubcodeName;
        private string _activeRepoName;
        private int _libraryRepoId;
        private FileSystemWatcher _repoWatcher;
        private DispatcherTimer _refreshTimer;
        private bool _treeRefreshPending;
        private IXDataCadBridge _xdataCad;
        private string _xdataCadUnavailableMessage;
        private bool _xdataIsLoading;


        public PelvoniaCadPanelControlWpf()
        {
            InitializeComponent();
            // A failing Git probe is swallowed so the control can still be constructed.
            try { CheckGitAvailability(); } catch { }

            InitComboBoxPlaceholders();
            // The UI starts in the logged-out state before saved settings are applied.
            Settings_SetLoggedInState(false);
            LoadSettings();
            WireUiEvents();
            UpdateRepoExplorerForActiveRepo();
            UpdatePelvoniaConfPathDisplay();

            // Everything here needs the visual tree and named XAML elements, so it runs on Loaded;
            // any exception is swallowed so a failure does not break the host.
            Loaded += async (s, e) =>
            {
                try
                {
                    EnsureKeyboardHookInstalled();

                    // Wire up DataGrids after XAML resolves all named elements.
                    if (RepositoryComponentsTabControl?.DgRemoteComponentList != null)
                    {
                        // ItemsSource must be set before ApplyComponentsFilter, which returns
                        // early while ItemsSource is null.
                        RepositoryComponentsTabControl.DgRemoteComponentList.ItemsSource = _componentsList;
                        ApplyComponentsFilter();
                        // The remote grid only gets a button-click handler; passing nulls leaves
                        // it without the single-click editing the local grid gets.
                        SetupDataGridForEditing(
                            RepositoryComponentsTabControl.DgRemoteComponentList,
                            null, null, null, null,
                            DgRemoteComponentList_ButtonClick);
                    }
                    SetupDataGridForEditing(
                        DgLocalComponentList,
                        DataGrid_SingleClickToEdit,
                        DgLocalComponentList_PreviewKeyDown,
                        DgLocalComponentList_BeginningEdit,
                        DgLocalComponentList_CellEditEnding,
                        DgLocalComponentList_ButtonClick);

                    SetupDataGridForEditing(
                        DgLibraryFiles,
                        null, null, null, null,
                        DgLibraryFiles_ButtonClick);

                    if (SettingsTabControl?.ChkRememberCredentials != null)
                    {
                        // Auto-login runs only when "remember" is checked, no session exists yet
                        // and all four fields are non-blank; a failed login is ignored.
                        if (SettingsTabControl.ChkRememberCredentials.IsChecked == true && !_isLoggedIn)
                        {
                            var urlText = SettingsTabControl.TxtUrl?.Text?.Trim() ?? "";
                            var dbName = SettingsTabControl.TxtDb?.Text?.Trim() ?? "";
                            var username = SettingsTabControl.TxtUser?.Text?.Trim() ?? "";
                            var password = SettingsTabControl.TxtPass?.Password ?? "";

                            if (!string.IsNullOrWhiteSpace(urlText) &&
                                !string.IsNullOrWhiteSpace(dbName) &&
                                !string.IsNullOrWhiteSpace(username) &&
                                !string.IsNullOrWhiteSpace(password))
                            {
                                try { await LoginAsync(urlText, dbName, username, password); } catch { }
                            }
                        }
                    }

                    // The initially selected tab gets its data here without waiting for a tab
                    // switch.
                    var initialTab = MainTabs?.SelectedItem as TabItem;
                    if (initialTab != null)
                    {
                        RefreshCurrentTab(initialTab);
                    }
                }
                catch (System.Exception)
                {
                }
            };

            Unloaded += (s, e) =>
            {
                // Unhooking also resets the try counter, so a later Loaded can install the hook
                // again.
                UninstallKeyboardHook();
            };
        }

        /// <summary>
        /// Keeps at least one of two filter checkboxes ticked: when the sender is unchecked while
        /// the other is also unchecked, the other is checked. For example, clearing Active while
        /// Inactive is clear re-checks Inactive. A null box or any other sender leaves both
        /// unchanged, and an indeterminate (null) state does not count as unchecked.
        /// </summary>
        private static void EnsureAtLeastOneCheckboxChecked(object sender, CheckBox checkboxA, CheckBox checkboxB)
        {
            if (checkboxA == null || checkboxB == null) return;

            if (sender == checkboxA)
            {
                if (checkboxA.IsChecked == false && checkboxB.IsChecked == false)
                {
                    checkboxB.IsChecked = true;
                }
                return;
            }

            if (sender == checkboxB)
            {
                if (checkboxB.IsChecked == false && checkboxA.IsChecked == false)
                {
                    checkboxA.IsChecked = true;
                }
            }
        }

        private static void PopulateTypesDropdown(ComboBox comboBox, IReadOnlyList<PelvoniaRepositoryComponent> components)
        {
            if (comboBox == null) return;

            // Types are trimmed, blanks dropped, and duplicates merged case-insensitively, keeping
            // the first spelling seen. For example, " Pump", "pump" and "Valve" become "Pump" and
            // "Valve".
            var configured = components
                .Select(c => (c.ComponentType ?? "").Trim())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The previous selection is read before Clear, which discards it.
            var selected = (comboBox.SelectedItem as ComboBoxItem)?.Content as string;

            comboBox.Items.Clear();

            var allItem = new ComboBoxItem { Content = "All" };
            allItem.IsSelected = true;
            comboBox.Items.Add(allItem);

            foreach (var t in configured)
            {
                comboBox.Items.Add(new ComboBoxItem { Content = t });
            }

            // The old selection is restored by exact, case-sensitive text; if "pump" was selected
            // but the list now holds "Pump", selection falls back to "All".
            if (!string.IsNullOrWhiteSpace(selected))
            {
                var match = comboBox.Items
                    .Cast<ComboBoxItem>()
                    .FirstOrDefault(i => (i.Content as string) == selected);
                comboBox.SelectedItem = match ?? allItem;
                return;
            }

            comboBox.SelectedItem = allItem;
        }

        private void ComponentsFilterCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (RepositoryComponentsTabControl == null) return;
            // Enforces the one-checkbox rule before filtering, so the filter never hides every row
            // because both boxes are clear.
            EnsureAtLeastOneCheckboxChecked(sender, RepositoryComponentsTabControl.ChkComponentsActive, RepositoryComponentsTabControl.ChkComponentsInactive);
            ApplyComponentsFilter();
        }

        private void ComponentsTypeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyComponentsFilter();
        }

        /// <summary>
        /// Rebuilds the filter on the remote grid's default collection view from the current
        /// checkbox, type and text values. The lambda captures those values, so later UI changes
        /// only apply after another call. Example: Active on, Inactive off, type "Valve", text
        /// "ball" keeps an active component of type " valve " named "Ball Valve 2".
        /// </summary>
        private void ApplyComponentsFilter()
        {
            if (RepositoryComponentsTabControl?.DgRemoteComponentList?.ItemsSource == null) return;
            var view = CollectionViewSource.GetDefaultView(RepositoryComponentsTabControl.DgRemoteComponentList.ItemsSource);
            if (view == null) return;

            bool showActive = RepositoryComponentsTabControl.ChkComponentsActive?.IsChecked == true;
            bool showInactive = RepositoryComponentsTabControl.ChkComponentsInactive?.IsChecked == true;

            string filterText = (RepositoryComponentsTabControl.TxtComponentsFilter?.Text ?? "").Trim().ToLowerInvariant();

            string? selectedType = null;
            if (RepositoryComponentsTabControl.CmbComponentsType?.SelectedItem is ComboBoxItem cbi && cbi.Content is string ct)
            {
                // "All" means no type filter.
                if (ct != "All") selectedType = ct;
            }

            view.Filter = obj =>
            {
                if (obj is not PelvoniaRepositoryComponent comp) return false;

                // Rows pass on active state only when their own state's box is checked.
                if (comp.Active && !showActive) return false;
                if (!comp.Active && !showInactive) return false;

                if (!string.IsNullOrWhiteSpace(selectedType))
                {
                    if (!string.Equals((comp.ComponentType ?? "").Trim(), selectedType, StringComparison.OrdinalIgnoreCase)) return false;
                }

                if (!string.IsNullOrWhiteSpace(filterText))
                {
                    // The name test is a lowercase substring match; the filter text was lowercased
                    // above.
                    if (!(comp.Name ?? "").ToLowerInvariant().Contains(filterText)) return false;
                }

                return true;
            };

            // Refresh is needed because assigning Filter alone is not relied on to re-evaluate
            // rows.
            view.Refresh();
        }

        private void PopulateComponentTypesDropdown(IReadOnlyList<PelvoniaRepositoryComponent> components)
        {
            PopulateTypesDropdown(RepositoryComponentsTabControl?.CmbComponentsType, components);
        }

        private void EnsureKeyboardHookInstalled()
        {
            if (_keyboardHookInstalled) return;

            // The post-increment lets counts 0 through 10 through, so at most eleven attempts are
            // queued before giving up.
            if (_keyboardHookTryCount++ > 10) return;

            // Deferred to Render priority because the HwndSource may not exist yet; each retry
            // calls back into this method and counts against the cap.
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Rechecked inside because several queued attempts can run after one has already
                // succeeded.
                if (_keyboardHookInstalled) return;
                try
                {
                    var src = PresentationSource.FromVisual(this) as HwndSource;
                    if (src == null)
                    {
                        // No window source yet (control not in a shown window), so another attempt
                        // is queued.
                        EnsureKeyboardHookInstalled();
                        return;
                    }

                    _hwndSource = src;
                    _keyboardHook = KeyboardHook;
                    _hwndSource.AddHook(_keyboardHook);
                    _keyboardHookInstalled = true;
                }
                catch
                {
                    EnsureKeyboardHookInstalled();
                }
            }), DispatcherPriority.Render);
        }

        private void UninstallKeyboardHook()
        {
            try
            {
                // Failures while unhooking are ignored; the finally block still clears the state.
                if (_hwndSource != null && _keyboardHook != null)
                {
                    _hwndSource.RemoveHook(_keyboardHook);
                }
            }
            catch
            {
            }
            finally
            {
                _hwndSource = null;
                _keyboardHook = null;
                _keyboardHookInstalled = false;
                _keyboardHookTryCount = 0;
            }
        }

        /// <summary>
        /// Answers WM_GETDLGCODE with arrow, tab, all-key, selection and character flags, so the
        /// host window passes those keys to the WPF content instead of using them for dialog
        /// navigation. Other messages are left unhandled.
        /// </summary>
        private IntPtr KeyboardHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETDLGCODE)
            {
                handled = true;
                return new IntPtr(DLGC_WANTARROWS | DLGC_WANTTAB | DLGC_WANTALLKEYS | DLGC_HASSETSEL | DLGC_WANTCHARS);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// A fully transparent colour is made opaque but keeps its RGB. For example, A=0, RGB
        /// 30,30,30 becomes A=255, RGB 30,30,30; partly transparent colours are kept as given.
        /// </summary>
        public void ApplyBricsCadTheme(System.Windows.Media.Color backgroundColor, System.Windows.Media.Color foregroundColor)
        {
            try
            {
                if (backgroundColor.A == 0) backgroundColor = System.Windows.Media.Color.FromArgb(255, backgroundColor.R, backgroundColor.G, backgroundColor.B);
                if (foregroundColor.A == 0) foregroundColor = System.Windows.Media.Color.FromArgb(255, foregroundColor.R, foregroundColor.G, foregroundColor.B);
                this.Background = new System.Windows.Media.SolidColorBrush(backgroundColor);
                this.Foreground = new System.Windows.Media.SolidColorBrush(foregroundColor);
            }
            catch
            {
            }
        }

        public void FocusInitialField()
        {
            try
            {
                // Both logical focus and keyboard focus are set so the caret lands in the URL box.
                SettingsTabControl?.TxtUrl?.Focus();
                if (SettingsTabControl?.TxtUrl != null)
                {
                    System.Windows.Input.Keyboard.Focus(SettingsTabControl.TxtUrl);
                }
            }
            catch
            {
                /* focus set best-effort */
            }
        }

        /// <summary>
        /// Loads data for the tab by its XAML Name; names not listed do nothing. Server-backed tabs
        /// need a positive repository id and, except the Repository tab, a session and client.
        /// </summary>
        private void RefreshCurrentTab(TabItem tab)
        {
            var tabName = tab?.Name ?? "";

            switch (tabName)
            {
                case "TabLocalComponentList":
                    if (_xdataCad == null)
                    {
                        EnsureCadBridgeInitialized();
                    }
                    if (_xdataCad != null)
                    {
                        RefreshComponentList();
                    }
                    break;

                case "TabRepository":
                    if (_activeRepoId > 0)
                    {
                        RunSafeAsync(RepoStatusAsync);
                    }
                    break;

                case "TabRepositoryComponents":
                    if (_activeRepoId > 0 && _session != null && _client != null)
                    {
                        RunSafeAsync(LoadComponentsAsync);
                    }
                    break;

                case "TabLibrary":
                    if (_libraryRepoId > 0 && _session != null && _client != null)
                    {
                        RunSafeAsync(LoadLibraryComponentsAsync);
                    }
                    break;

                case "TabXData":
                    if (_xdataCad == null)
                    {
                        EnsureCadBridgeInitialized();
                    }
                    if (_xdataCad != null)
                    {
                        // The selection callback forces an XData refresh whenever the CAD
                        // selection changes.
                        _xdataCad.SubscribeToSelectionChanges(() =>
                        {
                            RefreshXDataFromCad(force: true);
                        });
                    }
                    // This refresh runs even when no bridge could be created.
                    RefreshXDataFromCad(force: true);
                    break;

                case "TabSettings":
                    if (_isLoggedIn && _session != null && _client != null)
                    {
                        var repoCombo = SettingsTabControl?.RepoSelectComboBox;
                        // Repositories load only while the combo is still empty, so revisiting
                        // Settings does not reload them.
                        if (repoCombo != null && (repoCombo.ItemsSource == null || repoCombo.Items.Count == 0))
                        {
                            RunSafeAsync(LoadRepositoriesIntoComboBoxAsync);
                        }
                    }
                    break;
                case "TabLayouts":
                    if (_xdataCad == null) EnsureCadBridgeInitialized();
                    // Runs even if bridge creation failed; RefreshLayoutsTab clears the list in
                    // that case.
                    RefreshLayoutsTab();
                    break;
            }
        }

        /// <summary>
        /// Creation is tried only while no bridge exists, so a failed attempt is retried on each
        /// later tab visit that calls this.
        /// </summary>
        private void EnsureCadBridgeInitialized()
        {
            if (_xdataCad == null)
            {
                TryInitializeXDataCadBridge();
            }
        }

        /// <summary>
        /// Chooses one of three states: with no bridge or drawing, it passes a null bridge and
        /// empty lists. With a drawing but no layouts, it passes the bridge with empty lists.
        /// Otherwise it passes the layouts and block mappings from the current repository's
        /// configuration. Only the last case subscribes to CAD events.
        /// </summary>
        private void RefreshLayoutsTab()
        {
            if (LayoutManager == null) return;

            if (_xdataCad == null || !_xdataCad.HasActiveDocument)
            {
                // No active drawing — clear the list.
                LayoutManager.Initialize(null,
                    new System.Collections.Generic.List<CadLayoutInfo>(),
                    new System.Collections.Generic.List<string>(),
                    new System.Collections.Generic.List<TargetComponentBlockMapping>());
                return;
            }

            // The out value from the bridge is discarded; only the layout list is used.
            var layouts = _xdataCad.GetAllLayouts(out _);
            if (layouts == null || layouts.Count == 0)
            {
                LayoutManager.Initialize(_xdataCad,
                    new System.Collections.Generic.List<CadLayoutInfo>(),
                    new System.Collections.Generic.List<string>(),
                    new System.Collections.Generic.List<TargetComponentBlockMapping>());
                return;
            }

            // The configuration is read from the current repository path, with the login state
            // passed along.
            var pelvoniaConf = PelvoniaConfParser.LoadPelvoniaConf(PelvoniaCadSettingsStore.GetCurrentRepositoryPath(), _isLoggedIn);

            LayoutManager.Initialize(
                _xdataCad,
                System.Linq.Enumerable.ToList(layouts),
                pelvoniaConf.ComponentNameBlockMappings,
                pelvoniaConf.TargetComponentMappings);

            LayoutManager.SubscribeToCadEvents();
        }

        private void InitComboBoxPlaceholders()
        {
            InitializeXDataTable();
        }

        /// <summary>
        /// When Git or Git LFS is missing, the Repository tab is disabled and the status area lists
        /// what is missing with download links, then is expanded. For example, only LFS missing
        /// gives "Git LFS not available."; both missing gives "Git and Git LFS not available.".
        /// </summary>
        private void CheckGitAvailability()
        {
            bool gitOk = Pelvonia.Cad.Panel.Git.GitRunner.IsGitAvailable();
            bool lfsOk = Pelvonia.Cad.Panel.Git.GitRunner.IsLfsAvailable();

            var missing = new System.Collections.Generic.List<string>();
            var infoLines = new System.Collections.Generic.List<string>();

            if (!gitOk)
            {
                missing.Add("Git");
                infoLines.Add($"  Git: {GitDownloadUrl}");
            }

            if (!lfsOk)
            {
                missing.Add("Git LFS");
                infoLines.Add($"  Git LFS: {GitLfsDownloadUrl}");
            }

            if (missing.Count > 0)
            {
                if (TabRepository != null) TabRepository.IsEnabled = false;

                if (RepositoryTabControl?.LblRepoSelected != null)
                    RepositoryTabControl.LblRepoSelected.Content = string.Join(" and ", missing) + " not available.";
                if (RepositoryTabControl?.LblRepoHead != null) RepositoryTabControl.LblRepoHead.Content = "";

                ClearSettingsStatus();
                AppendSettingsStatus($"⚠ {string.Join(" and ", missing)} not available. Repository functionality will not be available.", isWarning: true);
                AppendSettingsStatus("Install from:", isWarning: true);
                foreach (var line in infoLines)
                {
                    AppendSettingsStatus(line, isWarning: true);
                }
                AppendSettingsStatus("After installing, restart the CAD application.", isWarning: true);

                if (SettingsTabControl?.SettingsStatusExpander != null)
                    SettingsTabControl.SettingsStatusExpander.IsExpanded = true;
            }
            else
            {
                // Versions are only shown when both tools are present; a null version appears as
                // "unknown".
                string? gitVer = Pelvonia.Cad.Panel.Git.GitRunner.GetGitVersion();
                string? lfsVer = Pelvonia.Cad.Panel.Git.GitRunner.GetLfsVersion();
                ClearSettingsStatus();
                AppendSettingsStatus($"Git: {gitVer ?? "unknown"}");
                AppendSettingsStatus($"Git LFS: {lfsVer ?? "unknown"}");
            }
        }
    }
}
