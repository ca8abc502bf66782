/*
 * Manages the panel's repository and settings state. It fills the settings repository list from
 * the server session and tears down session and UI state on logout. It persists and restores
 * connection fields, repository selections and an encrypted password through
 * PelvoniaCadSettingsStore. It also reads the [dwg] section of pelvonia.conf to decide which block
 * attributes are listed and which are mandatory. The shared fields _activeRepoId, _folderRoot and
 * _isLoggedIn steer LoadBlockSettingsForRepository, which picks the local or base config,
 * repopulates both block combo boxes and restores the per-repo saved choices that the combo
 * handlers write back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Pelvonia.Cad.Panel.Constants;
using SyroMex;
using SyroMex.Models;
using Pelvonia.Cad.Panel.Security;

namespace Pelvonia.Cad.Panel.UI
{
	public partial class PelvoniaCadPanelControlWpf : UserControl
	{

		/// <summary>
		/// Fills the settings repository combo once per login and needs both a session and a
		/// client. A non-empty Items collection counts as already loaded, so LogoutAsync must clear
		/// the combo for the next login to fetch again.
		/// </summary>
		private async Task LoadRepositoriesIntoComboBoxAsync()
		{
			if (_session == null || _client == null) return;

			var repoComboBox = SettingsTabControl?.RepoSelectComboBox;
			if (repoComboBox == null) return;

			// Already loaded, don't reload
			if (repoComboBox.Items.Count > 0) return;

			try
			{
				// GetNewCancellationToken cancels whatever operation holds the current token, so
				// starting this fetch aborts any earlier call sharing _cts. A null password is
				// sent as an empty string. ConfigureAwait(true) resumes on the UI thread, which
				// the combo updates below need.
				var repoList = await _client.GetRepositoriesAsync(_session.Database, _session.Uid, _password ?? "", false, GetNewCancellationToken()).ConfigureAwait(true);
				var repos = repoList?.ToList() ?? new List<PelvoniaRepository>();

				// ItemsSource is nulled before Items is touched because WPF rejects direct Items
				// edits while an ItemsSource is bound.
				repoComboBox.ItemsSource = null;
				repoComboBox.Items.Clear();
				foreach (var repo in repos)
				{
					repoComboBox.Items.Add(repo);
				}

				// Items are PelvoniaRepository objects, so these paths make the combo show
				// RepositoryFullName while SelectedValue yields the Id.
				repoComboBox.DisplayMemberPath = "RepositoryFullName";
				repoComboBox.SelectedValuePath = "Id";

				// Reselects the remembered active repository by Id. If it is no longer in the
				// list, nothing is selected and the placeholder stays visible.
				if (_activeRepoId > 0)
				{
					var selected = repoComboBox.Items.Cast<PelvoniaRepository>().FirstOrDefault(repo => repo.Id == _activeRepoId);
					if (selected != null)
					{
						repoComboBox.SelectedItem = selected;
					}
				}

				var repoPlaceholder = SettingsTabControl?.RepoSelectPlaceholder;
				if (repoPlaceholder != null)
				{
					repoPlaceholder.Visibility = repoComboBox.SelectedItem == null ? Visibility.Visible : Visibility.Collapsed;
				}
			}
			catch (Exception ex)
			{
				// The fetch runs before the combo is touched, so on failure the combo stays empty
				// and the next call tries again.
				SetSettingsStatus("Error loading repositories: " + ex.Message, false);
				LogError(ex);
			}
		}
		
		/// <summary>
		/// Forgets the active repository both in memory and in the settings file. Passing false
		/// makes SaveSettings overwrite the stored repository fields with these emptied values
		/// instead of keeping the old ones.
		/// </summary>
		private void ClearActiveRepoSelectionAndPersist()
		{
			_activeRepoId = 0;
			_activeRepoDisplay = "";
			_activeRepoSubcodeName = null;
			_activeRepoName = null;

			SaveSettings(TxtUrl?.Text, TxtDb?.Text, TxtUser?.Text, false);
		}

		/// <summary>
		/// Returns the panel to its logged-out state. _cts is cancelled before the session is
		/// dropped so pending requests stop. _activeRepoId is zeroed before
		/// LoadBlockSettingsForRepository runs, so that call uses the base config and falls back to
		/// the "no block" entries. The client object itself is kept, and EnsureClient decides later
		/// whether to replace it.
		/// </summary>
		private async Task LogoutAsync()
		{
			await Task.CompletedTask;

			// Cancel any ongoing operations
			_cts?.Cancel();

			// Clear session data
			_session = null;
			_password = null;
			_isLoggedIn = false;
			Pelvonia.Cad.Panel.Git.GitRunner.ClearIdentity();

			// Reset login button
			if (BtnLogin != null)
				BtnLogin.Content = "Login";
			SetSettingsStatus("Logged out", false);
			Settings_SetLoggedInState(false);

			// Clear combo boxes
			var repoComboBox = SettingsTabControl?.RepoSelectComboBox;
			if (repoComboBox != null)
			{
				repoComboBox.IsEnabled = false;
				repoComboBox.ItemsSource = null;
				// Emptying Items here is what lets LoadRepositoriesIntoComboBoxAsync fetch again
				// after the next login.
				repoComboBox.Items.Clear();
				repoComboBox.SelectedItem = null;
			}

			var libraryRepoCombo = LibraryTabControl?.RepoComboBox;
			if (libraryRepoCombo != null)
			{
				libraryRepoCombo.IsEnabled = false;
				libraryRepoCombo.ItemsSource = null;
				libraryRepoCombo.Items.Clear();
				libraryRepoCombo.SelectedItem = null;
			}
			if (TbLibraryRepoPlaceholder != null)
			{
				TbLibraryRepoPlaceholder.Visibility = Visibility.Visible;
			}

			// Clear library components
			_libraryRepoId = 0;
			_libraryRepoDisplay = "";
			_availableLibraryRepos = new List<PelvoniaRepository>();
			_libraryComponents = new List<PelvoniaRepositoryComponent>();

			// Clear library files grid
			if (DgLibraryFiles != null)
			{
				DgLibraryFiles.ItemsSource = null;
			}

			// Clear repo explorer
			_repoExplorerFolderPath = "";
			if (LblRepoExplorerRepoSelectedValue != null) LblRepoExplorerRepoSelectedValue.Content = "Select a local folder";
			
			if (TreeRepoExplorer != null)
			{
				TreeRepoExplorer.LoadTree(null);
			}

			StopRepoWatcher();

			// Clear active repository
			_activeRepoId = 0;
			_activeRepoDisplay = "";
			if (LblComponentsRepoName != null) LblComponentsRepoName.Text = "";
			UpdatePelvoniaConfPathDisplay();

			// Clear block selections
			LoadBlockSettingsForRepository();

			// Unlock URL, Database, Username, Password textboxes
			if (TxtUrl != null) TxtUrl.IsReadOnly = false;
			if (TxtDb != null) TxtDb.IsReadOnly = false;
			if (TxtUser != null) TxtUser.IsReadOnly = false;
			if (TxtPass != null) TxtPass.IsEnabled = true;

			// Hide components view
			if (SelectRootRow != null) SelectRootRow.Visibility = Visibility.Collapsed;
			if (TabControlRepos != null) TabControlRepos.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Cancels and replaces the shared token source, so starting one operation cancels the
		/// previous one. Each caller gets a fresh, uncancelled token.
		/// </summary>
		private CancellationToken GetNewCancellationToken()
		{
			_cts?.Cancel();
			_cts = new CancellationTokenSource();
			return _cts.Token;
		}

		/// <summary>
		/// Keeps the existing client when the base URL matches ignoring case, so URLs that differ
		/// only in letter case do not reconnect. Otherwise it stops the watcher, disposes the old
		/// client and resets session, password and login flag, because a session from the previous
		/// server cannot be used with the new client.
		/// </summary>
		private void EnsureClient(string baseUrl)
		{
			if (_client != null && string.Equals(_baseUrl, baseUrl, StringComparison.OrdinalIgnoreCase))
				return;

			StopRepoWatcher();
			_client?.Dispose();
			_client = new OdooJsonRpcClient(baseUrl, null);
			_baseUrl = baseUrl;
			_session = null;
			_password = null;
			_isLoggedIn = false;
			if (BtnLogin != null) BtnLogin.Content = "Login";
		}

		/// <summary>
		/// Restores UI fields and in-memory selections from the settings store. Blank stored
		/// strings leave the current field or member as it was, and ids of zero or less are
		/// ignored. Any failure is swallowed, so an error partway through keeps whatever was
		/// restored before it.
		/// </summary>
		private void LoadSettings()
		{
			try
			{
				var url = PelvoniaCadSettingsStore.GetUrl();
				if (!string.IsNullOrWhiteSpace(url) && TxtUrl != null)
				{
					// The stored URL is shown after StripSchemeForDisplay.
					// NormalizeBaseUrlForClient is the matching step that adds
					// NetworkConstants.HttpsProtocol back when no scheme is present.
					TxtUrl.Text = StripSchemeForDisplay(url);
				}

				var db = PelvoniaCadSettingsStore.GetDatabase();
				if (!string.IsNullOrWhiteSpace(db) && TxtDb != null)
				{
					TxtDb.Text = db;
				}

				var user = PelvoniaCadSettingsStore.GetUsername();
				if (!string.IsNullOrWhiteSpace(user) && TxtUser != null)
				{
					TxtUser.Text = user;
				}

				var folderRoot = PelvoniaCadSettingsStore.GetFolderRoot();
				if (!string.IsNullOrWhiteSpace(folderRoot))
				{
					_folderRoot = folderRoot;
					if (LblRootDirValue != null) 
						LblRootDirValue.Text = _folderRoot ?? "Select root folder for all repositories";
				}

				// Restore active repo selection
				var activeRepoId = PelvoniaCadSettingsStore.GetActiveRepoId();
				if (activeRepoId > 0)
				{
					_activeRepoId = activeRepoId;
				}

				var activeRepoDisplay = PelvoniaCadSettingsStore.GetActiveRepoDisplay();
				if (!string.IsNullOrWhiteSpace(activeRepoDisplay))
				{
					_activeRepoDisplay = activeRepoDisplay;
					if (LblComponentsRepoName != null)
					{
						LblComponentsRepoName.Text = _activeRepoDisplay ?? "";
					}
				}

				var activeRepoSubcodeName = PelvoniaCadSettingsStore.GetActiveRepoSubcodeName();
				if (!string.IsNullOrWhiteSpace(activeRepoSubcodeName))
				{
					_activeRepoSubcodeName = activeRepoSubcodeName;
				}

				var activeRepoName = PelvoniaCadSettingsStore.GetActiveRepoName();
				if (!string.IsNullOrWhiteSpace(activeRepoName))
				{
					_activeRepoName = activeRepoName;
				}

				// Restore library repo selection
				var libraryRepoId = PelvoniaCadSettingsStore.GetLibraryRepoId();
				if (libraryRepoId > 0)
				{
					_libraryRepoId = libraryRepoId;
				}

				var libraryRepoDisplay = PelvoniaCadSettingsStore.GetLibraryRepoDisplay();
				if (!string.IsNullOrWhiteSpace(libraryRepoDisplay))
				{
					_libraryRepoDisplay = libraryRepoDisplay;
				}

				// Decrypt and restore password if available
				var encryptedPass = PelvoniaCadSettingsStore.GetEncryptedPassword(7);
				if (!string.IsNullOrWhiteSpace(encryptedPass))
				{
					try
					{
						// A value that fails to decrypt causes all stored credentials to be
						// cleared, so it is not tried again on the next start. An empty decrypted
						// result leaves the password box and the remember checkbox unchanged.
						var decryptedPass = CredentialHelper.Decrypt(encryptedPass);
						if (!string.IsNullOrEmpty(decryptedPass) && TxtPass != null)
						{
							TxtPass.Password = decryptedPass;
							if (ChkRememberCredentials != null)
								ChkRememberCredentials.IsChecked = true;
						}
					}
					catch
					{
						PelvoniaCadSettingsStore.ClearCredentials();
					}
				}
			}
			catch
			{
			}
		}

		private void ClearStoredCredentials()
		{
			PelvoniaCadSettingsStore.ClearCredentials();
		}

		private void UpdateCredentialsTimestamp()
		{
			PelvoniaCadSettingsStore.UpdateCredentialsTimestamp();
		}

		/// <summary>
		/// Stores the encrypted password and the connection fields. The URL is trimmed and passed
		/// through StripSchemeForDisplay, and null inputs become empty strings.
		/// </summary>
		private void SaveCredentials(string urlRaw, string db, string user, string pass)
		{
			var encryptedPass = CredentialHelper.Encrypt(pass);
			PelvoniaCadSettingsStore.SaveEncryptedPassword(encryptedPass);
			PelvoniaCadSettingsStore.SaveConnectionSettings(StripSchemeForDisplay((urlRaw ?? "").Trim()), (db ?? "").Trim(), (user ?? "").Trim());
		}
		
		/// <summary>
		/// Applies changes inside PelvoniaCadSettingsStore.Update, and fields this lambda does not
		/// assign are left as the store passed them in. With preserveRepoSelection true, only set
		/// in-memory values are written, so a zero id or blank name keeps what the file already
		/// holds. With false, every repository and library field is overwritten, which is how zero
		/// and empty names get stored. FolderRoot is written only when set.
		/// </summary>
		private void SaveSettings(string urlRaw, string db, string user, bool preserveRepoSelection = true)
		{
			PelvoniaCadSettingsStore.Update(settings =>
			{
				settings.Url = StripSchemeForDisplay((urlRaw ?? "").Trim());
				settings.Database = (db ?? "").Trim();
				settings.Username = (user ?? "").Trim();
				if (!string.IsNullOrWhiteSpace(_folderRoot)) settings.FolderRoot = _folderRoot;
				
				if (preserveRepoSelection)
				{
					// Preserve existing repo and library selections from settings file
					if (_activeRepoId > 0)
					{
						settings.ActiveRepoId = _activeRepoId;
					}
					if (!string.IsNullOrWhiteSpace(_activeRepoDisplay))
					{
						settings.ActiveRepoDisplay = _activeRepoDisplay;
					}
					if (!string.IsNullOrWhiteSpace(_activeRepoSubcodeName))
					{
						settings.ActiveRepoSubcodeName = _activeRepoSubcodeName;
					}
					if (!string.IsNullOrWhiteSpace(_activeRepoName))
					{
						settings.ActiveRepoName = _activeRepoName;
					}
					if (_libraryRepoId > 0)
					{
						settings.LibraryRepoId = _libraryRepoId;
					}
					if (!string.IsNullOrWhiteSpace(_libraryRepoDisplay))
					{
						settings.LibraryRepoDisplay = _libraryRepoDisplay;
					}
				}
				else
				{
					// Overwrite repo and library selections with the current values
					settings.ActiveRepoId = _activeRepoId;
					settings.ActiveRepoDisplay = _activeRepoDisplay;
					settings.ActiveRepoSubcodeName = _activeRepoSubcodeName;
					settings.ActiveRepoName = _activeRepoName;
					settings.LibraryRepoId = _libraryRepoId;
					settings.LibraryRepoDisplay = _libraryRepoDisplay;
				}
			});
		}

		/// <summary>
		/// Persists the current text fields while keeping stored repository selections that the
		/// in-memory state has not set.
		/// </summary>
		private void SaveSettingsAfterChange()
		{
			SaveSettings(TxtUrl?.Text, TxtDb?.Text, TxtUser?.Text);
		}
		
		private void SaveRepoBlockSelection(int repoId, string? identificationBlock, string? linkBlock)
		{
			PelvoniaCadSettingsStore.SaveRepoBlockSelection(repoId, identificationBlock, linkBlock);
		}
		
		private Models.RepoBlockSettings? GetRepoBlockSelection(int repoId)
		{
			return PelvoniaCadSettingsStore.GetRepoBlockSelection(repoId);
		}

		/// <summary>
		/// Builds the client base URL in three steps: trim, prepend NetworkConstants.HttpsProtocol
		/// when there is no "://", then drop trailing slashes. For example, " host/path/ " becomes
		/// HttpsProtocol + "host/path". Blank input returns an empty string, and a URL that already
		/// has a scheme keeps it.
		/// </summary>
		private static string NormalizeBaseUrlForClient(string input)
		{
			var raw = (input ?? "").Trim();
			if (string.IsNullOrWhiteSpace(raw)) return "";
			if (!raw.Contains("://", StringComparison.Ordinal)) raw = NetworkConstants.HttpsProtocol + raw;
			return raw.TrimEnd('/');
		}

		/// <summary>
		/// Removes a leading NetworkConstants.HttpsProtocol, matched ignoring case, then trims and
		/// drops trailing slashes. Any other scheme prefix stays in place.
		/// </summary>
		private static string StripSchemeForDisplay(string input)
		{
			var s = (input ?? "").Trim();
			if (string.IsNullOrWhiteSpace(s)) return "";
			if (s.StartsWith(NetworkConstants.HttpsProtocol, StringComparison.OrdinalIgnoreCase)) s = s.Substring(NetworkConstants.HttpsProtocol.Length);
			return s.Trim().TrimEnd('/');
		}

		/// <summary>
		/// Fills the four attribute fields from the [dwg] section of the lines
		/// PelvoniaConfigProvider returns for repoPath. A key's value is either a single line or a
		/// bracketed list that may span several lines. When no lines come back, a key is absent or
		/// blank, or parsing throws, the matching defaults are copied, so the fields are never left
		/// null.
		/// </summary>
		private void LoadComponentAttributesFromConfig(string repoPath)
		{
			var lines = Utilities.PelvoniaConfigProvider.GetConfigLines(repoPath, _isLoggedIn);
			if (lines.Length == 0)
			{
				_identificationBlockConfigAttributes = new List<string>(DefaultIdentificationBlockAttributes);
				_linkBlockConfigAttributes = new List<string>(DefaultLinkBlockAttributes);
				_identificationBlockMandatoryAttributes = new HashSet<string>(DefaultIdentificationBlockMandatory, StringComparer.OrdinalIgnoreCase);
				_linkBlockMandatoryAttributes = new HashSet<string>(DefaultLinkBlockMandatory, StringComparer.OrdinalIgnoreCase);
				return;
			}

			try
			{
				// inDwgSection gates which lines count. While readingMultiLine is true,
				// currentAttrsKey routes each continuation line to the identification ("title") or
				// link ("boq") buffer.
				bool inDwgSection = false;
				System.Text.StringBuilder identificationBlockAttrsContent = new System.Text.StringBuilder();
				System.Text.StringBuilder linkBlockAttrsContent = new System.Text.StringBuilder();
				string? currentAttrsKey = null;
				bool readingMultiLine = false;
				
				foreach (var rawLine in lines)
				{
					var line = rawLine.Trim();
					// Blank and "#" lines are skipped only outside a multi-line list. Inside one,
					// they still reach the continuation branch and are appended.
					if (!readingMultiLine && (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")))
						continue;

					if (line.Equals("[dwg]", StringComparison.OrdinalIgnoreCase))
					{
						inDwgSection = true;
						continue;
					}
					// Any other section header ends the [dwg] section. The "=" and
					// readingMultiLine checks keep a bracketed list line from being taken for a
					// header.
					if (line.StartsWith("[") && line.EndsWith("]") && !line.Contains("=") && !readingMultiLine)
					{
						inDwgSection = false;
						continue;
					}
					if (!inDwgSection)
						continue;

					if (!readingMultiLine)
					{
						var idx = line.IndexOf('=');
						// idx > 0 skips lines with nothing before "=". Only the first "=" splits,
						// so a value may contain more "=" signs.
						if (idx > 0)
						{
							var key = line.Substring(0, idx).Trim();
							var value = line.Substring(idx + 1).Trim();

							if (key.Equals("component_identification_block_attributes", StringComparison.OrdinalIgnoreCase))
							{
								currentAttrsKey = "title";
								// A value that opens with "[" and does not close starts multi-line
								// reading. One that opens and closes on the same line, such as
								// "[A, *B]", is complete at once. A repeated key appends to the
								// same buffer.
								if (value.StartsWith("["))
								{
									readingMultiLine = true;
									identificationBlockAttrsContent.Append(value);
									if (value.EndsWith("]"))
									{
										readingMultiLine = false;
										currentAttrsKey = null;
									}
								}
								else
								{
									identificationBlockAttrsContent.Append(value);
								}
							}
							else if (key.Equals("component_link_block_attributes", StringComparison.OrdinalIgnoreCase))
							{
								currentAttrsKey = "boq";
								if (value.StartsWith("["))
								{
									readingMultiLine = true;
									linkBlockAttrsContent.Append(value);
									if (value.EndsWith("]"))
									{
										readingMultiLine = false;
										currentAttrsKey = null;
									}
								}
								else
								{
									linkBlockAttrsContent.Append(value);
								}
							}
						}
					}
					else
					{
						// Each continuation line is joined with a single space, and reading stops
						// at the first line ending in "]".
						if (currentAttrsKey == "title")
							identificationBlockAttrsContent.Append(" ").Append(line);
						else if (currentAttrsKey == "boq")
							linkBlockAttrsContent.Append(" ").Append(line);
						if (line.EndsWith("]"))
						{
							readingMultiLine = false;
							currentAttrsKey = null;
						}
					}
				}

				// Example: "component_identification_block_attributes = [TITLE," followed by "
				// *NUMBER]" builds "[TITLE, *NUMBER]". ParseAttributeList turns that into attrs
				// TITLE, NUMBER, with NUMBER mandatory.
				var identificationBlockAttrsValue = identificationBlockAttrsContent.ToString().Trim();
				if (!string.IsNullOrWhiteSpace(identificationBlockAttrsValue))
				{
					var (titleAttrs, titleMandatory) = ParseAttributeList(identificationBlockAttrsValue);
					_identificationBlockConfigAttributes = titleAttrs;
					_identificationBlockMandatoryAttributes = titleMandatory;
				}
				else
				{
					_identificationBlockConfigAttributes = new List<string>(DefaultIdentificationBlockAttributes);
					_identificationBlockMandatoryAttributes = new HashSet<string>(DefaultIdentificationBlockMandatory, StringComparer.OrdinalIgnoreCase);
				}

				var linkBlockAttrsValue = linkBlockAttrsContent.ToString().Trim();
				if (!string.IsNullOrWhiteSpace(linkBlockAttrsValue))
				{
					var (boqAttrs, boqMandatory) = ParseAttributeList(linkBlockAttrsValue);
					_linkBlockConfigAttributes = boqAttrs;
					_linkBlockMandatoryAttributes = boqMandatory;
				}
				else
				{
					_linkBlockConfigAttributes = new List<string>(DefaultLinkBlockAttributes);
					_linkBlockMandatoryAttributes = new HashSet<string>(DefaultLinkBlockMandatory, StringComparer.OrdinalIgnoreCase);
				}
			}
			catch
			{
				_identificationBlockConfigAttributes = new List<string>(DefaultIdentificationBlockAttributes);
				_linkBlockConfigAttributes = new List<string>(DefaultLinkBlockAttributes);
				_identificationBlockMandatoryAttributes = new HashSet<string>(DefaultIdentificationBlockMandatory, StringComparer.OrdinalIgnoreCase);
				_linkBlockMandatoryAttributes = new HashSet<string>(DefaultLinkBlockMandatory, StringComparer.OrdinalIgnoreCase);
			}
		}

		/// <summary>
		/// Strips one leading "[" and one trailing "]", splits on commas and trims each entry,
		/// dropping empty ones. A leading "*" marks an entry mandatory and is removed, and the
		/// entry still goes into attrs so the list keeps config order. Duplicates stay in attrs,
		/// and mandatory lookups ignore case.
		/// </summary>
		private (List<string> attrs, HashSet<string> mandatory) ParseAttributeList(string content)
		{
			var attrs = new List<string>();
			var mandatory = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			
			content = content.Trim();
			if (content.StartsWith("[")) content = content.Substring(1);
			if (content.EndsWith("]")) content = content.Substring(0, content.Length - 1);
			var parts = content.Split(',');
			
			foreach (var part in parts)
			{
				var trimmed = part.Trim();
				if (!string.IsNullOrWhiteSpace(trimmed))
				{
					if (trimmed.StartsWith("*"))
					{
						trimmed = trimmed.Substring(1).Trim();
						mandatory.Add(trimmed);
					}
					attrs.Add(trimmed);
				}
			}
			return (attrs, mandatory);
		}

		// Block selection methods
		private void LoadBlockSettingsForRepository()
		{
			// Extract block names from pelvonia.conf
			// Repository-local pelvonia.conf takes priority over base pelvonia.conf
			string? repoRoot = null;
			// The local repository config is tried only when a repository is active and a root
			// folder is set. A path that is blank or missing on disk falls back to the base
			// config, and repoRoot then reaches the conf parser below as null.
			if (_activeRepoId > 0 && !string.IsNullOrWhiteSpace(_folderRoot))
			{
				// Try to find local repository path
				repoRoot = GetLocalRepoPathForSelectedRepo();

				if (!string.IsNullOrWhiteSpace(repoRoot) && System.IO.Directory.Exists(repoRoot))
				{
					LoadComponentAttributesFromConfig(repoRoot);
				}
				else
				{
					repoRoot = null; // Invalid path, use base config
				}
			}
			if (repoRoot == null)
				LoadComponentAttributesFromConfig("");

			var pelvoniaConf = PelvoniaConfParser.LoadPelvoniaConf(repoRoot, _isLoggedIn);
			var identificationBlockNames = pelvoniaConf.IdentificationBlockNames;
			var linkBlockNames = pelvoniaConf.LinkBlockNames;

			// Get saved selections for current repo
			var savedSelection = GetRepoBlockSelection(_activeRepoId);

			// Populate identification block ComboBox
			if (CmbIdentificationBlock != null)
			{
				CmbIdentificationBlock.Items.Clear();
				// Index 0 is always the "no block" option. A missing, blank or no-longer-listed
				// saved name therefore selects it and leaves the insert button disabled.
				CmbIdentificationBlock.Items.Add(NoIdentificationBlockOption);
				foreach (var block in identificationBlockNames)
				{
					CmbIdentificationBlock.Items.Add(block);
				}
				
				// Restore saved selection if it exists
				var savedIdBlock = savedSelection?.IdentificationBlock;
				int selectedIndex = 0;
				if (!string.IsNullOrWhiteSpace(savedIdBlock) && savedIdBlock != NoIdentificationBlockOption)
				{
					for (int i = 0; i < CmbIdentificationBlock.Items.Count; i++)
					{
						// Items are compared through ToString ignoring case, so a saved name still
						// matches when only its letter case differs from the conf.
						if (string.Equals(CmbIdentificationBlock.Items[i]?.ToString(), savedIdBlock, StringComparison.OrdinalIgnoreCase))
						{
							selectedIndex = i;
							break;
						}
					}
				}
				
				CmbIdentificationBlock.SelectedIndex = selectedIndex;
				if (BtnInsertIdentificationBlock != null)
				{
					BtnInsertIdentificationBlock.IsEnabled = selectedIndex > 0;
				}
			}

			// Populate link block ComboBox
			if (CmbLinkBlock != null)
			{
				CmbLinkBlock.Items.Clear();
				// Same layout as the identification combo: index 0 is the "no link block" option,
				// and the saved name is searched for case-insensitively.
				CmbLinkBlock.Items.Add(NoLinkBlockOption);
				foreach (var block in linkBlockNames)
				{
					CmbLinkBlock.Items.Add(block);
				}
				
				// Restore saved selection if it exists
				var linkBlockSelection = savedSelection?.LinkBlock;
				
				int selectedIndex = 0;
				if (!string.IsNullOrWhiteSpace(linkBlockSelection) && linkBlockSelection != NoLinkBlockOption)
				{
					for (int i = 0; i < CmbLinkBlock.Items.Count; i++)
					{
						if (string.Equals(CmbLinkBlock.Items[i]?.ToString(), linkBlockSelection, StringComparison.OrdinalIgnoreCase))
						{
							selectedIndex = i;
							break;
						}
					}
				}
				
				CmbLinkBlock.SelectedIndex = selectedIndex;
				if (BtnInsertLinkBlock != null)
				{
					BtnInsertLinkBlock.IsEnabled = selectedIndex > 0;
				}
			}
		}

		private void CmbIdentificationBlock_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (BtnInsertIdentificationBlock != null)
			{
				string? selectedBlock = CmbIdentificationBlock?.SelectedItem?.ToString();
				// The "no block" placeholder counts as no selection, so the insert button is
				// enabled only for a real block name.
				bool hasValidSelection = !string.IsNullOrWhiteSpace(selectedBlock) && selectedBlock != NoIdentificationBlockOption;
				BtnInsertIdentificationBlock.IsEnabled = hasValidSelection;
				if (hasValidSelection)
				{
					UpdateBlockInsertTooltip(BtnInsertIdentificationBlock, selectedBlock, "Identification Block");
				}
				else
				{
					BtnInsertIdentificationBlock.ToolTip = "Select an identification block";
				}
				
				// Save selection if we have a valid repo
				SaveCurrentBlockSelections();
			}
		}

		private void CmbLinkBlock_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (BtnInsertLinkBlock != null)
			{
				string? selectedBlock = CmbLinkBlock?.SelectedItem?.ToString();
				// As in the identification handler, the placeholder disables the button and clears
				// the mapping tooltip.
				bool hasValidSelection = !string.IsNullOrWhiteSpace(selectedBlock) && selectedBlock != NoLinkBlockOption;
				BtnInsertLinkBlock.IsEnabled = hasValidSelection;
				if (hasValidSelection)
				{
					UpdateBlockInsertTooltip(BtnInsertLinkBlock, selectedBlock, "Link Block");
				}
				else
				{
					BtnInsertLinkBlock.ToolTip = "Select a link block";
				}
			}
			
			// Save selection if we have a valid repo
			SaveCurrentBlockSelections();
		}

		/// <summary>
		/// Saves the displayed names of both combos under the active repository. With no active
		/// repository (id 0 or less), nothing is stored. A combo with no selection is saved as
		/// null.
		/// </summary>
		private void SaveCurrentBlockSelections()
		{
			if (_activeRepoId <= 0) return;
			
			string? idBlock = CmbIdentificationBlock?.SelectedItem?.ToString();
			string? linkBlock = CmbLinkBlock?.SelectedItem?.ToString();
			
			SaveRepoBlockSelection(_activeRepoId, idBlock, linkBlock);
		}

		/// <summary>
		/// Builds the tooltip in this order: a blank name gives a prompt, no local repository path
		/// gives a "Repository not selected" note, and no mappings gives a "No mappings defined"
		/// note. Otherwise it lists the block name and one "key → value" line per mapping, with the
		/// final newline trimmed.
		/// </summary>
		private void UpdateBlockInsertTooltip(Button? button, string? blockName, string blockType)
		{
			if (button == null) return;

			if (string.IsNullOrWhiteSpace(blockName))
			{
				button.ToolTip = $"Select {blockType.ToLower()}";
				return;
			}

			// Get mappings to build tooltip
			string? repoRoot = string.IsNullOrWhiteSpace(_folderRoot) ? null : GetLocalRepoPathForSelectedRepo();
			if (string.IsNullOrWhiteSpace(repoRoot))
			{
				button.ToolTip = $"{blockName}\n(Repository not selected)";
				return;
			}

			var mappings = PelvoniaConfParser.GetBlockMappings(repoRoot, blockName);
			if (mappings.Count == 0)
			{
				button.ToolTip = $"{blockName}\n(No mappings defined)";
				return;
			}

			// Build tooltip with mappings
			var tooltipParts = new System.Text.StringBuilder();
			tooltipParts.AppendLine(blockName);
			tooltipParts.AppendLine("Mappings:");
			foreach (var kvp in mappings)
			{
				tooltipParts.AppendLine($"  {kvp.Key} → {kvp.Value}");
			}

			button.ToolTip = tooltipParts.ToString().TrimEnd();
		}

		private void BtnInsertIdentificationBlock_Click(object sender, RoutedEventArgs e)
		{
			// The selection is checked again here so that the placeholder or an empty combo
			// produces a status message instead of an insert.
			string? selectedBlock = CmbIdentificationBlock?.SelectedItem?.ToString();
			if (string.IsNullOrWhiteSpace(selectedBlock) || selectedBlock == NoIdentificationBlockOption)
			{
				SetSettingsStatus("Please select an identification block first.", false);
				return;
			}

			// false marks an identification block, and the link block handler passes true.
			InsertBlockFromLibrary(selectedBlock, false);
		}

		private void BtnInsertLinkBlock_Click(object sender, RoutedEventArgs e)
		{
			string? selectedBlock = CmbLinkBlock?.SelectedItem?.ToString();
			if (string.IsNullOrWhiteSpace(selectedBlock) || selectedBlock == NoLinkBlockOption)
			{
				SetSettingsStatus("Please select a link block first.", false);
				return;
			}

			InsertBlockFromLibrary(selectedBlock, true);
		}
	}
}
