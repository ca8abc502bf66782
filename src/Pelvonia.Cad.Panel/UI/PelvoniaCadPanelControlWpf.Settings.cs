/*
 * Connects the panel's settings, repository, library, components and XData controls to their
 * handlers, and keeps the active repository chosen in the settings tab in sync with the rest of
 * the panel. WireUiEvents attaches every handler; each control is null-checked first, so a control
 * that is absent is skipped rather than failing. Selecting or creating a repository writes the
 * shared fields _activeRepoId, _activeRepoDisplay, _activeRepoName and _activeRepoSubcodeName,
 * persists them with SaveSettingsAfterChange, and then calls UpdateRepoTabForSelection and
 * UpdateRepoExplorerForActiveRepo so the other tabs follow. Server calls need _session and _client
 * to be set and pass _password, or an empty string if it is null. Settings_SetLoggedInState shows,
 * hides, enables and disables the same controls according to the login state.
 */
using SyroMex;
using SyroMex.Models;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WF = System.Windows.Forms;
using Visibility = System.Windows.Visibility;

#pragma warning disable CS8618
#pragma warning disable IDE0008
#pragma warning disable CA1416 // Suppress platform-specific API warnings (Windows-specific code)

namespace Pelvonia.Cad.Panel.UI
{
    /// <summary>
    /// Control for the PelvoniaCadPanel.
    /// </summary>
    public partial class PelvoniaCadPanelControlWpf : UserControl
    {
        /// <summary>
        /// Handlers are added with +=, so each extra call subscribes every handler again and one
        /// click would then run it twice. The method also sets the initial state: the commit
        /// placeholder, the XData bridge and button states, and the repository explorer cards.
        /// </summary>
        private void WireUiEvents()
        {
            // Wire login/logout button
            if (BtnLogin != null)
            {
                BtnLogin.Click += BtnLogin_Click;
            }

            // Wire root directory button
            if (BtnRootDir != null)
            {
                BtnRootDir.Click += BtnRootDir_Click;
            }

            // Wire create repository button
            if (SettingsTabControl?.CreateRepoButton != null)
            {
                SettingsTabControl.CreateRepoButton.Click += BtnCreateRepo_Click;
            }
            // Subcode and name changes both feed UpdateCreateRepoButtonState, so the Create button
            // follows both fields.
            if (CmbCreateRepoSubcode != null) CmbCreateRepoSubcode.SelectionChanged += CmbCreateRepoSubcode_SelectionChanged;
            if (TxtCreateRepoName != null) TxtCreateRepoName.TextChanged += TxtCreateRepoName_TextChanged;

            // Wire identification block buttons
            if (SettingsTabControl?.SelectBlockFromDrawingButton != null)
            {
                SettingsTabControl.SelectBlockFromDrawingButton.Click += BtnSelectBlockFromDrawing_Click;
            }

            if (SettingsTabControl?.SaveBlockDefinitionButton != null)
            {
                SettingsTabControl.SaveBlockDefinitionButton.Click += BtnSaveBlockDefinition_Click;
            }

            if (SettingsTabControl?.IdentificationBlockComboBox != null)
            {
                // The identification and link block combo boxes each have their own selection
                // handler.
                SettingsTabControl.IdentificationBlockComboBox.SelectionChanged += CmbIdentificationBlock_SelectionChanged;
            }

            if (SettingsTabControl?.LinkBlockComboBox != null)
            {
                SettingsTabControl.LinkBlockComboBox.SelectionChanged += CmbLinkBlock_SelectionChanged;
            }

            if (SettingsTabControl?.InsertIdentificationBlockButton != null)
            {
                SettingsTabControl.InsertIdentificationBlockButton.Click += BtnInsertIdentificationBlock_Click;
            }

            if (SettingsTabControl?.InsertLinkBlockButton != null)
            {
                SettingsTabControl.InsertLinkBlockButton.Click += BtnInsertLinkBlock_Click;
            }

            // Enable/disable block reference selection button based on block type
            if (SettingsTabControl?.IdentificationBlockRadioButton != null)
            {
                // Both radio buttons share one handler, and only Checked is wired, so it runs once
                // per switch, for the button that became checked.
                SettingsTabControl.IdentificationBlockRadioButton.Checked += BlockTypeRadioButton_Checked;
            }

            if (SettingsTabControl?.LinkBlockRadioButton != null)
            {
                SettingsTabControl.LinkBlockRadioButton.Checked += BlockTypeRadioButton_Checked;
            }

            // Repository selection change and dropdown expansion
            if (SettingsTabControl?.RepoSelectComboBox != null)
            {
                var repoComboBox = SettingsTabControl.RepoSelectComboBox;

                // Handle selection change (when user selects a repository)
                repoComboBox.SelectionChanged += async (s, e) =>
                {
                    // ConfigureAwait(true) keeps the continuation on the UI thread, which
                    // SelectRepositoryAsync needs because it updates controls after awaiting the
                    // server.
                    await RunSafeAsync(async () => await SelectRepositoryAsync().ConfigureAwait(true));
                };

                // Handle dropdown expansion - load repositories if list is empty
                repoComboBox.DropDownOpened += async (s, e) =>
                {
                    // Load repositories if the list is empty
                    if (repoComboBox.Items.Count == 0 && _isLoggedIn && _session != null && _client != null)
                    {
                        // The list loads only when it is empty and a session and client exist.
                        // Once it is filled, opening the dropdown again does not reload it. The
                        // placeholder below is collapsed whether or not a load happened.
                        await LoadRepositoriesIntoComboBoxAsync().ConfigureAwait(true);
                    }
                    // Hide placeholder when dropdown opens
                    if (SettingsTabControl?.RepoSelectPlaceholder != null)
                    {
                        SettingsTabControl.RepoSelectPlaceholder.Visibility = Visibility.Collapsed;
                    }
                };
            }

            // Wire repository tabs (select / new repository)
            if (TabControlRepos != null)
            {
                TabControlRepos.SelectionChanged += async (sender, e) =>
                {
                    // Indexes 0 and 1 depend on the order of the items in TabControlRepos: 0 is
                    // the select tab and 1 is the new-repository tab.
                    if (TabControlRepos.SelectedIndex == 0) // Select Repository tab
                    {
                        // Hide placeholder by clearing focus when Select Repository tab is selected
                        if (CmbRepoSelect != null && CmbRepoSelect.IsFocused)
                        {
                            System.Windows.Input.Keyboard.ClearFocus();
                        }
                    }
                    else if (TabControlRepos.SelectedIndex == 1) // New Repository tab
                    {
                        // LoadCreateRepoSubcodesAsync fetches only while the subcode combo is
                        // empty, so switching to this tab repeatedly contacts the server only
                        // until the list is filled.
                        await RunSafeAsync(async () => await LoadCreateRepoSubcodesAsync().ConfigureAwait(true));
                    }
                };
            }

            // Wire Repository tab commands
            if (BtnRepoCommit != null)
            {
                BtnRepoCommit.Click += async (s, e) =>
                {
                    // Commit passes no title or message, unlike pull, push and clone below, which
                    // pass a title and confirmation text to RunSafeAsyncForRepo.
                    await RunSafeAsyncForRepo(async () => await CommitWithMessageAsync().ConfigureAwait(true));
                };
            }

            // Wire placeholder behavior for commit message TextBox
            if (TxtCommitMessage != null)
            {
                // Set placeholder text initially
                SetCommitMessagePlaceholder();

                // Attach event handlers
                TxtCommitMessage.GotFocus += (s, e) => ClearCommitMessagePlaceholder();
                // Focus clears the placeholder text and losing focus puts it back, so the
                // placeholder and the real message never share the box while the user is typing.
                TxtCommitMessage.LostFocus += (s, e) => SetCommitMessagePlaceholder();
            }

            if (BtnRepoPull != null)
            {
                BtnRepoPull.Click += async (s, e) =>
                {
                    // The second and third arguments are the confirmation title and the text shown
                    // before the pull runs.
                    await RunSafeAsyncForRepo(
                        async () => await RepoPullAsync().ConfigureAwait(true),
                        "Pull from Remote",
                        "⚠️ WARNING: This will download and merge remote changes!\n\n" +
                        "• Remote changes will be downloaded\n" +
                        "• Remote changes will be merged into your local repository\n" +
                        "• Your working directory will be updated\n" +
                        "• Local uncommitted changes may be overwritten\n\n" +
                        "Do you want to continue?");
                };
            }

            if (BtnRepoPush != null)
            {
                BtnRepoPush.Click += async (s, e) =>
                {
                    // Push uses the same confirmation pattern as pull, with its own title and
                    // text.
                    await RunSafeAsyncForRepo(
                        async () => await RepoPushAsync().ConfigureAwait(true),
                        "Push to Remote",
                        "⚠️ WARNING: This will upload your local commits to the remote repository!\n\n" +
                        "• Your local commits will be uploaded to Odoo\n" +
                        "• This will fail if remote has new commits (use Pull first)\n" +
                        "• Remote repository will be updated with your changes\n\n" +
                        "Do you want to continue?");
                };
            }

            if (BtnRepoClone != null)
            {
                BtnRepoClone.Click += async (s, e) =>
                {
                    // Clone asks for confirmation in the same way before downloading files into
                    // the local repository folder.
                    await RunSafeAsyncForRepo(
                        async () => await RepoCloneAsync().ConfigureAwait(true),
                        "Clone Repository",
                        "This will download files from Odoo into your local repository folder.\n\n" +
                        "• It can take some time depending on file sizes\n" +
                        "• Requires network access to Odoo\n\n" +
                        "Do you want to clone now?");
                };
            }


            // Wire XData buttons
            TryInitializeXDataCadBridge();
            // These handlers are attached after TryInitializeXDataCadBridge has run, and
            // UpdateXDataButtonStates below sets their initial enabled state.
            if (BtnCreateMtext != null)
                BtnCreateMtext.Click += (s, e) => OnCreateMtextClick();

            if (BtnSelectAllWithXData != null)
                BtnSelectAllWithXData.Click += (s, e) => OnSelectAllWithXDataClick();

            if (BtnClearXData != null)
                BtnClearXData.Click += BtnClearXData_Click;

            if (BtnAutoName != null)
                BtnAutoName.Click += BtnAutoName_Click;

            // Initialize XData button states
            UpdateXDataButtonStates();

            if (MainTabs != null)
            {
                MainTabs.SelectionChanged += (s, e) =>
                {
                    // Only refresh when the selection is triggered by the TabControl itself
                    // (ignore selection changes that bubble up from child list controls).
                    if (!(e.OriginalSource == MainTabs || e.OriginalSource is TabItem))
                        return;
                    // Only a selected TabItem triggers a refresh. A null selection, for example
                    // when the list is emptied, does nothing.
                    if (MainTabs.SelectedItem is TabItem selected)
                        RefreshCurrentTab(selected);
                };
                // Also refresh when the user clicks the already-active tab header
                // (SelectionChanged does not fire in that case).
                MainTabs.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    // At preview time, clicking a tab that is not selected still has IsSelected
                    // false, so that case is left to SelectionChanged. This handler refreshes only
                    // when the clicked tab is already active.
                    if (e.OriginalSource is not DependencyObject src)
                        return;
                    // Walk up the visual tree to find the tab header TabItem
                    DependencyObject? current = src;
                    while (current != null)
                    {
                        // Checking MainTabs.Items keeps headers of nested tab controls, such as
                        // TabControlRepos, from refreshing a main tab.
                        if (current is TabItem headerTab && headerTab.IsSelected && MainTabs.Items.Contains(headerTab))
                        {
                            // The handler does not mark the event as handled, so the click still
                            // reaches the tab header after the refresh.
                            RefreshCurrentTab(headerTab);
                            break;
                        }
                        // VisualTreeHelper.GetParent accepts only Visual or Visual3D elements.
                        // Content elements such as text runs are walked through LogicalTreeHelper
                        // instead, and the loop ends when a parent is null.
                        current = current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D
                            ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                            : System.Windows.LogicalTreeHelper.GetParent(current);
                    }
                };
            }

            // Wire repository selection change and dropdown expansion
            if (LibraryTabControl?.RepoComboBox != null)
            {
                // This mirrors the settings repository combo box, but it calls the
                // library-specific selection and loading methods.
                var repoComboBox = LibraryTabControl.RepoComboBox;

                // Handle selection change (when user selects a repository)
                repoComboBox.SelectionChanged += async (s, e) =>
                {
                    await RunSafeAsync(async () => await OnLibraryRepoSelectionChangedAsync().ConfigureAwait(true));
                };

                // Handle dropdown expansion - load repositories if list is empty
                repoComboBox.DropDownOpened += async (s, e) =>
                {
                    // Load repositories if the list is empty
                    if (repoComboBox.Items.Count == 0 && _isLoggedIn && _session != null && _client != null)
                    {
                        // The same lazy rule applies as in settings: the library list loads only
                        // while it is empty and the user is logged in.
                        await LoadLibraryRepositoriesIntoComboBoxAsync().ConfigureAwait(true);
                    }
                    // Hide placeholder when dropdown opens
                    if (LibraryTabControl?.RepoPlaceholder != null)
                    {
                        LibraryTabControl.RepoPlaceholder.Visibility = Visibility.Collapsed;
                    }
                };
            }

            // Wire repository refresh button
            if (BtnRepoRefresh != null)
            {
                BtnRepoRefresh.Click += BtnRepoRefresh_Click;
            }

            // Wire filter controls
            if (TxtLibraryFilter != null)
            {
                // The library file list is filtered again on every keystroke.
                TxtLibraryFilter.TextChanged += (s, e) => FilterLibraryFiles();
            }
            if (ChkLibraryActive != null)
            {
                // Checked and Unchecked both go to one handler, so toggling in either direction
                // applies the filter again. The inactive box below follows the same rule.
                ChkLibraryActive.Checked += LibraryFilterCheckBox_Changed;
                ChkLibraryActive.Unchecked += LibraryFilterCheckBox_Changed;
            }
            if (ChkLibraryInactive != null)
            {
                ChkLibraryInactive.Checked += LibraryFilterCheckBox_Changed;
                ChkLibraryInactive.Unchecked += LibraryFilterCheckBox_Changed;
            }
            if (CmbLibraryType != null)
            {
                CmbLibraryType.SelectionChanged += LibraryTypeFilter_SelectionChanged;
            }

            // Wire repository components filter controls
            if (RepositoryComponentsTabControl?.TxtComponentsFilter != null)
            {
                // The components filter follows the same pattern as the library filter, with its
                // own handlers.
                RepositoryComponentsTabControl.TxtComponentsFilter.TextChanged += (s, e) => ApplyComponentsFilter();
            }
            if (RepositoryComponentsTabControl?.ChkComponentsActive != null)
            {
                RepositoryComponentsTabControl.ChkComponentsActive.Checked += ComponentsFilterCheckBox_Changed;
                RepositoryComponentsTabControl.ChkComponentsActive.Unchecked += ComponentsFilterCheckBox_Changed;
            }
            if (RepositoryComponentsTabControl?.ChkComponentsInactive != null)
            {
                RepositoryComponentsTabControl.ChkComponentsInactive.Checked += ComponentsFilterCheckBox_Changed;
                RepositoryComponentsTabControl.ChkComponentsInactive.Unchecked += ComponentsFilterCheckBox_Changed;
            }
            if (RepositoryComponentsTabControl?.CmbComponentsType != null)
            {
                RepositoryComponentsTabControl.CmbComponentsType.SelectionChanged += ComponentsTypeFilter_SelectionChanged;
            }
            if (TxtLocalComponentFilter != null)
            {
                TxtLocalComponentFilter.TextChanged += (s, e) => ApplyLocalComponentListFilter();
            }
            if (ChkConsolidateComponents != null)
            {
                // Toggling consolidation either way rebuilds the component list instead of only
                // filtering it.
                ChkConsolidateComponents.Checked += (s, e) => RefreshComponentList();
                ChkConsolidateComponents.Unchecked += (s, e) => RefreshComponentList();
            }

            // Initialize repository cards with placeholders
            UpdateRepoExplorerForActiveRepo();
        }

        /// <summary>
        /// Uses the WinForms folder dialog. When no root folder is set, it opens at the user's
        /// Documents folder. Cancel leaves the settings untouched. Any exception, including one
        /// from saving, goes to ShowError.
        /// </summary>
        private void BtnRootDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var dlg = new WF.FolderBrowserDialog())
                {
                    dlg.Description = "Choose root folder for all repositories";
                    dlg.ShowNewFolderButton = true;
                    dlg.SelectedPath = string.IsNullOrWhiteSpace(_folderRoot) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : _folderRoot;

                    if (dlg.ShowDialog() == WF.DialogResult.OK)
                    {
                        _folderRoot = dlg.SelectedPath;

                        // Update the label to show selected folder
                        if (LblRootDirValue != null)
                        {
                            // _folderRoot has just been set from SelectedPath, so the fallback
                            // text only appears if the dialog returns a null path.
                            LblRootDirValue.Text = _folderRoot ?? "Select root folder for all repositories";
                        }

                        // Save settings
                        SaveSettingsAfterChange();

                        // The root folder is saved first and the status is shown next. The
                        // explorer, clone-state buttons and head display are refreshed last,
                        // because they depend on the root folder that was just chosen.
                        SetSettingsStatus($"Root folder set to: {_folderRoot}", false);
                        UpdateRepoExplorerForActiveRepo();
                        UpdateRepoButtonsForCloneState();
                        UpdateRepoHeadDisplay();
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Adds subfolders recursively, and depth counts levels. For example, depth 2 adds children
        /// and grandchildren, while depth 0 or below adds nothing. Each child's Tag holds the full
        /// path and its Header holds only the folder name. If listing a folder throws, that node
        /// gets no children, and the exception is swallowed.
        /// </summary>
        private void PopulateFolderNode(TreeViewItem node, string path, int depth)
        {
            if (depth <= 0) return;
            try
            {
                foreach (var dir in Directory.GetDirectories(path))
                {
                    var child = new TreeViewItem { Header = Path.GetFileName(dir), Tag = dir };
                    node.Items.Add(child);
                    PopulateFolderNode(child, dir, depth - 1);
                }
            }
            catch { }
        }

        private int GetSelectedRepoId()
        {
            // A value of 0 means no active repository, as set by SelectRepositoryAsync when
            // nothing is selected.
            return _activeRepoId;
        }

        /// <summary>
        /// Updates Repository tab and Components tab for the active repo (Settings or LibraryTab).
        /// Call after auto-select, Settings change, or LibraryTab change.
        /// </summary>
        private void UpdateRepoTabForSelection()
        {
            try
            {
                // Whether a repository is active depends on the display string, not the id. An
                // empty display disables the repository buttons even if an id is still set.
                var hasActive = !string.IsNullOrWhiteSpace(_activeRepoDisplay);
                if (RepositoryTabControl?.LblRepoSelected != null)
                    RepositoryTabControl.LblRepoSelected.Content = hasActive ? "Active Repo: " + _activeRepoDisplay : "Select Active Repo in Settings.";
                if (RepositoryComponentsTabControl?.LblComponentsRepoName != null)
                    RepositoryComponentsTabControl.LblComponentsRepoName.Text = hasActive ? _activeRepoDisplay : "";
                // The branch label is blanked here and is not filled again in this method.
                if (RepositoryTabControl?.LblActiveBranch != null)
                    RepositoryTabControl.LblActiveBranch.Content = "";
                UpdateRepoHeadDisplay();
                if (BtnRepoCommit != null)
                    BtnRepoCommit.IsEnabled = hasActive;
                if (BtnRepoPull != null)
                    BtnRepoPull.IsEnabled = hasActive;
                if (BtnRepoPush != null)
                    BtnRepoPush.IsEnabled = hasActive;
                if (BtnRepoClone != null)
                    BtnRepoClone.IsEnabled = hasActive;
                // With no active repository, the Repository tab is disabled and the explorer and
                // clone-state updates below are skipped.
                if (!hasActive)
                {
                    if (TabRepository != null)
                        TabRepository.IsEnabled = false;
                    return;
                }
                if (TabRepository != null)
                    TabRepository.IsEnabled = true;
                UpdateRepoExplorerForActiveRepo();
                UpdateRepoButtonsForCloneState();
                var selectedTab = MainTabs?.SelectedItem as TabItem;
                // Status is fetched only when the Repository tab is the one showing. The task is
                // discarded, so this method returns without waiting for the server.
                if (selectedTab?.Name == "TabRepository")
                    _ = RunSafeAsync(async () => await RepoStatusAsync().ConfigureAwait(true));
            }
            catch (Exception ex)
            {
                // Failures here are written to the repository status area instead of being shown
                // as a dialog.
                AppendRepoStatus("Update of the Repository tab failed: " + ex.Message, isError: true);
            }
        }

        private void Settings_SetLoggedInState(bool isLoggedIn)
        {
            // Update login button text
            if (BtnLogin != null)
            {
                // The one button serves as both login and logout, and only its caption changes.
                BtnLogin.Content = isLoggedIn ? "Logout" : "Login";
            }

            // Enable/disable controls
            if (SettingsTabControl?.RepoSelectComboBox != null)
            {
                SettingsTabControl.RepoSelectComboBox.IsEnabled = isLoggedIn;
            }

            if (TabControlRepos != null)
            {
                TabControlRepos.IsEnabled = isLoggedIn;
            }

            if (SettingsTabControl?.SelectRepositoryTabItem != null)
            {
                // The select and new-repository tab items are collapsed, not just disabled, while
                // the user is logged out.
                SettingsTabControl.SelectRepositoryTabItem.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;
            }

            if (SettingsTabControl?.NewRepositoryTabItem != null)
            {
                SettingsTabControl.NewRepositoryTabItem.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;
            }

            if (LibraryTabControl?.RepoComboBox != null)
            {
                LibraryTabControl.RepoComboBox.IsEnabled = isLoggedIn;
            }

            // Control tab visibility based on login state.
            if (TabRepository != null)
            {
                TabRepository.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;
            }

            if (TabRepositoryComponents != null)
            {
                TabRepositoryComponents.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;
            }

            // If on Repository or Repository Components tab and user logged out, switch to Settings tab
            if (!isLoggedIn && MainTabs != null)
            {
                // The Repository and Components tabs become collapsed on logout. If one of them is
                // selected, the selection moves to Settings so that a hidden tab does not stay
                // active.
                var selectedTab = MainTabs.SelectedItem as TabItem;
                if (selectedTab != null && (selectedTab == TabRepository || selectedTab == TabRepositoryComponents))
                {
                    if (TabSettings != null)
                    {
                        MainTabs.SelectedItem = TabSettings;
                    }
                }
            }
        }

        private async Task SelectRepositoryAsync()
        {
            if (_session == null || _client == null)
            {
                ShowInfo("Please login first.", true);
                return;
            }

            var repoComboBox = SettingsTabControl?.RepoSelectComboBox;
            // A SelectedValue that is not an int, or a null one, becomes 0. For example, a cleared
            // combo gives 0, and the branch below then clears the active repository.
            var selectedRepoId = repoComboBox?.SelectedValue is int id ? id : 0;

            if (selectedRepoId <= 0)
            {
                // When no repository is selected (e.g., logout), clear the active repo
                _activeRepoId = 0;
                _activeRepoDisplay = "";
                _activeRepoName = null;
                _activeRepoSubcodeName = null;
                if (LblComponentsRepoName != null)
                    LblComponentsRepoName.Text = "";
                // The cleared state is persisted and pushed to the Repository tab, and the cached
                // component list is emptied.
                SaveSettingsAfterChange();
                UpdateRepoTabForSelection();
                UpdateRepoExplorerForActiveRepo();
                _componentsList.Clear();
                return;
            }

            try
            {
                var selected = repoComboBox?.SelectedItem as PelvoniaRepository;
                // If the selected item is not a PelvoniaRepository, the repository list is fetched
                // again and matched by id.
                if (selected == null && selectedRepoId > 0)
                {
                    var repos = await _client.GetRepositoriesAsync(_session.Database, _session.Uid, _password ?? "", false, GetNewCancellationToken()).ConfigureAwait(true);
                    selected = repos?.FirstOrDefault(r => r.Id == selectedRepoId);
                }

                if (selected == null)
                {
                    ShowInfo("Repository not found.", true);
                    return;
                }

                _activeRepoId = selected.Id;
                // The display name falls back in steps. With a null full name and RepoName
                // "Pumps", it is "Pumps". With both names null and id 7, it is "Repo 7".
                _activeRepoDisplay = selected.RepositoryFullName ?? selected.RepoName ?? $"Repo {selected.Id}";
                _activeRepoName = selected.RepoName?.Trim();

                // Extract subcode name from SubcodeId (Many2one field: [id, name])
                _activeRepoSubcodeName = null;
                // For example, [3, " Valves "] gives "Valves". An array shorter than two, or a
                // blank name, leaves the subcode null.
                if (selected.SubcodeId != null && selected.SubcodeId.Length >= 2)
                {
                    var subcodeName = selected.SubcodeId[1]?.ToString();
                    if (!string.IsNullOrWhiteSpace(subcodeName))
                    {
                        _activeRepoSubcodeName = subcodeName.Trim();
                    }
                }

                // Update label
                if (LblComponentsRepoName != null)
                    LblComponentsRepoName.Text = _activeRepoDisplay ?? "";

                // State is saved before the tabs are refreshed. The component list is cleared so
                // components from the previous repository do not remain, and the XData keys are
                // rebuilt for the new repository.
                SaveSettingsAfterChange();

                UpdateRepoTabForSelection();
                UpdateRepoExplorerForActiveRepo();
                _componentsList.Clear();
                RefreshStaticXDataKeys();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// The checks run in order: session, form controls, subcode, then name. The first one that
        /// fails shows a message and returns without calling the server.
        /// </summary>
        private async Task CreateRepoAsync()
        {
            if (_session == null || _client == null)
            {
                ShowInfo("Please login first.", true);
                return;
            }

            if (CmbCreateRepoSubcode == null || TxtCreateRepoName == null)
            {
                ShowInfo("Create repository fields not available.", true);
                return;
            }

            var subcodeId = CmbCreateRepoSubcode.SelectedValue;
            if (subcodeId == null)
            {
                ShowInfo("Please select a subcode.", true);
                return;
            }

            var repoName = TxtCreateRepoName.Text?.Trim();
            if (string.IsNullOrWhiteSpace(repoName))
            {
                ShowInfo("Repository name is required.", true);
                return;
            }

            try
            {
                // The selected value is the Id chosen through SelectedValuePath in
                // LoadCreateRepoSubcodesAsync.
                int subcodeIdInt = (int)subcodeId;
                var description = TxtCreateRepoDescription?.Text?.Trim();

                int newRepoId;
                // The busy scope ends as soon as the create call returns, so the follow-up fetch
                // of the new repository runs outside it.
                using (StartBusy("Creating repository..."))
                {
                    newRepoId = await _client.CreateRepositoryAsync(
                        _session.Database,
                        _session.Uid,
                        _password ?? "",
                        subcodeIdInt,
                        repoName,
                        description,
                        GetNewCancellationToken()
                    ).ConfigureAwait(true);
                }

                ShowInfo($"Repository '{repoName}' created successfully.", false);
                SetSettingsStatus($"Repository '{repoName}' created successfully", false);
                // The created repository is fetched by id to get its full name and subcode. If
                // that fetch returns null, the success message has already been shown, but the
                // active repository and the form stay as they were.
                var createdRepo = await _client.GetRepositoryByIdAsync(_session.Database, _session.Uid, _password ?? "", newRepoId, GetNewCancellationToken()).ConfigureAwait(true);
                if (createdRepo != null)
                {
                    _activeRepoId = createdRepo.Id;
                    _activeRepoDisplay = createdRepo.RepositoryFullName ?? createdRepo.RepoName ?? $"Repo {createdRepo.Id}";
                    _activeRepoName = createdRepo.RepoName?.Trim();

                    _activeRepoSubcodeName = null;
                    if (createdRepo.SubcodeId != null && createdRepo.SubcodeId.Length >= 2)
                    {
                        var subcodeName = createdRepo.SubcodeId[1]?.ToString();
                        if (!string.IsNullOrWhiteSpace(subcodeName))
                        {
                            _activeRepoSubcodeName = subcodeName.Trim();
                        }
                    }

                    if (LblComponentsRepoName != null)
                        LblComponentsRepoName.Text = _activeRepoDisplay ?? "";
                    SaveSettingsAfterChange();
                    UpdateRepoTabForSelection();
                    UpdateRepoExplorerForActiveRepo();
                    _componentsList.Clear();
                    RefreshStaticXDataKeys();
                    // Clearing the subcode and name disables the Create button through
                    // UpdateCreateRepoButtonState. The view then switches back to the select tab.
                    if (CmbCreateRepoSubcode != null) CmbCreateRepoSubcode.SelectedIndex = -1;
                    if (TxtCreateRepoName != null) TxtCreateRepoName.Text = "";
                    if (TxtCreateRepoDescription != null) TxtCreateRepoDescription.Text = "";
                    UpdateCreateRepoButtonState();
                    if (TabControlRepos != null) TabControlRepos.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Subcodes load only while the combo is empty. A null or empty result leaves it empty, so
        /// the next visit to the tab tries again.
        /// </summary>
        private async Task LoadCreateRepoSubcodesAsync()
        {
            if (_session == null || _client == null)
            {
                return;
            }

            if (CmbCreateRepoSubcode != null && CmbCreateRepoSubcode.Items.Count == 0)
            {
                try
                {
                    var subcodes = await _client.GetSubcodesAsync(_session.Database, _session.Uid, _password ?? "", true, GetNewCancellationToken()).ConfigureAwait(true);
                    if (subcodes != null && subcodes.Count > 0)
                    {
                        CmbCreateRepoSubcode.Items.Clear();
                        foreach (var subcode in subcodes)
                        {
                            // The display text falls back from Name to Subcode, and then to
                            // "Subcode {id}".
                            var display = subcode.Name ?? subcode.Subcode ?? $"Subcode {subcode.Id}";
                            // Items are anonymous objects, so DisplayMemberPath and
                            // SelectedValuePath below refer to their property names.
                            CmbCreateRepoSubcode.Items.Add(new { Id = subcode.Id, Display = display });
                        }
                        CmbCreateRepoSubcode.DisplayMemberPath = "Display";
                        CmbCreateRepoSubcode.SelectedValuePath = "Id";
                    }
                }
                catch (Exception ex)
                {
                    ShowError(ex);
                }
            }
        }

        private void CmbCreateRepoSubcode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateCreateRepoButtonState();
        }

        private void TxtCreateRepoName_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateCreateRepoButtonState();
        }

        /// <summary>
        /// Create is enabled only when a subcode is selected and the name has non-whitespace text.
        /// A name made only of spaces counts as empty.
        /// </summary>
        private void UpdateCreateRepoButtonState()
        {
            var btn = SettingsTabControl?.CreateRepoButton;
            if (btn == null)
            {
                return;
            }

            var hasSubcode = CmbCreateRepoSubcode?.SelectedValue != null;
            var hasName = !string.IsNullOrWhiteSpace(TxtCreateRepoName?.Text?.Trim());

            btn.IsEnabled = hasSubcode && hasName;
        }

        private async void BtnCreateRepo_Click(object sender, RoutedEventArgs e)
        {
            // The event signature requires async void. The work goes through RunSafeAsync, like
            // the other async handlers wired above.
            await RunSafeAsync(async () => await CreateRepoAsync().ConfigureAwait(true));
        }
    }
}
