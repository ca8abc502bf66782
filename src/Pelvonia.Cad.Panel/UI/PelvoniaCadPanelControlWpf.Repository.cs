using Pelvonia.Cad.Panel.Constants;
using Pelvonia.Cad.Panel.Git;
using Pelvonia.Cad.Panel.Utilities;
using SyroMex;
using SyroMex.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using static Pelvonia.Cad.Panel.UI.PelvoniaCadSettingsStore;
#if BRICSCAD
using Bricscad.Windows;
using Brx = Bricscad.ApplicationServices.Application;
#else
using Autodesk.AutoCAD.Windows;
#endif

namespace Pelvonia.Cad.Panel.UI
{
    public partial class PelvoniaCadPanelControlWpf : System.Windows.Controls.UserControl
    {
        #region Library - Component Insertion from Repository Tab

        /// <summary>
        /// Insert a component from the repository Library tab.
        /// Resolves the active DWG representation and inserts it.
        /// </summary>
        private async Task InsertLibraryComponentAsync(PelvoniaRepositoryComponent component)
        {
            if (_session == null || _client == null)
            {
                AppendLibraryStatus("Please login first.", isError: false, isWarning: true);
                return;
            }

            if (_libraryRepoId <= 0)
            {
                AppendLibraryStatus("Please select a repository first.", isError: false, isWarning: true);
                return;
            }

            if (component == null || string.IsNullOrWhiteSpace(component.Name))
            {
                AppendLibraryStatus("Component not found.", isError: true);
                return;
            }

            try
            {
                using (StartBusy("Resolving component representation..."))
                {
                    var repFile = await _client.GetActiveComponentRepresentationFileAsync(
                        _session.Database, _session.Uid, _password ?? "", _libraryRepoId,
                        component.Name, GetNewCancellationToken()).ConfigureAwait(true);

                    if (repFile == null)
                    {
                        AppendLibraryStatus($"No active DWG representation found for '{component.Name}'.", isError: true);
                        return;
                    }

                    await InsertLibraryDrawingAsync(repFile);
                }
            }
            catch (System.Exception ex)
            {
                AppendLibraryStatus($"Error: {ex.Message}", isError: true);
            }
        }

        #endregion

        /// <summary>
        /// Gets git access info. Each call requests a new session cookie.
        /// </summary>
        private async Task<GitAccessInfo> GetGitAccessAsync(int repoId)
        {
            if (_session == null || _client == null)
                throw new InvalidOperationException("Not logged in.");

            await EnsureGitIdentitySetAsync().ConfigureAwait(true);

            _sessionCookie = await _client.GetSessionCookieAsync(
                _session.Database, _session.Username, _password ?? "", GetNewCancellationToken()).ConfigureAwait(true);
            return await _client.GetGitAccessAsync(repoId, _sessionCookie, GetNewCancellationToken()).ConfigureAwait(true);
        }

        private async Task WithAuthenticatedRemoteAsync(int repoId, string localRoot, Func<GitAccessInfo, string, Task> operation)
        {
            var access = await GetGitAccessAsync(repoId).ConfigureAwait(true);
            var branch = string.IsNullOrWhiteSpace(access.Branch) ? "master" : access.Branch.Trim();
            var authenticatedUrl = GitRunner.BuildAuthenticatedUrl(access.GitUrl ?? "", access.Username, access.Token ?? "");
            var setUrl = await GitRunner.RunAsync(localRoot, $"remote set-url origin \"{authenticatedUrl}\"", GetNewCancellationToken()).ConfigureAwait(true);
            if (!setUrl.Success)
            {
                throw new InvalidOperationException("git remote set-url failed: " + (setUrl.StdErr ?? setUrl.StdOut).Trim());
            }

            try
            {
                await operation(access, branch).ConfigureAwait(true);
            }
            finally
            {
                await GitRunner.RunAsync(localRoot, $"remote set-url origin \"{access.GitUrl}\"", GetNewCancellationToken()).ConfigureAwait(true);
            }
        }

        private async Task<T> WithAuthenticatedRemoteAsync<T>(int repoId, string localRoot, Func<GitAccessInfo, string, Task<T>> operation)
        {
            var access = await GetGitAccessAsync(repoId).ConfigureAwait(true);
            var branch = string.IsNullOrWhiteSpace(access.Branch) ? "master" : access.Branch.Trim();
            var authenticatedUrl = GitRunner.BuildAuthenticatedUrl(access.GitUrl ?? "", access.Username, access.Token ?? "");
            var setUrl = await GitRunner.RunAsync(localRoot, $"remote set-url origin \"{authenticatedUrl}\"", GetNewCancellationToken()).ConfigureAwait(true);
            if (!setUrl.Success)
            {
                throw new InvalidOperationException("git remote set-url failed: " + (setUrl.StdErr ?? setUrl.StdOut).Trim());
            }

            try
            {
                return await operation(access, branch).ConfigureAwait(true);
            }
            finally
            {
                await GitRunner.RunAsync(localRoot, $"remote set-url origin \"{access.GitUrl}\"", GetNewCancellationToken()).ConfigureAwait(true);
            }
        }

        private async Task RepoCloneAsync()
        {
            if (_session == null || _client == null)
                throw new InvalidOperationException("Not logged in.");

            var repoId = GetSelectedRepoId();
            if (repoId <= 0)
                throw new InvalidOperationException("Select Active Repo in Settings first.");

            var localRoot = GetLocalRepoPathForSelectedRepo();
            var parent = Path.GetDirectoryName(localRoot) ?? "";
            if (string.IsNullOrWhiteSpace(parent))
                throw new InvalidOperationException("Invalid local path: " + localRoot);

            Directory.CreateDirectory(parent);

            if (Directory.Exists(localRoot))
            {
                if (GitRunner.IsGitRepo(localRoot))
                {
                    AppendRepoStatus("Clone: already cloned.", isError: false);
                    UpdateRepoChangedFiles(new List<(char status, string path)>());
                    UpdateRepoCommitHistory(new List<(string, string, string, string, string, bool)>(), new List<(string, string, string, string, string)>(), "");
                    return;
                }

                if (Directory.EnumerateFileSystemEntries(localRoot).Any())
                    throw new InvalidOperationException("Local folder exists and is not empty. Pick another Root Directory or delete the folder first.");
            }

            using (StartBusy("Cloning (git clone)..."))
            {
                var access = await GetGitAccessAsync(repoId).ConfigureAwait(true);
                var authenticatedUrl = GitRunner.BuildAuthenticatedUrl(access.GitUrl ?? "", access.Username, access.Token ?? "");
                var branch = string.IsNullOrWhiteSpace(access.Branch) ? "master" : access.Branch.Trim();
                var cloneResult = await GitRunner.RunAsync(parent, $"clone --branch \"{branch}\" --single-branch \"{authenticatedUrl}\" \"{localRoot}\"", GetNewCancellationToken()).ConfigureAwait(true);
                if (!cloneResult.Success)
                    throw new InvalidOperationException("git clone failed: " + (cloneResult.StdErr ?? cloneResult.StdOut).Trim());

                await GitRunner.RunAsync(localRoot, $"remote set-url origin \"{access.GitUrl}\"", GetNewCancellationToken()).ConfigureAwait(true);
            }

            AppendRepoStatus("Clone done.", isError: false);

            // Check if repository uses LFS and fetch LFS files
            await EnsureLfsFilesAsync(localRoot).ConfigureAwait(true);

            UpdateRepoExplorerForActiveRepo();

            UpdateRepoButtonsForCloneState();
            UpdateRepoHeadDisplay();
            await RepoStatusAsync().ConfigureAwait(true);
        }

        private async Task EnsureLfsFilesAsync(string localRoot)
        {
            // Check if repository has LFS objects
            var attributesFile = Path.Combine(localRoot, ".gitattributes");
            if (!File.Exists(attributesFile))
                return;

            var attributesContent = await File.ReadAllTextAsync(attributesFile, GetNewCancellationToken()).ConfigureAwait(true);
            if (!attributesContent.Contains("filter=lfs"))
                return;

            // Repository uses LFS - ensure git lfs is available
            if (!GitRunner.IsLfsAvailable())
            {
                AppendRepoStatus("⚠ Git LFS is not installed. Large files may not be available.", isError: false);
                AppendRepoStatus($"Install Git LFS: {GitLfsDownloadUrl}", isError: false);
                MessageBox.Show(
                    "This repository uses Git LFS (Large File Storage) for large files like DWG.\n\n" +
                    "Git LFS is not installed on this computer.\n\n" +
                    $"Please install Git LFS from: {GitLfsDownloadUrl}\n\n" +
                    "After installation, restart the application.",
                    "Git LFS Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            AppendRepoStatus($"Git LFS: {GitRunner.GetLfsVersion()}", isError: false);

            // Install Git LFS in repository
            using (StartBusy("Configuring Git LFS..."))
            {
                var installResult = await GitRunner.InstallLfsAsync(GetNewCancellationToken()).ConfigureAwait(true);
                if (!installResult.Success)
                {
                    AppendRepoStatus($"⚠ git lfs install failed: {installResult.StdErr}", isError: false);
                }
            }

            // Fetch LFS files
            using (StartBusy("Fetching LFS files (git lfs pull)..."))
            {
                var repoId = GetSelectedRepoId();
                if (repoId > 0)
                {
                    try
                    {
                        await WithAuthenticatedRemoteAsync(repoId, localRoot, async (access, branch) =>
                        {
                            // Use git lfs pull to fetch LFS files
                            var pullResult = await GitRunner.LfsPullAsync(localRoot, GetNewCancellationToken()).ConfigureAwait(true);
                            if (pullResult.Success)
                            {
                                AppendRepoStatus("LFS files downloaded.", isError: false);
                            }
                            else
                            {
                                AppendRepoStatus($"⚠ git lfs pull: {(pullResult.StdErr ?? pullResult.StdOut).Trim()}", isError: false);
                            }
                        }).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        AppendRepoStatus($"⚠ LFS fetch failed: {ex.Message}", isError: false);
                    }
                }
            }
        }

        private string GetLocalRepoPathForSelectedRepo()
        {
            if (string.IsNullOrWhiteSpace(_folderRoot))
                throw new InvalidOperationException("Select Root Directory in Settings first.");
            var path = PelvoniaCadSettingsStore.BuildRepositoryPath(_folderRoot, _activeRepoSubcodeName, _activeRepoName, _activeRepoId);
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("Could not determine repository path.");
            return path;
        }

        private void AppendRepoStatus(string line, bool isError = false, bool clear = false)
        {
            if (RtbRepoStatus == null)
                return;
            RtbRepoStatus.Document.PagePadding = new Thickness(0);
            // Clear default empty paragraph on first message
            if (RtbRepoStatus.Document.Blocks.Count == 1)
            {
                var p = RtbRepoStatus.Document.Blocks.FirstBlock as Paragraph;
                if (p != null && p.Inlines.Count == 0)
                    RtbRepoStatus.Document.Blocks.Clear();
            }
            var timestamp = System.DateTime.Now.ToString("yy-MM-dd HH:mm");
            var run = new Run($"[{timestamp}] {line}");
            if (isError)
                run.Foreground = new SolidColorBrush(Colors.Red);
            var newPara = new Paragraph(run)
            {
                Margin = new Thickness(0)
            };
            if (RtbRepoStatus.Document.Blocks.FirstBlock != null)
                RtbRepoStatus.Document.Blocks.InsertBefore(RtbRepoStatus.Document.Blocks.FirstBlock, newPara);
            else
                RtbRepoStatus.Document.Blocks.Add(newPara);
            // Scroll to top to show newest message first
            RtbRepoStatus.ScrollToHome();
        }

        private void ShowRepoError(Exception ex)
        {
            if (ex is OperationCanceledException)
            {
                var msg = ex.Message ?? "";
                if (msg.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    msg.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AppendRepoStatus($"Error: Request timed out. Please try again.", isError: true);
                }
                return;
            }
            AppendRepoStatus($"Error: {ex.Message ?? "Unknown error"}", isError: true);
        }

        /// <summary>
        /// Shows the fetch progress bar on the repo status line until the returned object is disposed.
        /// </summary>
        private IDisposable StartRepoFetchIndicator(string status)
        {
            _repoFetchBusyCount++;
            if (_repoFetchBusyCount == 1)
            {
                try
                {
                    if (RepoFetchProgress != null)
                        RepoFetchProgress.Visibility = System.Windows.Visibility.Visible;
                }
                catch (Exception) { }
            }
            return new DelegateDisposable(() =>
            {
                try
                {
                    Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        _repoFetchBusyCount = Math.Max(0, _repoFetchBusyCount - 1);
                        if (_repoFetchBusyCount == 0 && RepoFetchProgress != null)
                            RepoFetchProgress.Visibility = System.Windows.Visibility.Collapsed;
                    }));
                }
                catch (Exception) { }
            });
        }

        private static Brush GetStatusBrush(char status) =>
            status switch
            {
                'M' => StatusModifiedBrush,    // Orange
                'U' => StatusUntrackedBrush,   // Grey-brown
                'D' => StatusDeletedBrush,     // Red
                'A' => StatusAddedBrush,       // Green
                'R' => StatusRenamedBrush,     // Blue
                _ => ColorConstants.ForegroundLightBrush
            };

        static PelvoniaCadPanelControlWpf()
        {
            StatusModifiedBrush.Freeze();
            StatusUntrackedBrush.Freeze();
            StatusDeletedBrush.Freeze();
            StatusAddedBrush.Freeze();
            StatusRenamedBrush.Freeze();
        }

        /// <summary>
        /// Updates the repo head display with the latest commit.
        /// </summary>
        private void UpdateRepoHeadDisplay()
        {
            try
            {
                if (LblRepoHead == null)
                    return;

                if (_activeRepoId <= 0 || string.IsNullOrWhiteSpace(_activeRepoDisplay))
                {
                    LblRepoHead.Content = "";
                    return;
                }

                // Check if repo is cloned
                string localRoot;
                try
                {
                    localRoot = GetLocalRepoPathForSelectedRepo();
                }
                catch
                {
                    LblRepoHead.Content = "HEAD: (unknown)";
                    return;
                }

                if (!Directory.Exists(localRoot))
                {
                    LblRepoHead.Content = "HEAD: (not cloned)";
                    return;
                }

                if (!GitRunner.IsGitRepo(localRoot))
                {
                    LblRepoHead.Content = "HEAD: (not a git repo)";
                    return;
                }

                // Show loading placeholder
                LblRepoHead.Content = "HEAD: ...";

                // Fire-and-forget: git work happens off the UI thread
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        var tag = await GitRunner.GetHeadShortAsync(localRoot, System.Threading.CancellationToken.None).ConfigureAwait(false);
                        var headText = string.IsNullOrWhiteSpace(tag) ? "HEAD: (unknown)" : $"HEAD: {tag}";

                        Dispatcher.Invoke(() =>
                        {
                            if (LblRepoHead != null)
                                LblRepoHead.Content = headText;
                        });
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        private void UpdateRepoButtonsForCloneState()
        {
            try
            {
                // Check if active repo is selected
                if (string.IsNullOrWhiteSpace(_activeRepoDisplay) || _activeRepoId <= 0)
                {
                    // No active repo selected - disable all buttons explicitly
                    if (BtnRepoCommit != null)
                        BtnRepoCommit.IsEnabled = false;

                    if (BtnRepoPull != null)
                        BtnRepoPull.IsEnabled = false;

                    if (BtnRepoPush != null)
                        BtnRepoPush.IsEnabled = false;

                    if (BtnRepoClone != null)
                        BtnRepoClone.IsEnabled = false;
                    return;
                }

                // Check if git is available
                if (!GitRunner.IsGitAvailable())
                {
                    if (BtnRepoCommit != null)
                        BtnRepoCommit.IsEnabled = false;

                    if (BtnRepoPull != null)
                        BtnRepoPull.IsEnabled = false;

                    if (BtnRepoPush != null)
                    {
                        BtnRepoPush.IsEnabled = false;
                        // Reset to default gray state
                        var grayBrush = new SolidColorBrush(Color.FromRgb(211, 211, 211));
                        var textBlock = new System.Windows.Controls.TextBlock
                        {
                            Text = "↑0",
                            Foreground = grayBrush,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            FontSize = 16
                        };
                        BtnRepoPush.Content = textBlock;
                    }

                    if (BtnRepoClone != null)
                        BtnRepoClone.IsEnabled = false;
                    return;
                }

                bool hasRepo = false;
                try
                {
                    var repoPath = GetLocalRepoPathForSelectedRepo();
                    hasRepo = Directory.Exists(repoPath) && GitRunner.IsGitRepo(repoPath);
                }
                catch
                {
                    // If path can't be determined, assume no repo
                    hasRepo = false;
                }

                if (BtnRepoClone != null)
                    BtnRepoClone.IsEnabled = !hasRepo;

                var enableOps = hasRepo;
                UpdateCommitButtonText(0); // Start with 0, will be updated after status check

                // Update Pull and Push button text based on ahead/behind counts
                if (BtnRepoPull != null)
                {
                    BtnRepoPull.IsEnabled = enableOps;
                    if (enableOps)
                    {
                        // Start with 0, will be updated after status check
                        UpdatePullButtonText(0);
                    }
                    else
                    {
                        // Reset to default gray state
                        var grayBrush = new SolidColorBrush(Color.FromRgb(211, 211, 211));
                        var textBlock = new System.Windows.Controls.TextBlock
                        {
                            Text = "↓0",
                            Foreground = grayBrush,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            FontSize = 16
                        };
                        BtnRepoPull.Content = textBlock;
                    }
                }

                if (BtnRepoPush != null)
                {
                    BtnRepoPush.IsEnabled = enableOps;
                    if (enableOps)
                    {
                        // Start with 0, will be updated after status check
                        UpdatePushButtonText(0);
                    }
                    else
                    {
                        // Reset to default gray state
                        var grayBrush = new SolidColorBrush(Color.FromRgb(211, 211, 211));
                        var textBlock = new System.Windows.Controls.TextBlock
                        {
                            Text = "↑0",
                            Foreground = grayBrush,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            FontSize = 16
                        };
                        BtnRepoPush.Content = textBlock;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }
        /// <summary>
        /// Creates arrow button content with a colored arrow and bold count beside it.
        /// </summary>
        private static UIElement CreateArrowButtonContent(string arrow, int count, Brush activeColor)
        {
            var color = count > 0 ? activeColor : ColorConstants.ButtonGrayBrush;
            var textBlock = new System.Windows.Controls.TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = color,
                FontSize = 16
            };
            var countRun = new Run($"{arrow}{count}");
            countRun.FontWeight = FontWeights.Bold;
            textBlock.Inlines.Add(countRun);
            return textBlock;
        }

        /// <summary>
        /// Creates the commit button content with a colored git icon and count text.
        /// Pink when there are uncommitted changes, gray when empty.
        /// </summary>
        private static UIElement CreateCommitButtonContent(int count)
        {
            var color = count > 0 ? ColorConstants.ButtonPinkBrush : ColorConstants.ButtonGrayBrush;

            var stack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(-5, 0, 0, 0)
            };

            var iconPath = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(CommitIconPath),
                Stroke = color,
                StrokeThickness = 2,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width = 16,
                Height = 16,
                RenderTransform = new System.Windows.Media.RotateTransform(90, 8, 8),
                Margin = new Thickness(-3, -5, 2, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            stack.Children.Add(iconPath);

            var countText = new System.Windows.Controls.TextBlock
            {
                Text = $"{count}",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = color,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            stack.Children.Add(countText);

            return stack;
        }

        /// <summary>
        /// Updates a pull/push arrow button with count and colored styling.
        /// </summary>
        private void UpdateArrowButton(Button button, string arrow, int count, Brush activeColor)
        {
            if (button == null)
                return;

            try
            {
                var canOperate = GitRunner.IsGitRepo(GetLocalRepoPathForSelectedRepo());
                button.Content = CreateArrowButtonContent(arrow, count, activeColor);
                button.IsEnabled = canOperate && count > 0;
            }
            catch
            {
                button.Content = CreateArrowButtonContent(arrow, 0, activeColor);
                button.IsEnabled = false;
            }
        }

        private void UpdatePullButtonText(int behind = 0)
        {
            UpdateArrowButton(BtnRepoPull, "↓", behind, ColorConstants.ButtonRedBrush);
        }

        private void UpdatePushButtonText(int ahead = 0)
        {
            UpdateArrowButton(BtnRepoPush, "↑", ahead, ColorConstants.ButtonGreenBrush);
        }

        private void UpdateCommitButtonText(int changedFilesCount = 0)
        {
            if (BtnRepoCommit == null)
                return;

            try
            {
                var repoPath = GetLocalRepoPathForSelectedRepo();
                var isRepo = GitRunner.IsGitRepo(repoPath);
                var canCommit = isRepo && changedFilesCount > 0;

                BtnRepoCommit.Content = CreateCommitButtonContent(changedFilesCount);
                BtnRepoCommit.IsEnabled = canCommit;
            }
            catch
            {
                BtnRepoCommit.Content = CreateCommitButtonContent(0);
                BtnRepoCommit.IsEnabled = false;
            }
        }
    }
}
