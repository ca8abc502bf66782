/*
 * Shared helpers for the WPF panel control, plus the XData tab setup and actions.
 * Expression-bodied properties fetch controls from the tab user controls each time they are read.
 * Generic helpers handle DataGrid filtering and event wiring, async actions with an optional
 * Yes/No prompt, a busy cursor, and timestamped per-tab status boxes. Errors go to the XData
 * status box and to a daily log file. The XData part builds the component data model, loads its
 * static keys from the selected repository's pelvonia.conf, and connects the CAD bridge. Its
 * button handlers then read, turn into MText, select or clear "pelvonia.cad" XData on CAD
 * entities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using Pelvonia.Cad.Panel.Models;
using Pelvonia.Cad.Panel.Constants;
using Pelvonia.Cad.Panel.CadConnectors;
using Pelvonia.Cad.Panel.Utilities;
using Pelvonia.Cad.Panel.UI.Tabs;

namespace Pelvonia.Cad.Panel.UI
{
    public partial class PelvoniaCadPanelControlWpf
    {
        // Block Settings panel controls
        private System.Windows.Controls.ComboBox? CmbLinkBlock => SettingsTabControl?.LinkBlockComboBox;
        /// <summary>
        /// Each read goes through SettingsTabControl again, so these return null until that tab
        /// control exists; callers must null-check them.
        /// </summary>
        private System.Windows.Controls.Button? BtnInsertIdentificationBlock => SettingsTabControl?.InsertIdentificationBlockButton;
        private System.Windows.Controls.Button? BtnInsertLinkBlock => SettingsTabControl?.InsertLinkBlockButton;
        private System.Windows.Controls.RadioButton? RbIdentificationBlock => SettingsTabControl?.IdentificationBlockRadioButton;
        private System.Windows.Controls.StackPanel? BlockTypePanel => SettingsTabControl?.BlockTypePanelControl;
        private System.Windows.Controls.TextBlock? TxtSelectedBlockName => SettingsTabControl?.SelectedBlockNameText;
        private System.Windows.Controls.TextBlock? TxtBlockError => SettingsTabControl?.BlockErrorText;
        private System.Windows.Controls.StackPanel? AttributeMappingsPanel => SettingsTabControl?.AttributeMappingsPanelControl;
        private System.Windows.Controls.Button? BtnSaveBlockDefinition => SettingsTabControl?.SaveBlockDefinitionButton;

        // Components tab UI helpers
        private System.Windows.Controls.RichTextBox RtbComponentsStatus => RepositoryComponentsTabControl?.StatusRichTextBox!;
        /// <summary>
        /// Like RtbComponentsStatus above, these resolve through RepositoryComponentsTabControl at
        /// every access and yield null while it is null.
        /// </summary>
        private System.Windows.Controls.TextBlock? LblComponentsRepoName => RepositoryComponentsTabControl?.RepoNameLabel;

        // Component List tab specific
        private System.Windows.Controls.TextBlock TbComponentListCount => LocalComponentListTabControl?.ComponentListCountText!;
        /// <summary>
        /// The trailing ! only silences nullable warnings; when LocalComponentListTabControl is
        /// null these non-nullable properties still return null at runtime.
        /// </summary>
        private System.Windows.Controls.DataGrid DgLocalComponentList => LocalComponentListTabControl?.LocalComponentListGrid!;
        private System.Windows.Controls.RichTextBox RtbComponentListStatus => LocalComponentListTabControl?.StatusRichTextBox!;
        private System.Windows.Controls.TextBox? TxtLocalComponentFilter => LocalComponentListTabControl?.FilterTextBox;
        private System.Windows.Controls.CheckBox? ChkConsolidateComponents => LocalComponentListTabControl?.ConsolidateCheckBox;

        // Library tab status label
        private System.Windows.Controls.RichTextBox RtbLibraryStatus => LibraryTabControl?.StatusRichTextBox!;

        // Library tab UI helpers
        private System.Windows.Controls.DataGrid DgLibraryFiles => LibraryTabControl?.FilesGrid!;
        /// <summary>
        /// The same ?. and ! pattern applies to the Library tab: a null LibraryTabControl makes
        /// each of these null despite the declared type.
        /// </summary>
        private System.Windows.Controls.TextBlock TbLibraryRepoPlaceholder => LibraryTabControl?.RepoPlaceholder!;
        private System.Windows.Controls.TextBox TxtLibraryFilter => LibraryTabControl?.FilterTextBox!;
        private System.Windows.Controls.CheckBox ChkLibraryActive => LibraryTabControl?.ActiveCheckBox!;
        private System.Windows.Controls.CheckBox ChkLibraryInactive => LibraryTabControl?.InactiveCheckBox!;
        private System.Windows.Controls.ComboBox CmbLibraryType => LibraryTabControl?.TypeComboBox!;

        // File Repository tab status label
        private System.Windows.Controls.RichTextBox RtbFileRepoStatus => FileRepositoryTabControl?.StatusRichTextBox!;

        // File Repository tab UI helpers
        private System.Windows.Controls.Label? LblRepoExplorerRepoSelectedValue => FileRepositoryTabControl?.RepoSelectedValueLabel;
        /// <summary>
        /// TreeRepoExplorer is a FileTreeView taken from FileRepositoryTabControl, and it is null
        /// when that tab control is absent.
        /// </summary>
        private FileTreeView TreeRepoExplorer => FileRepositoryTabControl?.TreeView!;

        // Layout Manager
        private LayoutManagerControl LayoutManager => LayoutsTabControl?.LayoutManager!;

        /// <summary>
        /// Filters the grid's default collection view with a case-insensitive substring match. The
        /// filter text is read once per call, so this must run again whenever the filter box
        /// changes.
        /// </summary>
        private static void ApplyDataGridTextFilter<T>(
            System.Windows.Controls.DataGrid dataGrid,
            System.Windows.Controls.TextBox filterTextBox,
            Func<T, string> getSearchableText) where T : class
        {
            // With no ItemsSource there is no view to filter, so the call does nothing; a null
            // dataGrid is handled the same way by the ?. check.
            if (dataGrid?.ItemsSource == null)
                return;

            // GetDefaultView returns the view shared by every binding to this source collection,
            // so the filter also affects anything else bound to the same collection.
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
            if (view == null)
                return;

            // The text is trimmed and lowercased once here: typing " Pump " gives "pump", which
            // then matches a row whose searchable text is "Main PUMP A".
            var filterText = (filterTextBox?.Text ?? string.Empty).Trim().ToLowerInvariant();

            // Empty or whitespace-only text removes the filter entirely, so every row shows again.
            if (string.IsNullOrEmpty(filterText))
            {
                view.Filter = null;
                return;
            }

            view.Filter = item =>
            {
                // Items of any other type than T are hidden while a filter is active.
                if (item is not T row)
                    return false;

                // A null from the selector counts as empty text, which matches no non-empty
                // filter.
                var searchable = getSearchableText(row) ?? string.Empty;
                return searchable.ToLowerInvariant().Contains(filterText);
            };
        }

        /// <summary>
        /// Helper method to setup DataGrid with automatic single-click editing and auto-enter edit mode.
        /// </summary>
        /// <param name="dataGrid">The DataGrid to configure</param>
        /// <param name="singleClickToEdit">Optional mouse handler for single-click editing</param>
        /// <param name="previewKeyDown">Optional key handler for keyboard shortcuts</param>
        /// <param name="beginningEdit">Optional handler for beginning edit event</param>
        /// <param name="cellEditEnding">Optional handler for cell edit ending event</param>
        /// <param name="buttonClick">Optional handler for button clicks</param>
        private void SetupDataGridForEditing(
            System.Windows.Controls.DataGrid dataGrid,
            System.Windows.Input.MouseButtonEventHandler singleClickToEdit = null,
            System.Windows.Input.KeyEventHandler previewKeyDown = null,
            System.EventHandler<System.Windows.Controls.DataGridBeginningEditEventArgs> beginningEdit = null,
            System.EventHandler<System.Windows.Controls.DataGridCellEditEndingEventArgs> cellEditEnding = null,
            System.Windows.RoutedEventHandler buttonClick = null)
        {
            // Each handler is attached with +=, so calling this twice on the same grid attaches
            // every given handler twice.
            if (dataGrid == null)
                return;

            // Add single-click editing handler if provided
            if (singleClickToEdit != null)
            {
                dataGrid.PreviewMouseLeftButtonDown += singleClickToEdit;
            }

            // Add keyboard handler if provided
            if (previewKeyDown != null)
            {
                dataGrid.PreviewKeyDown += previewKeyDown;
            }

            // Add beginning edit handler if provided
            if (beginningEdit != null)
            {
                dataGrid.BeginningEdit += beginningEdit;
            }

            // Add cell edit ending handler if provided
            if (cellEditEnding != null)
            {
                dataGrid.CellEditEnding += cellEditEnding;
            }

            // Add button click handler if provided
            if (buttonClick != null)
            {
                // Registered as a routed-event handler, this receives Click events that bubble up
                // from any button inside the grid's cells, not only a single named button.
                dataGrid.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, buttonClick);
            }
        }

        /// <summary>
        /// Runs a UI action and reports its result on an optional Label. It asks for confirmation
        /// first when both warning strings are non-blank, shows "Success" if the action set no text
        /// of its own, and shows "Error" plus an XData status line if it throws.
        /// </summary>
        private async Task RunSafeAsync(Func<Task> action, System.Windows.Controls.Label statusLabel = null, string warningTitle = null, string warningMessage = null)
        {
            // Clear status
            if (statusLabel != null)
            {
                // The label is cleared before the action runs; the later emptiness check relies on
                // this to tell whether the action wrote its own status.
                statusLabel.Content = "";
            }

            // Show warning confirmation if specified
            if (!string.IsNullOrWhiteSpace(warningTitle) && !string.IsNullOrWhiteSpace(warningMessage))
            {
                // The prompt appears only when both title and message are non-blank; if either is
                // blank the action runs without asking.
                var warningResult = System.Windows.MessageBox.Show(
                    warningMessage,
                    warningTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Any answer other than Yes skips the action; the label stays cleared, and neither
                // Success nor Error is shown.
                if (warningResult != MessageBoxResult.Yes)
                    return; // User cancelled
            }

            try
            {
                // ConfigureAwait(true) resumes on the captured UI context, so the label updates
                // after the await run on the dispatcher thread.
                await action().ConfigureAwait(true);

                // Mark success if no status was set
                if (statusLabel != null)
                {
                    // Only a label still empty or blank after the action gets "Success", so a
                    // message the action set itself is kept.
                    if (string.IsNullOrWhiteSpace(statusLabel.Content?.ToString() ?? ""))
                    {
                        statusLabel.Content = "Success";
                        statusLabel.Foreground = ColorConstants.StatusSuccessBrush;
                    }
                }
            }
            catch (Exception ex)
            {
                if (statusLabel != null)
                {
                    statusLabel.Content = "Error";
                    statusLabel.Foreground = ColorConstants.StatusErrorBrush;
                }
                // ShowError writes to the XData status box and treats cancellation and timeouts
                // specially, whatever tab started the action.
                ShowError(ex);
            }
        }

        /// <summary>
        /// Works like RunSafeAsync without a status label, and sends any exception to ShowRepoError
        /// instead of ShowError.
        /// </summary>
        private async Task RunSafeAsyncForRepo(Func<Task> action, string warningTitle = null, string warningMessage = null)
        {
            // Show warning confirmation if specified
            if (!string.IsNullOrWhiteSpace(warningTitle) && !string.IsNullOrWhiteSpace(warningMessage))
            {
                var warningResult = System.Windows.MessageBox.Show(
                    warningMessage,
                    warningTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (warningResult != MessageBoxResult.Yes)
                    return; // User cancelled
            }

            try
            {
                await action().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ShowRepoError(ex);
            }
        }

        /// <summary>
        /// Shows the wait cursor and disables MainGrid until the returned object is disposed; the
        /// caller must dispose it, even when the work fails, or the panel stays disabled.
        /// </summary>
        private IDisposable StartBusy(string status)
        {
            // Set busy cursor
            var oldCursor = System.Windows.Input.Mouse.OverrideCursor;
            // Saving the previous override cursor first lets the cleanup put back whatever cursor
            // was active before, not simply clear the override.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            // Disable main content to prevent user interaction
            MainGrid.IsEnabled = false;

            // The cleanup lambda re-enables MainGrid and restores the saved cursor.
            return new DelegateDisposable(() =>
            {
                MainGrid.IsEnabled = true;
                System.Windows.Input.Mouse.OverrideCursor = oldCursor;
            });
        }

        #region Status Management Methods

        /// <summary>
        /// Gets the RichTextBox for the specified tab target.
        /// </summary>
        private System.Windows.Controls.RichTextBox? GetStatusRichTextBox(StatusTarget target)
        {
            // Any target without a case here maps to null, and every status helper below then
            // returns without doing anything.
            return target switch
            {
                StatusTarget.XData => RtbXDataStatus,
                StatusTarget.Settings => RtbSettingsStatus,
                StatusTarget.Components => RtbComponentsStatus,
                StatusTarget.ComponentList => RtbComponentListStatus,
                StatusTarget.Library => RtbLibraryStatus,
                StatusTarget.FileRepo => RtbFileRepoStatus,
                _ => null
            };
        }

        /// <summary>
        /// Appends a status line to the status box of the given tab.
        /// </summary>
        private void AppendStatus(StatusTarget target, string text, bool isError = false, bool isWarning = false)
        {
            // Appending adds a newest-first line and keeps earlier messages, unlike SetStatus.
            var rtb = GetStatusRichTextBox(target);
            AppendRichTextBoxStatus(rtb, text, isError, isWarning);
        }

        /// <summary>
        /// Sets the status of the given tab (single message, clears previous).
        /// </summary>
        private void SetStatus(StatusTarget target, string text, bool isError = false)
        {
            // Replaces all earlier lines in that tab's box with one timestamped message.
            var rtb = GetStatusRichTextBox(target);
            SetRichTextBoxStatus(rtb, text, isError);
        }

        /// <summary>
        /// Clears the status of the given tab.
        /// </summary>
        private void ClearStatus(StatusTarget target)
        {
            // Clearing an unknown or absent target is a no-op, because the RichTextBox helpers
            // return on null.
            var rtb = GetStatusRichTextBox(target);
            ClearRichTextBoxStatus(rtb);
        }

        // Convenience methods
        private void AppendXDataStatus(string text, bool isError = false, bool isWarning = false)
            => AppendStatus(StatusTarget.XData, text, isError, isWarning);

        /// <summary>
        /// These wrappers only fix the StatusTarget; the Settings target is the one with Set and
        /// Clear variants here.
        /// </summary>
        private void AppendSettingsStatus(string text, bool isError = false, bool isWarning = false)
            => AppendStatus(StatusTarget.Settings, text, isError, isWarning);

        private void SetSettingsStatus(string text, bool isError = false)
            => SetStatus(StatusTarget.Settings, text, isError);

        private void ClearSettingsStatus()
            => ClearStatus(StatusTarget.Settings);

        private void AppendComponentsStatus(string text, bool isError = false, bool isWarning = false)
            => AppendStatus(StatusTarget.Components, text, isError, isWarning);

        private void AppendComponentListStatus(string text, bool isError = false, bool isWarning = false)
            => AppendStatus(StatusTarget.ComponentList, text, isError, isWarning);

        private void AppendLibraryStatus(string text, bool isError = false, bool isWarning = false)
            => AppendStatus(StatusTarget.Library, text, isError, isWarning);

        /// <summary>
        /// Sets a single message in a RichTextBox status field (clears previous messages).
        /// </summary>
        private void SetRichTextBoxStatus(System.Windows.Controls.RichTextBox? rtb, string text, bool isError = false)
        {
            // Unlike the append helper, this writes directly without a Dispatcher check, so it
            // must be called on the UI thread.
            if (rtb == null)
                return;

            // Zero page padding plus a page width taken from the control makes the text wrap
            // inside the visible box instead of at the document's default page width.
            rtb.Document.PagePadding = new Thickness(0);

            // ActualWidth is 0 before the first layout pass, so the width is left alone then; once
            // laid out, a 300-pixel box gets a 280-pixel page.
            if (rtb.ActualWidth > 0)
            {
                rtb.Document.PageWidth = rtb.ActualWidth - 20;
            }

            // This stamp has minute precision, while appended lines carry seconds as well.
            var dateStamp = DateTime.Now.ToString("yy-MM-dd HH:mm");
            var messageText = $"[{dateStamp}] {text}";

            rtb.Document.Blocks.Clear();
            var run = new Run(messageText);
            // Only errors are colored; normal messages keep the box's default foreground.
            if (isError)
            {
                run.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            var paragraph = new Paragraph(run);
            paragraph.Margin = new Thickness(0);
            rtb.Document.Blocks.Add(paragraph);
        }

        /// <summary>
        /// Adds a timestamped line at the top of the box, so the newest message always comes first.
        /// It can be called from any thread.
        /// </summary>
        private void AppendRichTextBoxStatus(System.Windows.Controls.RichTextBox? rtb, string text, bool isError = false, bool isWarning = false)
        {
            if (rtb == null)
                return;

            // Off the UI thread, the call re-enters itself through a synchronous
            // Dispatcher.Invoke, so the caller waits until the line has been added.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => AppendRichTextBoxStatus(rtb, text, isError, isWarning)));
                return;
            }

            rtb.Document.PagePadding = new Thickness(0);

            if (rtb.ActualWidth > 0)
            {
                rtb.Document.PageWidth = rtb.ActualWidth - 20;
            }

            // A new RichTextBox document holds one empty paragraph; removing it keeps a blank line
            // from sitting under the first real message.
            if (rtb.Document.Blocks.Count == 1)
            {
                var firstBlock = rtb.Document.Blocks.FirstBlock as Paragraph;
                if (firstBlock != null && firstBlock.Inlines.Count == 0)
                {
                    rtb.Document.Blocks.Clear();
                }
            }

            // Format timestamp as yy-MM-dd HH:mm:ss
            var timestamp = DateTime.Now.ToString("yy-MM-dd HH:mm:ss");
            var messageText = $"[{timestamp}] {text}";

            var run = new Run(messageText);
            // Error takes precedence over warning: red for isError, orange only for warnings that
            // are not errors.
            if (isError)
            {
                run.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            else if (isWarning)
            {
                run.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
            }
            var paragraph = new Paragraph(run);
            paragraph.Margin = new Thickness(0);

            // Inserting before the current first block produces reverse chronological order; Add
            // is used only when the document is empty.
            if (rtb.Document.Blocks.FirstBlock != null)
            {
                rtb.Document.Blocks.InsertBefore(rtb.Document.Blocks.FirstBlock, paragraph);
            }
            else
            {
                rtb.Document.Blocks.Add(paragraph);
            }

            // Scrolling to the top keeps the newly inserted line, which is first, in view.
            rtb.ScrollToHome();
        }

        /// <summary>
        /// Removes every line and resets the padding so later messages start flush at the top.
        /// </summary>
        private void ClearRichTextBoxStatus(System.Windows.Controls.RichTextBox? rtb)
        {
            if (rtb == null)
                return;

            rtb.Document.Blocks.Clear();
            rtb.Document.PagePadding = new Thickness(0);
        }
        #endregion

        /// <summary>
        /// All info messages go to the XData status box, whichever tab the caller belongs to; a
        /// null text becomes an empty line.
        /// </summary>
        private void ShowInfo(string text, bool isError = false)
        {
            AppendXDataStatus(text ?? "", isError);
        }

        /// <summary>
        /// Reports an exception in the XData status box. Cancellations that are not timeouts appear
        /// as a plain "Canceled." and are not logged.
        /// </summary>
        private void ShowError(Exception ex)
        {
            // Check if this is a user cancellation
            if (ex is OperationCanceledException)
            {
                // OperationCanceledException also covers TaskCanceledException, so canceled tasks
                // take this branch too.
                var opMessage = ex.Message ?? "";
                // Check if message contains timeout-related keywords
                if (opMessage.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    opMessage.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A cancellation whose message mentions "timeout" or "timed out" (for example
                    // "The operation has timed out.") counts as a real error and is logged.
                    AppendXDataStatus("Error: Request timed out. Please try again.", isError: true);
                    // Log the exception
                    LogError(ex);
                    return;
                }
                AppendXDataStatus("Canceled.", isError: false);
                return;
            }
            // Show error message
            AppendXDataStatus($"Error: {ex.Message ?? "Unknown error"}", isError: true);
            // Log the exception
            LogError(ex);
        }

        /// <summary>
        /// Logs exception details to a log file in the log directory.
        /// </summary>
        private static void LogError(Exception ex)
        {
            // Each entry is the message line, an optional inner-exception line, the stack trace,
            // and an 80-dash separator, appended to today's file.
            try
            {
                var logPath = GetLogPath();
                var logDir = Path.GetDirectoryName(logPath);

                // Ensure log directory exists
                if (!string.IsNullOrWhiteSpace(logDir) && !Directory.Exists(logDir))
                {
                    // The directory is created on demand, so the first error of a run can still be
                    // logged on a fresh install.
                    Directory.CreateDirectory(logDir);
                }

                var timestamp = DateTime.Now.ToString("yy-MM-dd HH:mm");
                var logEntry = $"[{timestamp}] ERROR: {ex.Message}";

                if (ex.InnerException != null)
                {
                    logEntry += $"\n  Inner Exception: {ex.InnerException.Message}";
                }

                logEntry += $"\n  Stack Trace: {ex.StackTrace}";
                logEntry += $"\n{new string('-', 80)}\n";

                // AppendAllText creates the file if needed, so each day's file builds up entries
                // from every error that day.
                File.AppendAllText(logPath, logEntry);
            }
            catch
            {
                // Silently fail if logging fails to avoid infinite loops
            }
        }

        /// <summary>
        /// Gets the path to the daily log file.
        /// </summary>
        private static string GetLogPath()
        {
            // One file per calendar day: the local date in yyyy-MM-dd form is part of the file
            // name, so logging rolls over at midnight.
            var logDir = PathConstants.GetLogDirectory();
            var logFileName = $"pelvonia_cad_{DateTime.Now:yyyy-MM-dd}.log";
            return Path.Combine(logDir, logFileName);
        }

        /// <summary>
        /// Attaches event handlers each time it runs, so it must be called only once per control.
        /// The model is created before the keys load, so the loaded keys can be passed into it.
        /// </summary>
        private void InitializeXDataTable()
        {
            // Initialize component data model
            _componentDataModel = new ComponentDataModel();

            // Load static XData keys from pelvonia.conf
            LoadStaticXDataKeysFromPelvoniaConf();

            // Set DataGrid data context and wire up events if it exists
            if (DgComponentInfo != null)
            {
                // Both grids share the same ComponentDataModel as DataContext, so edits in one
                // appear through the other's bindings.
                DgComponentInfo.DataContext = _componentDataModel;

                // Enable single-click editing for DataGrid
                DgComponentInfo.PreviewMouseLeftButtonDown += DataGrid_SingleClickToEdit;

                // Delete, Ctrl+C and Ctrl+V
                DgComponentInfo.PreviewKeyDown += DgComponentInfo_PreviewKeyDown;

                // Add cell edit ending handler
                DgComponentInfo.CellEditEnding += DgComponentInfo_CellEditEnding;
            }

            // Skipping a missing grid lets initialization finish when that tab's control has not
            // been created.
            if (DgRawXData != null)
            {
                DgRawXData.DataContext = _componentDataModel;

                // Enable single-click editing for DataGrid
                DgRawXData.PreviewMouseLeftButtonDown += DataGrid_SingleClickToEdit;

                // Delete, Ctrl+C and Ctrl+V
                DgRawXData.PreviewKeyDown += DgRawXData_PreviewKeyDown;

                // Add cell edit ending handler
                DgRawXData.CellEditEnding += DgRawXData_CellEditEnding;
            }

            // Wire up property change handler to update button states
            _componentDataModel.PropertyChanged += (s, e) =>
            {
                // Only ComponentName changes refresh the XData buttons; other property changes
                // leave them as they are.
                if (e.PropertyName == nameof(ComponentDataModel.ComponentName))
                {
                    UpdateXDataButtonStates();
                }
            };
        }

        /// <summary>
        /// Rebuilds the four key and mapping collections from the selected repository's
        /// pelvonia.conf; without a selected repository or an existing local folder, all four stay
        /// empty.
        /// </summary>
        private void LoadStaticXDataKeysFromPelvoniaConf()
        {
            // Clearing first means a failed or skipped load never leaves keys from the previously
            // selected repository in these collections.
            _staticXDataKeys.Clear();
            _staticAttributeKeys.Clear();
            _componentNameBlockMappings.Clear();
            _targetComponentMappings.Clear();

            try
            {
                // Only load for selected repository if repo is selected
                if (_activeRepoId > 0 && !string.IsNullOrWhiteSpace(_folderRoot))
                {
                    var repoPath = GetLocalRepoPathForSelectedRepo();
                    if (!string.IsNullOrWhiteSpace(repoPath) && Directory.Exists(repoPath))
                    {
                        var confData = PelvoniaConfParser.LoadPelvoniaConf(repoPath, _isLoggedIn);
                        _staticAttributeKeys = confData.StaticAttributeKeys;
                        _componentDataModel?.SetStaticAttributeKeys(_staticAttributeKeys);

                        // The XData keys are the key set of AttributeDefinitions, in that
                        // dictionary's enumeration order.
                        _staticXDataKeys = new List<string>(confData.AttributeDefinitions.Keys);
                        _componentDataModel?.SetStaticXDataKeys(_staticXDataKeys);
                        _componentNameBlockMappings = confData.ComponentNameBlockMappings;
                        _targetComponentMappings = confData.TargetComponentMappings;
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse or IO failure is shown in the Settings status box, and the collections
                // stay as they were when it failed.
                AppendSettingsStatus("Could not load pelvonia.conf: " + ex.Message, isError: true);
            }
        }

        /// <summary>
        /// The order matters: keys load first, then the block settings for the repository, then the
        /// path label, so all three reflect the same repository.
        /// </summary>
        public void RefreshStaticXDataKeys()
        {
            LoadStaticXDataKeysFromPelvoniaConf();
            // Reload block/target settings when repo changes
            LoadBlockSettingsForRepository();
            // Update pelvonia.conf path display
            UpdatePelvoniaConfPathDisplay();
        }

        /// <summary>
        /// Shows the pelvonia.conf path that is actually in use in the Settings tab, or "(not
        /// found)" in the error color.
        /// </summary>
        private void UpdatePelvoniaConfPathDisplay()
        {
            try
            {
                string? repoPath = null;
                if (_activeRepoId > 0 && !string.IsNullOrWhiteSpace(_folderRoot))
                {
                    repoPath = GetLocalRepoPathForSelectedRepo();
                    if (string.IsNullOrWhiteSpace(repoPath) || !Directory.Exists(repoPath))
                    {
                        // A configured but missing local folder is passed on as null, the same as
                        // having no repository selected.
                        repoPath = null;
                    }
                }

                var confPath = PelvoniaConfParser.GetActivePelvoniaConfPath(repoPath, _isLoggedIn);
                var confPathText = SettingsTabControl?.PelvoniaConfPathText;
                if (confPathText != null)
                {
                    // The path is shown only if the file exists on disk; a resolved path to a
                    // missing file also shows "(not found)".
                    if (!string.IsNullOrWhiteSpace(confPath) && File.Exists(confPath))
                    {
                        confPathText.Text = confPath;
                        confPathText.Foreground = ColorConstants.ForegroundLightBrush;
                    }
                    else
                    {
                        confPathText.Text = "(not found)";
                        confPathText.Foreground = ColorConstants.StatusErrorBrush;
                    }
                }
            }
            catch
            {
                // Silently ignore errors when updating pelvonia.conf path display
            }
        }

        /// <summary>
        /// Creates the CAD bridge once. On failure it stores the unavailable message, which the
        /// XData buttons later repeat instead of a generic text.
        /// </summary>
        private void TryInitializeXDataCadBridge()
        {
            _xdataCad = CadBridgeFactory.Create();
            if (_xdataCad == null)
            {
                _xdataCadUnavailableMessage = CadBridgeFactory.GetUnavailableMessage();
                ShowInfo(_xdataCadUnavailableMessage, isError: true);
                return;
            }
            // Subscribe to selection changes to automatically refresh XData
            Action onSelectionChanged = () => RefreshXDataFromCad(true);
            // Every CAD selection change triggers RefreshXDataFromCad(true), so the XData grids
            // follow the drawing selection.
            _xdataCad.SubscribeToSelectionChanges(onSelectionChanged);

            // Subscribe to layout changes to show the XData tab only on the Model layout
            SubscribeToLayoutChanges();
            // Called right after subscribing, so the tab's visibility is correct before the first
            // layout change arrives.
            UpdateXDataTabVisibility();
        }

        private void BtnCreateMtext_Click(object sender, RoutedEventArgs e)
        {
            OnCreateMtextClick();
        }

        /// <summary>
        /// Builds one "key: value" line for each JSON pair in the "pelvonia.cad" XData of the first
        /// selected entity and asks the bridge to create an MText from them.
        /// </summary>
        private void OnCreateMtextClick()
        {
            if (_xdataCad == null)
            {
                ShowInfo(_xdataCadUnavailableMessage ?? "CAD API not available.", isError: true);
                return;
            }

            try
            {
                // Get selected entities
                var selectedEntities = GetSelectedEntities();
                if (selectedEntities == null || selectedEntities.Count == 0)
                {
                    ShowInfo("No entity selected. Please select an entity first.", isError: true);
                    return;
                }

                // Only the first entity is used when several are selected.
                var entityRef = selectedEntities[0];
                if (string.IsNullOrWhiteSpace(entityRef.HandleHex))
                {
                    ShowInfo("Selected entity has no handle.", isError: true);
                    return;
                }

                // Read XData from selected entity
                string? err;
                // The err from the read is not shown; err is reused below for the CreateMText
                // result.
                var readResult = _xdataCad.ReadXData(entityRef, out err);
                if (readResult == null || readResult.Sections == null)
                {
                    ShowInfo("No XData found on selected entity.", isError: true);
                    return;
                }

                // Find pelvonia.cad app section
                var keyValuePairs = new List<string>();
                // The application name is matched case-insensitively, so a section stored as
                // "PELVONIA.CAD" is found as well.
                var pelvoniaCadSection = readResult.Sections.FirstOrDefault(s => 
                    string.Equals(s.AppName, "pelvonia.cad", StringComparison.OrdinalIgnoreCase));
                
                if (pelvoniaCadSection != null && pelvoniaCadSection.Values != null)
                {
                    // Extract key-value pairs from JSON strings (code 1000)
                    foreach (var val in pelvoniaCadSection.Values)
                    {
                        // Group code 1000 is the XData string code; other value codes are ignored.
                        if (val.Code == 1000 && !string.IsNullOrWhiteSpace(val.Value))
                        {
                            // Try to extract key-value from JSON format: {"key":"value"}
                            if (XDataReadWriteUtilities.TryParseJsonKeyValue(val.Value, out var key, out var value))
                            {
                                // If the parser returns key "Tag" and value "P-101", the line
                                // becomes "Tag: P-101"; pairs with a blank key are dropped.
                                if (!string.IsNullOrWhiteSpace(key))
                                {
                                    keyValuePairs.Add($"{key}: {value}");
                                }
                            }
                        }
                    }
                }

                // No parsable pairs means no MText is created, which is reported as an error.
                if (keyValuePairs.Count == 0)
                {
                    ShowInfo("No XData key-value pairs found on selected entity.", isError: true);
                    return;
                }

                // Create MText from key-value pairs
                var mtextContent = string.Join("\n", keyValuePairs);
                if (_xdataCad.CreateMText(mtextContent, out err))
                {
                    AppendXDataStatus("MText created successfully.", isError: false);
                }
                else
                {
                    AppendXDataStatus(err ?? "Failed to create MText.", isError: true);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Asks the bridge to select every entity carrying "pelvonia.cad" XData and reports the
        /// count it returns through out.
        /// </summary>
        private void OnSelectAllWithXDataClick()
        {
            if (_xdataCad == null)
            {
                ShowInfo(_xdataCadUnavailableMessage ?? "CAD API not available.", isError: true);
                return;
            }

            const string targetAppName = "pelvonia.cad";
            if (_xdataCad.SelectAllEntitiesWithXData(targetAppName, out var count, out var err))
            {
                AppendXDataStatus($"Selected {count} entit(y/ies) with {targetAppName} XData.", isError: false);
            }
            else
            {
                ShowInfo(err ?? "Failed to select entities.", isError: true);
            }
        }

        private void BtnClearXData_Click(object sender, RoutedEventArgs e)
        {
            // With no bridge or no entity loaded into the XData view, the click does nothing and
            // shows no message.
            if (_xdataCad == null || _xdataCurrentEntities.Count == 0)
                return;

            // Clears "pelvonia.cad" XData on each loaded entity by writing an empty value list,
            // but skips block references.
            try
            {
                // Clear pelvonia.cad app XData programmatically
                var emptyList = new List<XDataTypedValue>();
                var clearedHandles = new List<string>();
                var skippedBlockHandles = new List<string>();

                foreach (var entityRef in _xdataCurrentEntities)
                {
                    // The type-name check is case-insensitive and treats a null TypeName as empty,
                    // so only entities typed "BlockReference" are skipped.
                    if (string.Equals(entityRef.TypeName ?? "", "BlockReference", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrWhiteSpace(entityRef.HandleHex))
                        {
                            skippedBlockHandles.Add(entityRef.HandleHex!);
                        }
                        continue;
                    }

                    if (_xdataCad.WriteXDataForApp(entityRef, "pelvonia.cad", emptyList, out var clearError))
                    {
                        // Entities cleared without a handle are not listed in the summary message.
                        if (!string.IsNullOrWhiteSpace(entityRef.HandleHex))
                        {
                            clearedHandles.Add(entityRef.HandleHex!);
                        }
                    }
                    else
                    {
                        // One failed write is reported and the loop goes on, so the other entities
                        // are still cleared.
                        AppendXDataStatus($"Entity {entityRef.HandleHex}: clearing XData failed: {clearError}", isError: true);
                    }
                }

                // The display is refreshed only after at least one successful clear; with handles
                // 1A and 2B cleared and block 3C skipped, the message reads "Entities 1A, 2B
                // cleared of all xdata. Changes saved. Skipped block references: 3C."
                if (clearedHandles.Count > 0)
                {
                    // Refresh XData display
                    RefreshXDataFromCad(true);

                    var handlesList = string.Join(", ", clearedHandles);
                    var message = $"Entities {handlesList} cleared of all xdata. Changes saved.";

                    if (skippedBlockHandles.Count > 0)
                    {
                        var skippedHandles = string.Join(", ", skippedBlockHandles);
                        message += $" Skipped block references: {skippedHandles}.";
                    }

                    AppendXDataStatus(message, isError: false, isWarning: true);
                }
                else if (skippedBlockHandles.Count > 0)
                {
                    var skippedHandles = string.Join(", ", skippedBlockHandles);
                    AppendXDataStatus($"No non-block entities found in selection. Skipped entities: {skippedHandles}.", false, isWarning: true);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }
    }
}
