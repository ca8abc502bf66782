/*
 * Handles the local component list tab buttons and the login flow of the panel. Component list
 * buttons read a ComponentListItem from the clicked button's Tag and drive _xdataCad to switch
 * layouts or select model-space geometry, reporting failures through AppendComponentListStatus.
 * Login normalizes the URL, authenticates through the client, stores the session, stores or clears
 * remembered credentials, and sets the git identity. It then unlocks the repository pickers, locks
 * the connection fields, and restores and loads repositories. The session must be stored before
 * the git identity step, because EnsureGitIdentitySetAsync returns early while _session is null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SyroMex;
using SyroMex.Models;
using Pelvonia.Cad.Panel.Git;
using Pelvonia.Cad.Panel.Interfaces;
using Pelvonia.Cad.Panel.Models;
using Pelvonia.Cad.Panel.UI.Tabs;

namespace Pelvonia.Cad.Panel.UI
{
    /// <summary>
    /// WPF UI control for Pelvonia Repository Connector.
    /// </summary>
    public partial class PelvoniaCadPanelControlWpf : UserControl
    {
        #region Local Component List Tab Event Handlers

        private void BtnComponentListActivate_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently when the button carries no item.
            if (sender is not Button btn || btn.Tag is not ComponentListItem item)
                return;
            // Returns silently when the row has no layout name or no CAD wrapper is set.
            if (string.IsNullOrEmpty(item.LayoutName) || _xdataCad == null)
                return;
            if (!_xdataCad.ActivateLayout(item.LayoutName!, out string? error))
                AppendComponentListStatus("Activate failed: " + error, true);
        }

        private void BtnComponentListGoTo_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not ComponentListItem item || _xdataCad == null)
                return;

            // Rows whose ObjectType is "Layout" (case-insensitive) only switch layout and stop
            // here; every other row is looked up in model space.
            if (!string.IsNullOrEmpty(item.LayoutName) &&
                string.Equals(item.ObjectType, "Layout", StringComparison.OrdinalIgnoreCase))
            {
                if (!_xdataCad.ActivateLayout(item.LayoutName, out string? actErr))
                    AppendComponentListStatus("Activate layout failed: " + actErr, true);
                return;
            }

            // Switches to the Model layout first and ignores any failure, so the selection below
            // runs in model space.
            _xdataCad.ActivateLayout("Model", out _);

            // A block name wins over a handle: a row with both selects every insert of the block,
            // and a count of 3 reports "Selected 3 insert(s) of block …". A row with neither only
            // switches layout.
            if (!string.IsNullOrEmpty(item.BlockName))
            {
                if (_xdataCad.SelectBlockInserts(item.BlockName!, out int count, out string? err))
                    AppendComponentListStatus($"Selected {count} insert(s) of block '{item.BlockName}'");
                else
                    AppendComponentListStatus("Select block failed: " + err, true);
            }
            else if (!string.IsNullOrEmpty(item.ModelHandle))
            {
                if (!_xdataCad.SelectEntityByHandle(item.ModelHandle!, out string? selErr))
                    AppendComponentListStatus("Select failed: " + selErr, true);
            }
        }

        /// <summary>
        /// Replaces the count text rather than appending to it, and is skipped while the text block
        /// does not exist yet.
        /// </summary>
        private void SetComponentListStatus(string message)
        {
            if (TbComponentListCount != null)
            {
                TbComponentListCount.Text = message;
            }
        }

        /// <summary>
        /// Applies the search textbox filter above Local Component List.
        /// </summary>
        private void ApplyLocalComponentListFilter()
        {
            // Each row is matched against one string that joins name, location and type with
            // spaces, so one filter term can hit any of the three.
            ApplyDataGridTextFilter(
                DgLocalComponentList,
                TxtLocalComponentFilter,
                (ComponentListItem item) =>
                    $"{item.ComponentName} {item.Location} {item.ComponentType}");
        }

        #endregion

        #region Login

        private async System.Threading.Tasks.Task EnsureGitIdentitySetAsync()
        {
            // Does nothing before login or without a client.
            if (_session == null || _client == null) return;
            try
            {
                var identity = await _client.GetUserIdentityAsync(
                    _session.Database, _session.Uid, _password ?? "", _session.Uid,
                    GetNewCancellationToken()).ConfigureAwait(true);
                // The login from the identity is preferred, and the session username is used when
                // no identity comes back.
                var name = (identity?.Login ?? _session.Username).Trim();
                var email = (identity?.Email ?? "").Trim();
                // An empty or whitespace email becomes the name plus a fixed domain, so git always
                // gets a non-empty email.
                if (string.IsNullOrWhiteSpace(email))
                    email = name + "@workstation.example"; // Fallback if Odoo user has no email set
                GitRunner.SetIdentity(name, email);
            }
            catch
            {
                // Fallback: use login name when Odoo identity is unavailable
                GitRunner.SetIdentity(_session.Username.Trim(), _session.Username.Trim() + "@workstation.example");
            }
        }

        /// <summary>
        /// Performs login and loads repositories into the repository selection ComboBox.
        /// </summary>
        private async System.Threading.Tasks.Task LoginAsync(string urlRaw, string db, string user, string pass)
        {
            // The normalized URL feeds the client, session and _baseUrl, while the raw URL is what
            // gets stored in credentials and settings.
            var normalizedUrl = NormalizeBaseUrlForClient(urlRaw);

            EnsureClient(normalizedUrl);
            var client = _client ?? throw new InvalidOperationException("Odoo client not initialized.");
            // If login throws, nothing below runs, so the session, the logged-in flag and the UI
            // stay as they were.
            var uid = await client.LoginAsync(db, user, pass, GetNewCancellationToken()).ConfigureAwait(true);
            _session = new OdooSession(normalizedUrl, db, uid, user);
            _password = pass; // Store password temporarily for session
            _baseUrl = normalizedUrl;
            _isLoggedIn = true;

            if (BtnLogin != null)
                BtnLogin.Content = "Logout";
            SetSettingsStatus($"Logged in as '{user}' to {db}", false);
            Settings_SetLoggedInState(true);

            // Save credentials if "Remember" is checked
            if (ChkRememberCredentials?.IsChecked == true)
            {
                SaveCredentials(urlRaw, db, user, pass);
            }
            else
            {
                // Clear credentials if "Remember" is unchecked
                ClearStoredCredentials();
            }

            // Update credentials timestamp if remembered
            if (ChkRememberCredentials?.IsChecked == true)
            {
                // Runs only after SaveCredentials in the same checked case, so the timestamp
                // belongs to the newly saved credentials.
                UpdateCredentialsTimestamp();
            }

            // Fetch user identity (name + email) and configure git user.name & user.email
            await EnsureGitIdentitySetAsync().ConfigureAwait(true);

            // Enable repository selection ComboBox in Settings tab after login
            if (SettingsTabControl?.RepoSelectComboBox != null)
                SettingsTabControl.RepoSelectComboBox.IsEnabled = true;
            // Enable Library repository ComboBox after login
            if (LibraryTabControl?.RepoComboBox != null)
                LibraryTabControl.RepoComboBox.IsEnabled = true;

            // Enter read-only mode: no edits allowed
            if (TxtUrl != null) TxtUrl.IsReadOnly = true;
            if (TxtDb != null) TxtDb.IsReadOnly = true;
            if (TxtUser != null) TxtUser.IsReadOnly = true;
            // The password box is disabled rather than made read-only.
            if (TxtPass != null) TxtPass.IsEnabled = false;
            if (SelectRootRow != null) SelectRootRow.Visibility = Visibility.Visible;
            if (TabControlRepos != null) TabControlRepos.Visibility = Visibility.Visible;

            // The active repository is restored before the list is loaded, and settings are saved
            // only once both awaits have finished.
            await TryRestoreActiveRepoFromSettingsAsync().ConfigureAwait(true);
            await LoadRepositoriesIntoComboBoxAsync().ConfigureAwait(true);
            SaveSettings(urlRaw, db, user, true);
        }

        #endregion
    }
}
