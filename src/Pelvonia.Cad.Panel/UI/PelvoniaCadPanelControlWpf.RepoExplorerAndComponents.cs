/*
 * Shows the active repository's local folder in a read-only tree and keeps it current with a file
 * watcher plus a 500 ms debounce timer; both are always stopped before being rebuilt, and the
 * watcher reads the folder from _repoExplorerFolderPath. Buttons in the library grid either add a
 * link block to the active CAD layout or insert a component. Link blocks are matched against
 * mappings in the repository configuration and written through the CAD layer. Components are
 * loaded from the server into _componentsList, and a library drawing is fetched as a base64
 * attachment, written to a temp file and inserted. Login toggles the session, and a repository id
 * kept in settings is checked against the server on restore.
 */
#nullable disable
using Pelvonia.Cad.Panel.Constants;
using Pelvonia.Cad.Panel.Models;
using Pelvonia.Cad.Panel.UI.Tabs;
using Pelvonia.Cad.Panel.Utilities;
using SyroMex;
using SyroMex.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Cursors = System.Windows.Input.Cursors;

namespace Pelvonia.Cad.Panel.UI
{
    public partial class PelvoniaCadPanelControlWpf : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Updates Repo Explorer to show the active repository's local folder (read-only).
        /// Only displays the folder if it exists locally; does not create or check in folders.
        /// </summary>
        private void UpdateRepoExplorerForActiveRepo()
        {
            // The whole body is guarded, so any failure from the lookup, label or tree is logged
            // instead of escaping into the calling UI event.
            try
            {
                // This stays null unless a root folder and a positive repository id are both set;
                // every path that does not return early ends in the cleared state below.
                string? activeRepoPath = null;

                // Get the active repo folder if available
                if (_activeRepoId > 0 && !string.IsNullOrWhiteSpace(_folderRoot))
                {
                    // Exceptions from the path lookup are swallowed here, so the method falls back
                    // to the cleared state with a message instead of reaching the outer log
                    // handler.
                    try
                    {
                        activeRepoPath = GetLocalRepoPathForSelectedRepo();
                        // Both a non-blank path and an existing directory are required; a
                        // configured repository whose folder does not exist locally falls through
                        // to the "not found" message.
                        if (!string.IsNullOrWhiteSpace(activeRepoPath) && System.IO.Directory.Exists(activeRepoPath))
                        {
                            // Repository folder exists locally - show it
                            _repoExplorerFolderPath = activeRepoPath;

                            // Update UI label
                            if (LblRepoExplorerRepoSelectedValue != null)
                            {
                                LblRepoExplorerRepoSelectedValue.Content = activeRepoPath;
                            }

                            // Ensure watcher is stopped before loading new tree
                            StopRepoWatcher();

                            // Load the tree
                            if (TreeRepoExplorer != null)
                            {
                                // The tree is loaded while no watcher is running, so change events
                                // cannot queue a refresh in the middle of the load.
                                TreeRepoExplorer.LoadTree(activeRepoPath);
                            }

                            // Start watching the repository folder
                            StartRepoWatcher();
                            // StartRepoWatcher builds its watcher from _repoExplorerFolderPath, so
                            // that field must be assigned before the call, as it is above;
                            // returning here skips the clearing block.
                            return;
                        }
                    }
                    catch
                    {
                        // If repo path lookup fails, fall through to clear state
                    }
                }

                // No valid repo folder available - show appropriate message
                if (LblRepoExplorerRepoSelectedValue != null)
                {
                    // Messages are chosen in order of precedence: a missing root folder wins over
                    // a missing repository id, and only when both are present is the folder itself
                    // reported missing. For example, a root set with id 0 gives the repository
                    // prompt.
                    if (string.IsNullOrWhiteSpace(_folderRoot))
                    {
                        LblRepoExplorerRepoSelectedValue.Content = "Select root folder in Settings first";
                    }
                    else if (_activeRepoId <= 0)
                    {
                        LblRepoExplorerRepoSelectedValue.Content = "Select a repository in Settings first";
                    }
                    else
                    {
                        LblRepoExplorerRepoSelectedValue.Content = "Active repo folder not found";
                    }
                }

                // Clear the tree and stop watcher
                if (TreeRepoExplorer != null)
                {
                    TreeRepoExplorer.LoadTree(null);
                }

                // Stop watcher when no valid repo
                StopRepoWatcher();
            }
            catch (Exception ex)
            {
                // Wrapping keeps the original exception as the inner exception, so the log entry
                // carries both the context message and the root cause.
                LogError(new Exception("Error updating repo explorer for active repo", ex));
            }
        }

        /// <summary>
        /// Gets the local folder path for the selected repository (read-only, does not check/create)
        /// </summary>
        private string? GetLocalRepoPathForRepoExplorer()
        {
            // Returns only the path last chosen by UpdateRepoExplorerForActiveRepo, checked again
            // against the disk; a folder deleted since then yields null, which callers treat as
            // nothing to show.
            if (!string.IsNullOrWhiteSpace(_repoExplorerFolderPath) && System.IO.Directory.Exists(_repoExplorerFolderPath))
            {
                return _repoExplorerFolderPath;
            }
            return null;
        }

        /// <summary>
        /// Loads the repo explorer tree with the local repository folder
        /// </summary>
        private void LoadRepoExplorerTree()
        {
            // Without the tree control there is nothing to load, which also makes the watcher's
            // debounced refresh a no-op in that case.
            if (TreeRepoExplorer == null) return;

            var localRepoPath = GetLocalRepoPathForRepoExplorer();
            // A blank result and a vanished folder both empty the tree rather than attempting a
            // load.
            if (string.IsNullOrWhiteSpace(localRepoPath) || !System.IO.Directory.Exists(localRepoPath))
            {
                TreeRepoExplorer.LoadTree(null);
                return;
            }

            try
            {
                // Any exception during loading falls back to an empty tree, so a watcher-driven
                // refresh does not throw on the dispatcher.
                TreeRepoExplorer.LoadTree(localRepoPath);
            }
            catch (Exception)
            {
                TreeRepoExplorer.LoadTree(null);
            }
        }

        /// <summary>
        /// The method group RepoStatusAsync is handed to RunSafeAsync, so the refresh is invoked
        /// through that wrapper rather than called directly here.
        /// </summary>
        private async void BtnRepoRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await RunSafeAsync(RepoStatusAsync);
        }

        /// <summary>
        /// Handles clicks bubbling up from buttons inside the library grid; OriginalSource is the
        /// button actually pressed, and clicks from anything else are ignored. Routing depends on
        /// the button's visible caption, so a caption change in XAML changes which branch runs.
        /// </summary>
        private void DgLibraryFiles_ButtonClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not System.Windows.Controls.Button button) return;

            // Get button content - handle TextBlock if XAML uses Style with TextBlock content
            var clickedContent = button.Content?.ToString() ?? "";
            // When the content is a TextBlock, ToString gives the element's type name rather than
            // its text, so the text is read directly.
            if (button.Content is System.Windows.Controls.TextBlock tb)
            {
                clickedContent = tb.Text ?? "";
            }

            // The "Link" path runs synchronously on the UI thread, while "Insert" is started
            // fire-and-forget through RunSafeAsync; both need the button's Tag to be a
            // LibraryFileItem, otherwise nothing happens.
            if (clickedContent == "Link")
            {
                if (button.Tag is LibraryFileItem item)
                {
                    InsertLinkBlockForComponent(item);
                }
            }
            else if (clickedContent == "Insert" && button.Tag is LibraryFileItem insertItem)
                _ = RunSafeAsync(() => InsertLibraryComponentAsync(insertItem.Component));
        }

        /// <summary>
        /// If the active layout already has link block rows, a new block is inserted relative to
        /// the row with the greatest YPosition (ties keep the first returned), and its name
        /// attribute is written as "#" plus the component name. If there are no rows, the block
        /// drawing is inserted interactively and the name must be set by hand. Every early exit
        /// leaves a status message.
        /// </summary>
        private void InsertLinkBlockForComponent(LibraryFileItem item)
        {
            if (item.Component == null || string.IsNullOrWhiteSpace(item.Component.Name))
            {
                AppendLibraryStatus("Component not found.", isError: true);
                return;
            }

            if (_xdataCad == null)
            {
                AppendLibraryStatus("CAD application not available.", isError: true);
                return;
            }

            // Get selected link block from dropdown
            var selectedLinkBlock = CmbLinkBlock?.SelectedItem?.ToString();

            // NoLinkBlockOption is the dropdown's "none" entry, so choosing it is treated the same
            // as having no selection.
            if (string.IsNullOrWhiteSpace(selectedLinkBlock) || selectedLinkBlock == NoLinkBlockOption)
            {
                AppendLibraryStatus("Please select a link block in Settings first.");
                return;
            }

            // Get mapping configuration from pelvonia.conf to know which NameAttributeTag to use
            var localRepoPath = string.IsNullOrWhiteSpace(_folderRoot) ? null : GetLocalRepoPathForSelectedRepo();
            if (string.IsNullOrWhiteSpace(localRepoPath))
            {
                AppendLibraryStatus("No repository selected.");
                return;
            }

            // The configuration is read from the repository folder on every click, so changes to
            // it take effect on the next insertion.
            var config = PelvoniaConfParser.LoadPelvoniaConf(localRepoPath, _isLoggedIn);
            var mappings = config.TargetComponentMappings;
            if (mappings == null || mappings.Count == 0)
            {
                AppendLibraryStatus("No link block mappings found in configuration.");
                return;
            }

            // Block names match case-insensitively; if several mappings share a name, the first in
            // configuration order is used.
            var mapping = mappings.FirstOrDefault(m => string.Equals(m.BlockName, selectedLinkBlock, StringComparison.OrdinalIgnoreCase));
            if (mapping == null)
            {
                AppendLibraryStatus($"Link block '{selectedLinkBlock}' not found in configuration.");
                return;
            }

            // Get active layout
            if (!_xdataCad.GetCurrentActiveLayout(out var layoutName, out var layoutErr))
            {
                AppendLibraryStatus($"Could not get active layout: {layoutErr}", isError: true);
                return;
            }

            // Check for existing link blocks
            if (!_xdataCad.GetLayoutLinkBlocks(layoutName, mappings, out var existingRows, out var existingTags, out var getErr))
            {
                // Failure to read the layout's rows stops before any insertion, so no block is
                // added.
                AppendLibraryStatus($"Could not get link blocks: {getErr}", isError: true);
                return;
            }

            // Determine component name to use
            var componentName = item.Component.Name;

            // Check for existing empty link blocks (use highest Y)
            if (existingRows != null && existingRows.Count > 0)
            {
                // Find highest Y empty link block
                var highestEmptyRow = existingRows.OrderByDescending(r => r.YPosition).First();

                // Get minimum block height
                if (!_xdataCad.GetLinkBlockMinBBoxHeight(layoutName, mappings, out var minHeight, out var heightErr))
                {
                    // A failed height measurement aborts before the insert call, so nothing is
                    // inserted.
                    AppendLibraryStatus($"Could not calculate block height: {heightErr}", isError: true);
                    return;
                }

                // Insert and move block above
                if (!_xdataCad.InsertBlockAndMoveAboveUp(highestEmptyRow.BlockHandle, layoutName, mappings, minHeight, out var newBlockHandle, out var insertErr))
                {
                    // newBlockHandle is only used after a successful insert; on failure the method
                    // stops here.
                    AppendLibraryStatus($"Could not insert link block: {insertErr}", isError: true);
                    return;
                }

                // After insertion, get the layout again to find the newly inserted block by its handle
                // and set its name to #componentName
                if (_xdataCad.GetLayoutLinkBlocks(layoutName, mappings, out var updatedRows, out var updatedTags, out var updateErr) && updatedRows != null)
                {
                    // The re-read rows are searched case-insensitively for the handle returned by
                    // the insert. If the re-read fails, the handle is not found, or the mapping
                    // has no name attribute tag, the name is not written, yet success is still
                    // reported below.
                    var insertedBlock = updatedRows.FirstOrDefault(r => string.Equals(r.BlockHandle, newBlockHandle, StringComparison.OrdinalIgnoreCase));
                    if (insertedBlock != null && !string.IsNullOrWhiteSpace(mapping.NameAttributeTag))
                    {
                        // Set component name with # prefix
                        insertedBlock.Attributes[mapping.NameAttributeTag] = $"#{componentName}";
                        insertedBlock.NotifyAttributeChanged(mapping.NameAttributeTag);

                        // Save changes
                        if (!_xdataCad.SetLayoutLinkBlocks(layoutName, mappings, updatedRows, out var saveErr))
                        {
                            // A save failure is reported without the error flag, because the block
                            // itself is already in the layout. Example message: "Inserted block
                            // but could not set component name: <error>".
                            AppendLibraryStatus($"Inserted block but could not set component name: {saveErr}", isError: false);
                            return;
                        }
                    }
                }

                // This is also reached when the name could not be written for the reasons above,
                // so the message does not confirm that the attribute was set.
                AppendLibraryStatus($"Inserted link block for '{componentName}'.");
                return;
            }

            // No existing link blocks on layout - insert new block from library
            InsertLinkBlockFromLibrary(selectedLinkBlock, componentName, mapping.NameAttributeTag);
        }

        /// <summary>
        /// Looks for "&lt;blockName&gt;.dwg" first under the blocks folder named in the repository
        /// configuration, then through EmbeddedResourceHelper, and inserts the first existing file
        /// interactively.
        /// </summary>
        private void InsertLinkBlockFromLibrary(string blockName, string componentName, string nameAttributeTag)
        {
            if (_xdataCad == null)
            {
                AppendLibraryStatus("CAD application not available.", isError: true);
                return;
            }

            // Find link block file in repository's block folder or embedded resources
            string? blockFilePath = null;

            // First, try to get from repository's block folder
            var localRepoPath = GetLocalRepoPathForSelectedRepo();
            if (!string.IsNullOrWhiteSpace(localRepoPath))
            {
                var blocksPath = GetBlocksPathFromPelvoniaConf(localRepoPath);
                if (!string.IsNullOrWhiteSpace(blocksPath))
                {
                    // Leading slashes are dropped so Path.Combine treats the setting as relative;
                    // a rooted second argument would otherwise discard the repository path.
                    // Example: "/blocks/link" becomes "blocks\link" on Windows, giving
                    // <repo>\blocks\link\<blockName>.dwg.
                    var trimmedRelative = blocksPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                    var candidatePath = Path.Combine(localRepoPath, trimmedRelative, $"{blockName}.dwg");
                    if (System.IO.File.Exists(candidatePath))
                    {
                        blockFilePath = candidatePath;
                    }
                }
            }

            // Fallback to embedded resources if not found in repository
            if (string.IsNullOrWhiteSpace(blockFilePath))
            {
                // The embedded fallback is used both when no repository or blocks path is set and
                // when the file is absent from the repository.
                blockFilePath = EmbeddedResourceHelper.GetEmbeddedBlockPath(blockName);
            }

            // Existence is checked again so that an embedded path pointing at no file is reported
            // as not found rather than passed to the CAD insert.
            if (string.IsNullOrWhiteSpace(blockFilePath) || !System.IO.File.Exists(blockFilePath))
            {
                AppendLibraryStatus($"Block '{blockName}.dwg' not found.", isError: true);
                return;
            }

            // Insert block interactively
            if (!_xdataCad.InsertDrawingFile(blockFilePath, out var insertErr))
            {
                // A false result with an empty error is read as the user cancelling the
                // interactive insertion, and it is reported without the error flag.
                if (!string.IsNullOrWhiteSpace(insertErr))
                {
                    AppendLibraryStatus($"Failed to insert block: {insertErr}", isError: true);
                }
                else
                {
                    AppendLibraryStatus("Block insertion cancelled.");
                }
                return;
            }

            // The component name is not set automatically; ask the user to verify it
            AppendLibraryStatus($"Inserted link block '{blockName}'. Please set component name to '#{componentName}' manually if not set.");
        }

        /// <summary>
        /// Loads components for the active repository and displays them in the DataGrid.
        /// </summary>
        private async Task LoadComponentsAsync()
        {
            // Both a session and a client are needed for the server call; missing either is shown
            // as a plain status, not as an error.
            if (_session == null || _client == null)
            {
                AppendComponentsStatus("Please login first.", isError: false);
                return;
            }

            if (_activeRepoId <= 0)
            {
                AppendComponentsStatus("Please select a repository first.", isError: false);
                return;
            }

            try
            {
                // A null password is sent as an empty string; the list comes back for
                // _activeRepoId only.
                var components = await _client.SearchReadComponentsAsync(_session.Database, _session.Uid, _password ?? "", _activeRepoId, GetNewCancellationToken());

                // Update UI on dispatcher thread
                Dispatcher.Invoke(() =>
                {
                    // The list is rebuilt in place, and the type dropdown and filter run only
                    // after the refill, so both see the complete new set of components.
                    _componentsList.Clear();
                    foreach (var component in components)
                    {
                        _componentsList.Add(component);
                    }

                    // Populate Type dropdown with unique values from repo components
                    PopulateComponentTypesDropdown(components);

                    // Apply current filter/sort
                    ApplyComponentsFilter();
                });
            }
            catch (OperationCanceledException)
            {
                // Cancelled, ignore
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; cancellations are caught by the earlier
                // handler, so they never appear as load failures.
                var errMsg = "Failed to load components: " + ex.Message;
                AppendComponentsStatus(errMsg, isError: true);
            }
        }

        /// <summary>
        /// The button's Tag carries the grid row's component; a missing Tag or another type gives
        /// the title "Unknown". The window is owned by the application's main window and opened
        /// with Show, so it does not block the panel.
        /// </summary>
        private void BtnComponentRowBottomUp_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            var component = button?.Tag as PelvoniaRepositoryComponent;
            
            var componentName = component?.Name ?? "Unknown";

            var analysisWindow = new System.Windows.Window
            {
                Title = $"Bottom Up - {componentName}",
                Width = 400,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = System.Windows.Application.Current?.MainWindow,
                Background = ColorConstants.BackgroundDarkBrush,
                Foreground = ColorConstants.ForegroundLightBrush
            };

            var label = new System.Windows.Controls.TextBlock
            {
                Text = "This is BU analysis.",
                Foreground = ColorConstants.ForegroundLightBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 16
            };

            analysisWindow.Content = label;
            // Show returns at once, so several of these windows can be open at the same time.
            analysisWindow.Show();
        }

        /// <summary>
        /// Built the same way as the bottom-up window, differing only in title and text.
        /// </summary>
        private void BtnComponentRowTopDown_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            var component = button?.Tag as PelvoniaRepositoryComponent;
            var componentName = component?.Name ?? "Unknown";

            var analysisWindow = new System.Windows.Window
            {
                Title = $"Top Down - {componentName}",
                Width = 400,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = System.Windows.Application.Current?.MainWindow,
                Background = ColorConstants.BackgroundDarkBrush,
                Foreground = ColorConstants.ForegroundLightBrush
            };

            var label = new System.Windows.Controls.TextBlock
            {
                Text = "This is TD analysis.",
                Foreground = ColorConstants.ForegroundLightBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 16
            };

            analysisWindow.Content = label;
            analysisWindow.Show();
        }

        /// <summary>
        /// Local rows are ComponentListItem objects, so the name comes from ComponentName rather
        /// than Name; any other Tag gives "Unknown".
        /// </summary>
        private void BtnLocalComponentRowBottomUp_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            var localComponent = button?.Tag as Pelvonia.Cad.Panel.Models.ComponentListItem;
            var componentName = localComponent?.ComponentName ?? "Unknown";

            var analysisWindow = new System.Windows.Window
            {
                Title = $"Bottom Up - {componentName}",
                Width = 400,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = System.Windows.Application.Current?.MainWindow,
                Background = ColorConstants.BackgroundDarkBrush,
                Foreground = ColorConstants.ForegroundLightBrush
            };

            var label = new System.Windows.Controls.TextBlock
            {
                Text = "This is BU analysis for local component.",
                Foreground = ColorConstants.ForegroundLightBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 16
            };

            analysisWindow.Content = label;
            analysisWindow.Show();
        }

        /// <summary>
        /// Same pattern for local rows, with the top-down title.
        /// </summary>
        private void BtnLocalComponentRowTopDown_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            var localComponent = button?.Tag as Pelvonia.Cad.Panel.Models.ComponentListItem;
            var componentName = localComponent?.ComponentName ?? "Unknown";

            var analysisWindow = new System.Windows.Window
            {
                Title = $"Top Down - {componentName}",
                Width = 400,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = System.Windows.Application.Current?.MainWindow,
                Background = ColorConstants.BackgroundDarkBrush,
                Foreground = ColorConstants.ForegroundLightBrush
            };

            var label = new System.Windows.Controls.TextBlock
            {
                Text = "This is TD analysis for local component.",
                Foreground = ColorConstants.ForegroundLightBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 16
            };

            analysisWindow.Content = label;
            analysisWindow.Show();
        }

        /// <summary>
        /// Opens a modeless window titled with the component name, in the same way as the analysis
        /// windows.
        /// </summary>
        private void BtnComponentRowHistory_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.Controls.Button;
            var component = button?.Tag as PelvoniaRepositoryComponent;
            
            var componentName = component?.Name ?? "Unknown";

            var historyWindow = new System.Windows.Window
            {
                Title = $"History - {componentName}",
                Width = 400,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = System.Windows.Application.Current?.MainWindow,
                Background = ColorConstants.BackgroundDarkBrush,
                Foreground = ColorConstants.ForegroundLightBrush
            };

            var label = new System.Windows.Controls.TextBlock
            {
                Text = "This is component history.",
                Foreground = ColorConstants.ForegroundLightBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 16
            };

            historyWindow.Content = label;
            historyWindow.Show();
        }

        /// <summary>
        /// Routes remote-grid button clicks by caption: "↑" goes to bottom-up, "↓" to top-down and
        /// "H" to history, and any other caption is ignored. The pressed button is passed on as
        /// sender, since the handlers read the row's component from its Tag.
        /// </summary>
        private void DgRemoteComponentList_ButtonClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not System.Windows.Controls.Button button) return;

            // Get button content - handle TextBlock if XAML uses Style with TextBlock content
            var clickedContent = button.Content?.ToString() ?? "";
            if (button.Content is System.Windows.Controls.TextBlock tb)
            {
                clickedContent = tb.Text ?? "";
            }

            if (clickedContent == "↑")
            {
                BtnComponentRowBottomUp_Click(button, e);
            }
            else if (clickedContent == "↓")
            {
                BtnComponentRowTopDown_Click(button, e);
            }
            else if (clickedContent == "H")
            {
                BtnComponentRowHistory_Click(button, e);
            }
        }

        /// <summary>
        /// Uses the same caption routing as the remote grid, but for local rows; "&gt;" and "⇨"
        /// both go to BtnComponentListGoTo_Click.
        /// </summary>
        private void DgLocalComponentList_ButtonClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not System.Windows.Controls.Button button) return;

            // Get button content - handle TextBlock if XAML uses Style with TextBlock content
            var clickedContent = button.Content?.ToString() ?? "";
            if (button.Content is System.Windows.Controls.TextBlock tb)
            {
                clickedContent = tb.Text ?? "";
            }

            if (clickedContent == "↑")
            {
                BtnLocalComponentRowBottomUp_Click(button, e);
            }
            else if (clickedContent == "↓")
            {
                BtnLocalComponentRowTopDown_Click(button, e);
            }
            else if (clickedContent == ">" || clickedContent == "⇨")
            {
                BtnComponentListGoTo_Click(button, e);
            }
        }

        /// <summary>
        /// Downloads the file's first attachment, writes it to the temp folder, inserts it through
        /// InsertDrawingFile and deletes the copy; only FileAttachment[0] is used, even when more
        /// ids exist.
        /// </summary>
        private async Task InsertLibraryDrawingAsync(PelvoniaRepositoryFile file)
        {
            if (_session == null || _client == null)
            {
                AppendLibraryStatus("Please login first.", false, true);
                return;
            }

            if (file == null || file.FileAttachment == null || file.FileAttachment.Count == 0)
            {
                AppendLibraryStatus("File attachment not found.", isError: true);
                return;
            }

            try
            {
                // The busy indicator is disposed when the try block exits, which covers the early
                // return and any exception.
                using var busy = StartBusy("Downloading and inserting drawing...");

                var attachmentId = file.FileAttachment[0];
                // ConfigureAwait(true) resumes on the captured context, so the status updates and
                // the CAD insertion below run there.
                var attachments = await _client.GetAttachmentsAsync(_session.Database, _session.Uid, _password ?? "", new List<int> { attachmentId }, GetNewCancellationToken()).ConfigureAwait(true);
                var attachment = attachments.FirstOrDefault();

                // Datas holds the file content as base64; a blank value is treated as missing
                // data.
                if (attachment == null || string.IsNullOrWhiteSpace(attachment.Datas))
                {
                    AppendLibraryStatus("File data not found.", isError: true);
                    return;
                }

                // Malformed base64 makes FromBase64String throw a FormatException, which the catch
                // below reports as an error.
                var bytes = Convert.FromBase64String(attachment.Datas);
                var tempPath = Path.GetTempPath();
                // GetFileName strips any directory part of the server name, so the file lands
                // directly in the temp folder; a null name or one ending in a separator falls back
                // to "drawing.dwg". Example: "a/b/part.dwg" becomes "part.dwg".
                var localFileName = Path.GetFileName(file.Name ?? "drawing.dwg");
                if (string.IsNullOrWhiteSpace(localFileName))
                {
                    localFileName = "drawing.dwg";
                }
                // The file id keeps equally named files apart. Example: id 42 with "part.dwg"
                // gives pelvonia_lib_42_part.dwg in the temp folder.
                var filePath = Path.Combine(tempPath, $"pelvonia_lib_{file.Id}_{localFileName}");

                // WriteAllBytes replaces any existing file with the same name.
                File.WriteAllBytes(filePath, bytes);

                var ok = InsertDrawingFile(filePath);

                // The temp copy is removed after the insert whether it succeeded or failed.
                File.Delete(filePath);

                if (!ok)
                {
                    AppendLibraryStatus("Failed to insert drawing. This feature requires CAD runtime.", isError: true);
                    return;
                }

                AppendLibraryStatus($"Inserted '{file.Name}' successfully.");
            }
            catch (Exception ex)
            {
                AppendLibraryStatus("Error: " + ex.Message, isError: true);
            }
        }

        /// <summary>
        /// Starts watching the selected repository folder for changes.
        /// When files are added/removed/changed, the tree is automatically refreshed.
        /// </summary>
        private void StartRepoWatcher()
        {
            // Stopping first disposes any previous watcher and timer, so repeated calls do not
            // leave two watchers raising events.
            StopRepoWatcher();

            // The path comes from _repoExplorerFolderPath, so the watcher follows whichever folder
            // the explorer last showed.
            var localRepoPath = GetLocalRepoPathForRepoExplorer();
            if (string.IsNullOrWhiteSpace(localRepoPath) || !System.IO.Directory.Exists(localRepoPath))
            {
                return;
            }

            try
            {
                // The whole subtree is watched; the filter covers creating, deleting and renaming
                // files and folders, plus changes in size and last-write time.
                _repoWatcher = new System.IO.FileSystemWatcher(localRepoPath)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = System.IO.NotifyFilters.FileName
                        | System.IO.NotifyFilters.DirectoryName
                        | System.IO.NotifyFilters.Size
                        | System.IO.NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };

                // The timer debounces bursts of events: each event restarts it, and the tree
                // reloads once 500 ms pass with no further events. For example, a save that
                // touches three files within 100 ms causes a single reload.
                _refreshTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };
                // The timer stops itself on each tick, so it fires once per burst. The pending
                // flag is cleared before the reload, so events arriving during the reload schedule
                // another one. A DispatcherTimer ticks on its dispatcher's thread.
                _refreshTimer.Tick += (s, e) =>
                {
                    ((System.Windows.Threading.DispatcherTimer)s!).Stop();
                    if (_treeRefreshPending)
                    {
                        _treeRefreshPending = false;
                        Dispatcher.Invoke(() => LoadRepoExplorerTree());
                    }
                };

                // Watcher events arrive on background threads; every kind is funnelled into
                // OnRepoFileChanged with the affected path.
                _repoWatcher.Created += (s, e) => OnRepoFileChanged(e.FullPath);
                _repoWatcher.Deleted += (s, e) => OnRepoFileChanged(e.FullPath);
                _repoWatcher.Changed += (s, e) => OnRepoFileChanged(e.FullPath);
                // A rename reports both the old and new paths, so renaming to or from an ignored
                // name (one starting with "~" or ".") still triggers a refresh through the other
                // name.
                _repoWatcher.Renamed += (s, e) =>
                {
                    OnRepoFileChanged(e.OldFullPath);
                    OnRepoFileChanged(e.FullPath);
                };
            }
            catch (Exception ex)
            {
                LogError(new Exception("Failed to start repository watcher", ex));
            }
        }

        /// <summary>
        /// Stops watching the repository folder.
        /// </summary>
        private void StopRepoWatcher()
        {
            try
            {
                if (_repoWatcher != null)
                {
                    // Events are turned off before disposing, and the field is cleared so later
                    // calls see no watcher.
                    _repoWatcher.EnableRaisingEvents = false;
                    _repoWatcher.Dispose();
                    _repoWatcher = null;
                }

                if (_refreshTimer != null)
                {
                    _refreshTimer.Stop();
                    // Clearing the field also stops OnRepoFileChanged from restarting the timer,
                    // because that method reads _refreshTimer.
                    _refreshTimer = null;
                }

                // Any pending refresh is dropped, so a stopped watcher cannot cause a later
                // reload.
                _treeRefreshPending = false;
            }
            catch (Exception ex)
            {
                LogError(new Exception("Error stopping repository watcher", ex));
            }
        }

        /// <summary>
        /// Handles file system changes by marking tree for refresh.
        /// </summary>
        private void OnRepoFileChanged(string filePath)
        {
            // Only the last path segment is tested, so files inside a dot-folder still count.
            // Example: "<repo>\.git\index" gives "index" and triggers a refresh, while
            // "~$part.dwg" or ".tmp" is ignored.
            var fileName = System.IO.Path.GetFileName(filePath);
            if (string.IsNullOrWhiteSpace(fileName) || fileName.StartsWith("~", StringComparison.Ordinal) || fileName.StartsWith(".", StringComparison.Ordinal))
            {
                return;
            }

            _treeRefreshPending = true;

            // The field is copied to a local, so if StopRepoWatcher clears it between the check
            // and the use, no null dereference occurs.
            var refreshTimer = _refreshTimer;
            if (refreshTimer != null)
            {
                // Stop followed by Start restarts the full 500 ms interval, and this is what
                // delays the reload until events stop.
                refreshTimer.Stop();
                refreshTimer.Start();
            }
        }

        /// <summary>
        /// Returns false after showing a message for each failure case: no CAD API, no active
        /// document, or a failed insert. Callers only act on the returned value.
        /// </summary>
        private bool InsertDrawingFile(string filePath)
        {
            if (_xdataCad == null)
            {
                ShowInfo("CAD API not available.", isError: true);
                return false;
            }

            if (!_xdataCad.HasActiveDocument)
            {
                ShowInfo("No active document.", isError: true);
                return false;
            }

            if (!_xdataCad.InsertDrawingFile(filePath, out var insertErr))
            {
                ShowInfo("Insert failed: " + insertErr, isError: true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The same button toggles the session. When logged in, it logs out and ignores the fields.
        /// Otherwise all four fields must be non-blank, and a blank field silently does nothing.
        /// The password is not trimmed.
        /// </summary>
        private async void BtnLogin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var urlRaw = (TxtUrl?.Text ?? "").Trim();
            var db = (TxtDb?.Text ?? "").Trim();
            var user = (TxtUser?.Text ?? "").Trim();
            var pass = TxtPass?.Password ?? "";

            if (_isLoggedIn)
            {
                await LogoutAsync();
                return;
            }

            if (string.IsNullOrWhiteSpace(urlRaw) || string.IsNullOrWhiteSpace(db) ||
                string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
                return;

            try
            {
                await LoginAsync(urlRaw, db, user, pass);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Checks the stored repository id against the server and restores the names, the combo
        /// selection, the repo tab and the explorer from it. A missing repository clears the stored
        /// selection; any other error is only shown.
        /// </summary>
        private async Task TryRestoreActiveRepoFromSettingsAsync()
        {
            if (_session == null || _client == null) return;

            if (_activeRepoId <= 0)
            {
                // Ensure tab reflects "no selection" even if repos were just loaded.
                UpdateRepoTabForSelection();
                // The explorer is refreshed even with no repository, so it shows the matching
                // prompt instead of stale content.
                UpdateRepoExplorerForActiveRepo();
                return;
            }

            try
            {
                var repo = await _client.GetRepositoryByIdAsync(
                    _session.Database,
                    _session.Uid,
                    _password ?? "",
                    _activeRepoId,
                    GetNewCancellationToken()).ConfigureAwait(true);

                // An absent repository or one with a non-positive id becomes a
                // KeyNotFoundException, so it reaches the clearing branch below rather than the
                // generic error handler.
                if (repo == null || repo.Id <= 0)
                    throw new KeyNotFoundException("Stored repository not found.");

                _activeRepoId = repo.Id;
                // The display name prefers the full name, then the short name, then "Repo <id>",
                // for example "Repo 7" when both names are null.
                _activeRepoDisplay = repo.RepositoryFullName ?? repo.RepoName ?? $"Repo {repo.Id}";

                _activeRepoName = repo.RepoName?.Trim();
                _activeRepoSubcodeName = null;
                // Prefer subcode display name from many2one: [id, "display name"]
                if (repo.SubcodeId != null && repo.SubcodeId.Length >= 2)
                {
                    // Index 1 holds the display name; fewer than two elements or a blank name
                    // leave the subcode name null.
                    var subName = repo.SubcodeId[1]?.ToString();
                    if (!string.IsNullOrWhiteSpace(subName))
                        _activeRepoSubcodeName = subName.Trim();
                }

                // Select matching repo in the shared combo.
                var repoCombo = SettingsTabControl?.RepoSelectComboBox;
                // Items are matched by Id, so the stored selection attaches to whichever object in
                // the combo's list has that id; if none matches, the combo's selection is left as
                // it was.
                if (repoCombo != null && repoCombo.ItemsSource is System.Collections.IEnumerable repos)
                {
                    foreach (PelvoniaRepository r in repos)
                    {
                        if (r.Id == _activeRepoId)
                        {
                            repoCombo.SelectedItem = r;
                            break;
                        }
                    }
                }

                // Settings are saved before the dependent refreshes, persisting the restored id
                // along with the display and subcode names.
                SaveSettingsAfterChange();

                UpdateRepoTabForSelection();
                UpdateRepoExplorerForActiveRepo();
                RefreshStaticXDataKeys();
            }
            catch (KeyNotFoundException)
            {
                // Stored settings can point at a deleted repository; clear the selection.
                ClearActiveRepoSelectionAndPersist();
                // The tab and explorer are updated after the selection is cleared, so both show
                // the no-repository state.
                UpdateRepoTabForSelection();
                UpdateRepoExplorerForActiveRepo();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }
    }
}
