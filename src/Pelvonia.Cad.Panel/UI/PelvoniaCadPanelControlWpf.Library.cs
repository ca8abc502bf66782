/*
 * Handles the panel's library features: inserting DWG blocks into the drawing, defining block
 * attribute mappings stored in the repository's pelvonia.conf, committing repository changes with
 * git, and browsing the library components of a chosen repository. Block insertion takes a file
 * from the repository's configured blocks folder first and an embedded default second. Defining a
 * block starts with picking a block in the drawing, builds one mapping row per attribute tag, then
 * rewrites the [dwg] section of pelvonia.conf and reloads the block settings. The library view
 * fetches repositories into a combo box and loads the selected repository's components into
 * _libraryComponents. FilterLibraryFiles then rebuilds the grid from that cache whenever a filter
 * changes, while _selectedBlockName, _blockAttributeTags and _mappingRows carry state between the
 * block-definition handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SyroMex;
using SyroMex.Models;

namespace Pelvonia.Cad.Panel.UI
{
    public partial class PelvoniaCadPanelControlWpf
    {
        /// <summary>
        /// Looks for {blockName}.dwg first in the folder named by dwg_blocks_path under the
        /// selected repository, then among the embedded defaults. allowMultiple switches to the
        /// multi-insert call, which reports an empty error message as a cancellation. Every
        /// outcome, failures included, is reported through SetSettingsStatus.
        /// </summary>
        private void InsertBlockFromLibrary(string blockName, bool allowMultiple = false)
        {
            if (_xdataCad == null)
            {
                SetSettingsStatus("CAD application not available.", isError: false);
                return;
            }

            string blockPath = null;
            bool isEmbedded = false;

            // No repository lookup happens when _folderRoot is blank, so only the embedded
            // fallback can be used.
            string localRepoPath = string.IsNullOrWhiteSpace(_folderRoot) ? null : GetLocalRepoPathForSelectedRepo();
            if (!string.IsNullOrWhiteSpace(localRepoPath))
            {
                string blocksPath = GetBlocksPathFromPelvoniaConf(localRepoPath);
                if (!string.IsNullOrWhiteSpace(blocksPath))
                {
                    // Leading slashes are stripped because Path.Combine discards earlier parts
                    // when a later part is rooted. For example, dwg_blocks_path = /blocks/dwg
                    // becomes blocks\dwg on Windows, which gives <repo>\blocks\dwg\Pump.dwg for
                    // blockName Pump.
                    string normalizedBlocksPath = blocksPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                    string repoBlockPath = Path.Combine(localRepoPath, normalizedBlocksPath, $"{blockName}.dwg");
                    if (File.Exists(repoBlockPath))
                    {
                        blockPath = repoBlockPath;
                    }
                }
            }

            // Reached when there is no repository, no configured path, or no file at that path.
            // The embedded block then becomes the source and is flagged so the status message
            // names it.
            if (string.IsNullOrWhiteSpace(blockPath))
            {
                blockPath = Pelvonia.Cad.Panel.Utilities.EmbeddedResourceHelper.GetEmbeddedBlockPath(blockName);
                if (!string.IsNullOrWhiteSpace(blockPath))
                {
                    isEmbedded = true;
                }
            }

            // The embedded path is checked on disk as well, so a non-empty path that does not
            // exist also ends here.
            if (string.IsNullOrWhiteSpace(blockPath) || !File.Exists(blockPath))
            {
                string attemptedPath = !string.IsNullOrWhiteSpace(localRepoPath) ? $"Repository: {localRepoPath}" : "No repository selected";
                SetSettingsStatus($"Block '{blockName}.dwg' not found.\n{attemptedPath}\nNo embedded fallback available.", isError: false);
                return;
            }

            string sourceInfo = isEmbedded ? " (using embedded default)" : "";

            // For multi-insert, false with an empty message counts as the user cancelling rather
            // than as a failure.
            if (allowMultiple)
            {
                if (!_xdataCad.InsertDrawingFileMultiple(blockPath, out string errorMessage))
                {
                    if (string.IsNullOrWhiteSpace(errorMessage))
                    {
                        SetSettingsStatus($"Block insertion cancelled: {blockName}", isError: false);
                    }
                    else
                    {
                        SetSettingsStatus($"Failed to insert block: {errorMessage}", isError: false);
                    }
                }
                else
                {
                    SetSettingsStatus($"Finished inserting block: {blockName}{sourceInfo}", isError: false);
                }
                return;
            }

            if (!_xdataCad.InsertDrawingFile(blockPath, out string message))
            {
                SetSettingsStatus($"Failed to insert block: {message}", isError: false);
            }
            else
            {
                SetSettingsStatus($"Inserted block: {blockName}{sourceInfo}", isError: false);
            }
        }

        /// <summary>
        /// Scans the repository's config lines for dwg_blocks_path inside the [general] section,
        /// skipping blank lines and # comments; section names and the key are compared
        /// case-insensitively. Returns the first matching value, or null when the config is empty,
        /// the key is absent or parsing throws.
        /// </summary>
        private string GetBlocksPathFromPelvoniaConf(string repoPath)
        {
            var configLines = Utilities.PelvoniaConfigProvider.GetConfigLines(repoPath, _isLoggedIn);
            if (configLines.Length == 0) return null;

            try
            {
                bool inGeneralSection = false;
                foreach (var line in configLines)
                {
                    var trimmed = line.Trim();
                    if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#")) continue;

                    if (trimmed.Equals("[general]", System.StringComparison.OrdinalIgnoreCase))
                    {
                        inGeneralSection = true;
                        continue;
                    }

                    // Any other bracketed line ends [general], so a dwg_blocks_path placed under
                    // another section is ignored.
                    if (trimmed.StartsWith("["))
                    {
                        inGeneralSection = false;
                        continue;
                    }

                    if (inGeneralSection)
                    {
                        int eqIdx = trimmed.IndexOf('=');
                        // eqIdx > 0 skips lines with no '=' and lines with an empty key such as
                        // =value. For dwg_blocks_path = /blocks, the key and value are trimmed to
                        // dwg_blocks_path and /blocks.
                        if (eqIdx > 0)
                        {
                            string key = trimmed.Substring(0, eqIdx).Trim();
                            string val = trimmed.Substring(eqIdx + 1).Trim();
                            if (key.Equals("dwg_blocks_path", System.StringComparison.OrdinalIgnoreCase))
                            {
                                return val;
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Lets the user pick a block in the drawing and reads its attribute tags. If the tags are
        /// non-empty and unique, it builds the mapping rows and enables saving. A CAD host and a
        /// selected repository are required first.
        /// </summary>
        private void BtnSelectBlockFromDrawing_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_xdataCad == null)
            {
                ShowBlockError("CAD application not available.");
                return;
            }

            if (_activeRepoId <= 0 || string.IsNullOrWhiteSpace(_folderRoot))
            {
                ShowBlockError("Please select a repository first.");
                return;
            }

            // The panel's window is hidden so the drawing can be clicked. The finally block shows
            // it again on every exit path, including early returns and exceptions.
            var parentWindow = System.Windows.Window.GetWindow(this);
            parentWindow?.Hide();

            try
            {
                if (!_xdataCad.SelectBlockFromDrawing(out string blockName, out string message))
                {
                    // A message of exactly "cancelled" is treated as a user abort and produces no
                    // error text.
                    if (message != "cancelled")
                    {
                        ShowBlockError("Failed to select block: " + message);
                    }
                    return;
                }

                _selectedBlockName = blockName;
                if (TxtSelectedBlockName != null)
                {
                    TxtSelectedBlockName.Text = blockName;
                }

                if (!_xdataCad.GetBlockDefinitionAttributes(blockName, out List<string> attributeTags, out message))
                {
                    ShowBlockError("Failed to get block attributes: " + message);
                    return;
                }

                // The returned list itself is kept, so the Clear below empties the same list the
                // CAD call produced.
                _blockAttributeTags = attributeTags;

                // Tags are compared case-insensitively, so a block with both NAME and name is
                // rejected. Its name and tags are then reset so nothing can be saved from it.
                var duplicateTags = attributeTags.GroupBy(t => t, System.StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                if (duplicateTags.Count > 0)
                {
                    ShowBlockError("Block has duplicate attribute tags: " + string.Join(", ", duplicateTags) + ". Each attribute tag must be unique.");
                    _blockAttributeTags.Clear();
                    _selectedBlockName = "";
                    if (TxtSelectedBlockName != null)
                    {
                        TxtSelectedBlockName.Text = "(Invalid block - duplicate tags)";
                    }
                    return;
                }

                // A block without attributes has nothing to map, so the selected name is cleared,
                // which makes the save handler refuse it.
                if (_blockAttributeTags.Count == 0)
                {
                    ShowBlockError("Selected block has no attribute definitions.");
                    _selectedBlockName = "";
                    if (TxtSelectedBlockName != null)
                    {
                        TxtSelectedBlockName.Text = "(No attributes found)";
                    }
                    return;
                }

                HideBlockError();
                BuildAttributeMappingUI();

                if (BlockTypePanel != null)
                {
                    BlockTypePanel.Visibility = System.Windows.Visibility.Visible;
                }

                if (BtnSaveBlockDefinition != null)
                {
                    BtnSaveBlockDefinition.IsEnabled = true;
                }
            }
            finally
            {
                parentWindow?.Show();
            }
        }

        /// <summary>
        /// Rebuilds one mapping row per attribute tag, offering the config attributes and mandatory
        /// set of the chosen block type: identification when its radio button is checked, otherwise
        /// link. Both the visual children and _mappingRows are cleared first so rows from an
        /// earlier block or type do not linger.
        /// </summary>
        private void BuildAttributeMappingUI()
        {
            if (AttributeMappingsPanel == null) return;

            AttributeMappingsPanel.Children.Clear();
            _mappingRows.Clear();

            bool isIdentification = RbIdentificationBlock?.IsChecked == true;
            // The attribute list is copied, so the rows get a list separate from the field, and
            // all rows of one build share that copy.
            var configAttributes = isIdentification
                ? new List<string>(_identificationBlockConfigAttributes)
                : new List<string>(_linkBlockConfigAttributes);
            var mandatoryAttrs = isIdentification ? _identificationBlockMandatoryAttributes : _linkBlockMandatoryAttributes;

            System.Windows.Style comboStyle = null;
            // A missing or failing style lookup leaves comboStyle null, which is passed on to the
            // rows as is.
            try
            {
                comboStyle = TryFindResource("ComboBoxStyle") as System.Windows.Style;
            }
            catch { }

            foreach (var tag in _blockAttributeTags)
            {
                // Every row receives the shared _mappingRows list, which grows as this loop
                // proceeds.
                var mappingRow = new AttributeMappingRowControl(tag, configAttributes, _mappingRows, mandatoryAttrs, comboStyle);
                _mappingRows.Add(mappingRow);
                AttributeMappingsPanel.Children.Add(mappingRow.Container);
            }

            // Dropdowns are initialized in a second pass so that, by then, _mappingRows holds
            // every row of the block.
            foreach (var mappingRow in _mappingRows)
            {
                mappingRow.InitializeDropdown();
            }
        }

        /// <summary>
        /// Switching between identification and link blocks rebuilds the rows with the other type's
        /// attribute lists. With no block's tags loaded, there is nothing to rebuild.
        /// </summary>
        private void BlockTypeRadioButton_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_blockAttributeTags.Count > 0)
            {
                BuildAttributeMappingUI();
            }
        }

        /// <summary>
        /// Validates the current mapping and writes it under [dwg] in the selected repository's
        /// pelvonia.conf. It requires a selected block, a resolvable repository path, at least one
        /// mapped row and every mandatory attribute of the chosen type.
        /// </summary>
        private void BtnSaveBlockDefinition_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_selectedBlockName))
            {
                ShowBlockError("Please select a block first.");
                return;
            }

            string repoPath = GetLocalRepoPathForSelectedRepo();
            if (string.IsNullOrWhiteSpace(repoPath))
            {
                ShowBlockError("Repository path not found.");
                return;
            }

            var configMappings = new List<(string configAttr, string blockTag)>();
            foreach (var mappingRow in _mappingRows)
            {
                string configAttr = mappingRow.GetSelectedConfigAttribute();
                // Rows left empty or set to "(none)" are not written.
                if (!string.IsNullOrWhiteSpace(configAttr) && configAttr != "(none)")
                {
                    configMappings.Add((configAttr, mappingRow.BlockTag));
                }
            }

            if (configMappings.Count == 0)
            {
                ShowBlockError("Please map at least one attribute.");
                return;
            }

            bool isIdentification = RbIdentificationBlock?.IsChecked == true;
            var mandatoryAttrs = isIdentification ? _identificationBlockMandatoryAttributes : _linkBlockMandatoryAttributes;
            // Mandatory attributes are matched case-insensitively. For example, with mandatory A
            // and B and only a mapped, B is reported missing.
            var mappedConfigAttrs = configMappings.Select(m => m.configAttr).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            var missingMandatory = mandatoryAttrs.Where(attr => !mappedConfigAttrs.Contains(attr)).ToList();

            if (missingMandatory.Count > 0)
            {
                string missingStr = string.Join(", ", missingMandatory);
                ShowBlockError($"Missing mandatory attribute(s): {missingStr}");
                return;
            }

            string blockType = isIdentification ? "component_identification_block" : "component_link_block";

            // On success the block settings are reloaded before the form is cleared. A write
            // failure leaves the form filled so the user can retry.
            try
            {
                SaveBlockToPelvoniaConf(repoPath, blockType, configMappings);
                SetSettingsStatus($"Block '{_selectedBlockName}' saved to pelvonia.conf", isError: false);
                LoadBlockSettingsForRepository();
                ClearNewBlockForm();
            }
            catch (System.Exception ex)
            {
                ShowBlockError($"Failed to save: {ex.Message}");
            }
        }

        /// <summary>
        /// Rewrites pelvonia.conf with the selected block's entry. Any earlier entry of the same
        /// name in [dwg] is removed, then a multi-line entry is placed at the end of [dwg], or a
        /// new [dwg] section is appended when none exists. The whole list is written back at the
        /// end.
        /// </summary>
        private void SaveBlockToPelvoniaConf(string repoPath, string blockType, List<(string configAttr, string blockTag)> mappings)
        {
            List<string> lines = Utilities.PelvoniaConfigProvider.ReadExistingConfigLines(repoPath);

            RemoveExistingBlock(lines, "[dwg]", _selectedBlockName);

            List<string> newBlockLines = new List<string>();
            // With two mappings the entry reads Pump = [component_link_block], [ then attrA=TAG1,
            // then attrB=TAG2 then ], each mapping line indented by four spaces. Only the last
            // mapping line has no trailing comma.
            newBlockLines.Add($"{_selectedBlockName} = [{blockType}], [");

            for (int i = 0; i < mappings.Count; i++)
            {
                var mapping = mappings[i];
                string comma = i < mappings.Count - 1 ? "," : "";
                newBlockLines.Add($"    {mapping.configAttr}={mapping.blockTag}{comma}");
            }

            newBlockLines.Add("]");

            int dwgSectionIndex = -1;
            // Finds the first [dwg] header, compared trimmed and case-insensitively.
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim().Equals("[dwg]", StringComparison.OrdinalIgnoreCase))
                {
                    dwgSectionIndex = i;
                    break;
                }
            }

            if (dwgSectionIndex >= 0)
            {
                int insertIndex = dwgSectionIndex + 1;

                // A section header is a bracketed line without '=', so entry lines like Pump =
                // [type], [ and the closing ] line stay inside the section. insertIndex ends just
                // past the last line of [dwg], trailing blank lines included.
                for (int i = dwgSectionIndex + 1; i < lines.Count; i++)
                {
                    string trimmed = lines[i].Trim();
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]") && !trimmed.Contains("="))
                    {
                        break;
                    }
                    insertIndex = i + 1;
                }

                // A blank separator is added when the line before the insertion point has text.
                // Example: [dwg], A = x, blank, [general] gives insertIndex 3; index 2 is already
                // blank, so nothing is added here.
                if (insertIndex > 0 && insertIndex <= lines.Count && !string.IsNullOrWhiteSpace(lines[insertIndex - 1]))
                {
                    lines.Insert(insertIndex, "");
                    insertIndex++;
                }

                for (int i = 0; i < newBlockLines.Count; i++)
                {
                    lines.Insert(insertIndex + i, newBlockLines[i]);
                }

                // Continuing that example, the entry fills index 3 onward and [general] follows
                // it, so a blank line is inserted between them. At the end of the file, a trailing
                // blank line is appended instead.
                int afterBlockIndex = insertIndex + newBlockLines.Count;
                if (afterBlockIndex < lines.Count && !string.IsNullOrWhiteSpace(lines[afterBlockIndex]))
                {
                    lines.Insert(afterBlockIndex, "");
                }
                else if (afterBlockIndex >= lines.Count)
                {
                    lines.Add("");
                }
            }
            else
            {
                // Without a [dwg] section, the new section goes at the end of the file, separated
                // from preceding text by one blank line.
                if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines.Last()))
                {
                    lines.Add("");
                }
                lines.Add("[dwg]");
                foreach (var line in newBlockLines)
                {
                    lines.Add(line);
                }
                lines.Add("");
            }

            Utilities.PelvoniaConfigProvider.WriteConfigLines(repoPath, lines);
        }

        /// <summary>
        /// Deletes the first entry whose key equals blockName, case-insensitively, within the given
        /// section only. Other sections are left alone, and nothing happens when the section is
        /// missing.
        /// </summary>
        private void RemoveExistingBlock(List<string> lines, string sectionName, string blockName)
        {
            int sectionIndex = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim().Equals(sectionName, StringComparison.OrdinalIgnoreCase))
                {
                    sectionIndex = i;
                    break;
                }
            }

            if (sectionIndex < 0) return;

            // The section runs up to the next header, or to the end of the list when none follows.
            int nextSectionIndex = lines.Count;
            for (int i = sectionIndex + 1; i < lines.Count; i++)
            {
                string trimmed = lines[i].Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]") && !trimmed.Contains("="))
                {
                    nextSectionIndex = i;
                    break;
                }
            }

            for (int i = sectionIndex + 1; i < nextSectionIndex; i++)
            {
                string trimmed = lines[i].Trim();
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#")) continue;

                int eqIndex = trimmed.IndexOf('=');
                if (eqIndex <= 0) continue;

                string key = trimmed.Substring(0, eqIndex).Trim();
                if (key.Equals(blockName, StringComparison.OrdinalIgnoreCase))
                {
                    int startRemove = i;
                    int endRemove = i;

                    string value = trimmed.Substring(eqIndex + 1).Trim();
                    // A value that opens with [ and does not close on the same line is multi-line,
                    // so removal extends to the first line that is just ]. If no such line appears
                    // before the next header, everything to the end of the section is removed.
                    if (value.StartsWith("[") && !value.EndsWith("]"))
                    {
                        for (int j = i + 1; j < nextSectionIndex; j++)
                        {
                            endRemove = j;
                            if (lines[j].Trim() == "]")
                            {
                                break;
                            }
                        }
                    }

                    // Removing from the end backwards keeps the indexes still to be removed valid.
                    for (int j = endRemove; j >= startRemove; j--)
                    {
                        lines.RemoveAt(j);
                    }

                    // One blank line after the removed entry is dropped too, so repeated saves do
                    // not pile up blank separators.
                    if (startRemove < lines.Count && string.IsNullOrWhiteSpace(lines[startRemove]))
                    {
                        lines.RemoveAt(startRemove);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Resets all block-definition state and controls to the empty form: no block, no rows, a
        /// gray hint text, the type panel collapsed and saving disabled.
        /// </summary>
        private void ClearNewBlockForm()
        {
            _selectedBlockName = "";
            _blockAttributeTags.Clear();
            _mappingRows.Clear();

            if (TxtSelectedBlockName != null)
            {
                TxtSelectedBlockName.Text = "(No block selected)";
            }

            if (AttributeMappingsPanel != null)
            {
                AttributeMappingsPanel.Children.Clear();
                AttributeMappingsPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Select a block to see attribute mappings",
                    Foreground = System.Windows.Media.Brushes.Gray,
                    FontStyle = System.Windows.FontStyles.Italic
                });
            }

            if (BlockTypePanel != null)
            {
                BlockTypePanel.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (BtnSaveBlockDefinition != null)
            {
                BtnSaveBlockDefinition.IsEnabled = false;
            }

            HideBlockError();
        }

        /// <summary>
        /// Shows the message in the block error text; does nothing when that control is not
        /// available.
        /// </summary>
        private void ShowBlockError(string message)
        {
            if (TxtBlockError != null)
            {
                TxtBlockError.Text = message;
                TxtBlockError.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void HideBlockError()
        {
            if (TxtBlockError != null)
            {
                TxtBlockError.Text = "";
                TxtBlockError.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the gray placeholder when the box is empty or already holds the placeholder text.
        /// It also sets the flag that CommitWithMessageAsync checks to reject that text as a
        /// message.
        /// </summary>
        private void SetCommitMessagePlaceholder()
        {
            if (TxtCommitMessage == null) return;

            if (string.IsNullOrWhiteSpace(TxtCommitMessage.Text) || TxtCommitMessage.Text == CommitMessagePlaceholder)
            {
                TxtCommitMessage.Text = CommitMessagePlaceholder;
                TxtCommitMessage.Foreground = Pelvonia.Cad.Panel.Constants.ColorConstants.ForegroundDisabledBrush;
                _isCommitMessagePlaceholder = true;
            }
        }

        /// <summary>
        /// Only clears text that the flag marks as placeholder, so typed text is never removed
        /// here.
        /// </summary>
        private void ClearCommitMessagePlaceholder()
        {
            if (TxtCommitMessage == null) return;

            if (_isCommitMessagePlaceholder)
            {
                TxtCommitMessage.Text = "";
                TxtCommitMessage.Foreground = Pelvonia.Cad.Panel.Constants.ColorConstants.ForegroundLightBrush;
                _isCommitMessagePlaceholder = false;
            }
        }

        /// <summary>
        /// Stages all changes with git add -A, commits them with the entered message, then
        /// refreshes the head display, push button and status. A missing message is reported in a
        /// message box. A missing repository selection, an uncloned repository or a git failure is
        /// thrown as InvalidOperationException to the caller, and ConfigureAwait(true) keeps
        /// continuations on the calling thread for the control updates.
        /// </summary>
        private async System.Threading.Tasks.Task CommitWithMessageAsync()
        {
            string commitMessage = TxtCommitMessage?.Text?.Trim() ?? "";

            // The flag check rejects the placeholder text even though that text is non-empty.
            if (_isCommitMessagePlaceholder || string.IsNullOrWhiteSpace(commitMessage))
            {
                System.Windows.MessageBox.Show(
                    "Enter commit message before commit",
                    "pelvonia.cad",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            if (GetSelectedRepoId() <= 0)
                throw new System.InvalidOperationException("Select Active Repo in Settings first.");

            string localRoot = GetLocalRepoPathForSelectedRepo();
            if (!Pelvonia.Cad.Panel.Git.GitRunner.IsGitRepo(localRoot))
                throw new System.InvalidOperationException("Clone the repository first.");

            await EnsureGitIdentitySetAsync().ConfigureAwait(true);
            AppendRepoStatus("Commit: " + localRoot);
            // Lock files older than five minutes are removed before starting; errors during that
            // removal are swallowed.
            RemoveStaleGitIndexLock(localRoot);

            using (StartBusy("Committing (git add/commit)..."))
            {
                var addResult = await Pelvonia.Cad.Panel.Git.GitRunner.RunAsync(localRoot, "add -A", GetNewCancellationToken()).ConfigureAwait(true);
                if (!addResult.Success)
                {
                    string error = (addResult.StdErr ?? addResult.StdOut).Trim();
                    // A lock-related failure gets a second chance: a lock older than five minutes
                    // is deleted and add runs once more. A younger or already vanished lock is
                    // reported as another git process being active.
                    if (error.Contains("index.lock") || error.Contains("Another git process"))
                    {
                        string lockPath = System.IO.Path.Combine(localRoot, ".git", "index.lock");
                        if (System.IO.File.Exists(lockPath) && (System.DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(lockPath)).TotalMinutes > 5)
                        {
                            try
                            {
                                System.IO.File.Delete(lockPath);
                                AppendRepoStatus("Removed stale index.lock, retrying...");
                                addResult = await Pelvonia.Cad.Panel.Git.GitRunner.RunAsync(localRoot, "add -A", GetNewCancellationToken()).ConfigureAwait(true);
                                if (!addResult.Success)
                                    throw new System.InvalidOperationException("git add failed after removing lock: " + (addResult.StdErr ?? addResult.StdOut).Trim() + "\n\nAnother git process may be running. Close any Git GUI tools, editors, or terminals and try again.");
                            }
                            catch (System.Exception unlockEx) when (unlockEx is System.IO.IOException or System.UnauthorizedAccessException)
                            {
                                // Only I/O and permission errors from deleting the lock are
                                // wrapped here. The InvalidOperationException from a failed retry
                                // passes this filter unchanged.
                                throw new System.InvalidOperationException($"git add failed: {error}\n\nCould not remove index.lock file: {unlockEx.Message}\n\nPlease manually delete:\n{lockPath}");
                            }
                        }
                        else
                        {
                            throw new System.InvalidOperationException("git add failed: " + error + "\n\nAnother git process may be running. Close any Git GUI tools, editors, or terminals and try again.");
                        }
                    }
                    else
                    {
                        throw new System.InvalidOperationException("git add failed: " + error);
                    }
                }

                // Escapes the message for a double-quoted command-line argument: each quote gets a
                // backslash and the backslashes before it are doubled. For example, say "hi"
                // becomes say \"hi\" and a\"b becomes a\\\"b.
                string escaped = System.Text.RegularExpressions.Regex.Replace(commitMessage, @"(\\*)""", @"$1$1\""");
                // Trailing backslashes are doubled too, so a message ending in dir\ becomes dir\\
                // and does not escape the closing quote.
                escaped = System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)$", "$1$1");
                var commitResult = await Pelvonia.Cad.Panel.Git.GitRunner.RunAsync(localRoot, "commit -m \"" + escaped + "\"", GetNewCancellationToken()).ConfigureAwait(true);
                if (!commitResult.Success)
                {
                    string error = (commitResult.StdErr ?? commitResult.StdOut).Trim();
                    // "nothing to commit" in the error text is not a failure. The commit text box
                    // is reset and the method returns without the head and status refresh.
                    if (error.IndexOf("nothing to commit", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        AppendRepoStatus("Commit: nothing to commit.");
                        if (TxtCommitMessage != null)
                        {
                            TxtCommitMessage.Text = "";
                            SetCommitMessagePlaceholder();
                        }
                        return;
                    }
                    throw new System.InvalidOperationException("git commit failed: " + error);
                }
            }

            AppendRepoStatus("Commit done.");
            if (TxtCommitMessage != null)
            {
                TxtCommitMessage.Text = "";
                SetCommitMessagePlaceholder();
            }
            UpdateRepoHeadDisplay();
            UpdatePushButtonText(0);
            await RepoStatusAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Deletes .git/index.lock when its last write is more than five minutes old. A younger
        /// lock is kept, and any error is ignored.
        /// </summary>
        private static void RemoveStaleGitIndexLock(string repoPath)
        {
            try
            {
                var lockPath = System.IO.Path.Combine(repoPath, ".git", "index.lock");
                if (System.IO.File.Exists(lockPath))
                {
                    var lockInfo = new System.IO.FileInfo(lockPath);
                    var lockAge = System.DateTime.UtcNow - lockInfo.LastWriteTimeUtc;
                    if (lockAge.TotalMinutes > 5)
                    {
                        System.IO.File.Delete(lockPath);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills the library repository combo box from the server, but only while the box is still
        /// empty. It reselects the saved _libraryRepoId if it is in the list and shows the
        /// placeholder only while nothing is selected.
        /// </summary>
        private async System.Threading.Tasks.Task LoadLibraryRepositoriesIntoComboBoxAsync()
        {
            if (_session == null || _client == null) return;

            var repoComboBox = LibraryTabControl?.RepoComboBox;
            if (repoComboBox == null) return;

            if (repoComboBox.Items.Count > 0) return;

            try
            {
                var repositories = (await _client.GetRepositoriesAsync(
                    _session.Database,
                    _session.Uid,
                    _password ?? "", false, GetNewCancellationToken()).ConfigureAwait(true)) ?? new List<PelvoniaRepository>();

                _availableLibraryRepos = repositories?.ToList() ?? new List<PelvoniaRepository>();

                // ItemsSource is cleared first because WPF does not allow changing Items while
                // ItemsSource is set.
                repoComboBox.ItemsSource = null;
                repoComboBox.Items.Clear();

                foreach (var repo in _availableLibraryRepos)
                {
                    repoComboBox.Items.Add(repo);
                }
                // SelectedValuePath Id makes SelectedValue the repository Id, which
                // OnLibraryRepoSelectionChangedAsync reads.
                repoComboBox.DisplayMemberPath = "RepositoryFullName";
                repoComboBox.SelectedValuePath = "Id";

                if (_libraryRepoId > 0)
                {
                    var selectedItemRepo = repoComboBox.Items
                        .Cast<PelvoniaRepository>()
                        .FirstOrDefault(repo => repo.Id == _libraryRepoId);

                    if (selectedItemRepo != null)
                    {
                        repoComboBox.SelectedItem = selectedItemRepo;
                    }
                }

                var placeholder = LibraryTabControl?.RepoPlaceholder;
                if (placeholder != null)
                    placeholder.Visibility = repoComboBox.SelectedItem == null
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;
            }
            catch (System.Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Saves the newly chosen library repository and loads its components. A selection without
        /// a positive int value clears the saved repository instead.
        /// </summary>
        private async System.Threading.Tasks.Task OnLibraryRepoSelectionChangedAsync()
        {
            var repoComboBox = LibraryTabControl?.RepoComboBox;

            var placeholder = LibraryTabControl?.RepoPlaceholder;
            if (placeholder != null)
                placeholder.Visibility = repoComboBox?.SelectedItem == null
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;

            int selectedRepoId;

            if (repoComboBox?.SelectedValue is int directValue && directValue > 0)
            {
                selectedRepoId = directValue;
            }
            else
            {
                _libraryRepoId = 0;
                _libraryRepoDisplay = "";
                SaveSettingsAfterChange();
                return;
            }

            // If the selected item is not a PelvoniaRepository, the list is fetched again and
            // searched by Id. Exceptions from that fetch are not caught here.
            var selectedItem = repoComboBox.SelectedItem as PelvoniaRepository;

            if (selectedItem == null && selectedRepoId > 0)
            {
                if (_session != null && _client != null)
                {
                    var repositories = await _client.GetRepositoriesAsync(
                        _session.Database,
                        _session.Uid,
                        _password ?? "", false, GetNewCancellationToken()).ConfigureAwait(true);

                    selectedItem = repositories?.FirstOrDefault(r => r.Id == selectedRepoId);
                }
            }

            // An Id with no matching repository is treated like no selection.
            if (selectedItem == null)
            {
                _libraryRepoId = 0;
                _libraryRepoDisplay = "";
                SaveSettingsAfterChange();
                return;
            }

            _libraryRepoId = selectedItem.Id;
            // The display name falls back from RepositoryFullName to RepoName to the Id, so Id 7
            // with neither name gives Repo 7.
            _libraryRepoDisplay = selectedItem.RepositoryFullName ?? selectedItem.RepoName ?? $"Repo {selectedItem.Id}";
            SaveSettingsAfterChange();

            await LoadLibraryComponentsAsync();
        }

        /// <summary>
        /// Loads the components of _libraryRepoId into _libraryComponents, sorted
        /// case-insensitively by name. It then rebuilds the type list and the grid from them, and
        /// errors go to ShowError.
        /// </summary>
        private async System.Threading.Tasks.Task LoadLibraryComponentsAsync()
        {
            if (_session == null || _client == null || _libraryRepoId <= 0) return;

            try
            {
                using (StartBusy("Loading components..."))
                {
                    var comps = await _client.SearchReadComponentsAsync(
                        _session.Database,
                        _session.Uid,
                        _password ?? "", _libraryRepoId, GetNewCancellationToken()).ConfigureAwait(true);

                    _libraryComponents = comps.OrderBy(c => c.Name, System.StringComparer.OrdinalIgnoreCase).ToList();

                    PopulateLibraryTypesDropdown(_libraryComponents);
                    FilterLibraryFiles();
                }
            }
            catch (System.Exception ex)
            {
                ShowError(ex);
            }
        }

        private void PopulateLibraryTypesDropdown(IReadOnlyList<PelvoniaRepositoryComponent> components)
        {
            PopulateTypesDropdown(CmbLibraryType, components);
        }

        /// <summary>
        /// The checkbox helper runs first, so filtering uses the check states as it leaves them.
        /// </summary>
        private void LibraryFilterCheckBox_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            EnsureAtLeastOneCheckboxChecked(sender, ChkLibraryActive, ChkLibraryInactive);
            FilterLibraryFiles();
        }

        private void LibraryTypeFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            FilterLibraryFiles();
        }

        /// <summary>
        /// Rebuilds the grid from the cached _libraryComponents without a server call. A component
        /// is kept when its active state is checked, its trimmed type equals the selected type
        /// ignoring case (not checked for All), and its name contains the filter text ignoring
        /// case. For example, the filter val keeps Gate Valve.
        /// </summary>
        private void FilterLibraryFiles()
        {
            if (DgLibraryFiles == null || _libraryComponents == null) return;

            bool showActive = ChkLibraryActive?.IsChecked == true;
            bool showInactive = ChkLibraryInactive?.IsChecked == true;
            string filterText = (TxtLibraryFilter?.Text ?? "").Trim().ToLowerInvariant();
            string selectedType = null;

            // Only ComboBoxItem entries with string content are read; anything else leaves the
            // type filter off.
            if (CmbLibraryType?.SelectedItem is System.Windows.Controls.ComboBoxItem typeItem)
            {
                string content = typeItem.Content as string;
                if (content != null && content != "All")
                    selectedType = content;
            }

            var filteredItems = new System.Collections.Generic.List<Pelvonia.Cad.Panel.Models.LibraryFileItem>();

            foreach (var comp in _libraryComponents)
            {
                if (comp.Active && !showActive) continue;
                if (!comp.Active && !showInactive) continue;

                if (!string.IsNullOrWhiteSpace(selectedType))
                {
                    string compType = (comp.ComponentType ?? "").Trim();
                    if (!string.Equals(compType, selectedType, System.StringComparison.OrdinalIgnoreCase)) continue;
                }

                string name = (comp.Name ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(filterText) && !name.ToLowerInvariant().Contains(filterText)) continue;

                filteredItems.Add(new Pelvonia.Cad.Panel.Models.LibraryFileItem
                {
                    DisplayName = name,
                    Component = comp
                });
            }

            // A new list is assigned each time, so the grid shows the freshly filtered set.
            DgLibraryFiles.ItemsSource = filteredItems;
        }
    }
}
