/*
 * Refreshes the repository panel for the selected repository. It fetches origin, counts how many
 * commits the current branch is behind and ahead of its origin counterpart, reads git status, and
 * gathers up to 30 local, incoming and outgoing commits for the UI update methods. When a session
 * and client exist, the fetch and count go through WithAuthenticatedRemoteAsync into
 * GetRepoAheadBehindWithPatAsync; otherwise, or if that throws, the same fetch-and-count git
 * commands run directly. Status and log parsing happen inside the fetch indicator scope, and the
 * pull and push buttons are updated only after that scope closes.
 */
using Pelvonia.Cad.Panel.Git;
using SyroMex;
using SyroMex.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WpfControls = System.Windows.Controls;
using WinForms = System.Windows.Forms;

namespace Pelvonia.Cad.Panel.UI
{
    public partial class PelvoniaCadPanelControlWpf : UserControl
    {
        private enum StatusTarget { XData, Settings, Components, ComponentList, Library, FileRepo }

        /// <summary>
        /// Any exception not caught inside, such as the git status failure below, leaves the method
        /// after the indicator is disposed, so the pull and push button texts are not refreshed in
        /// that case.
        /// </summary>
        private async Task RepoStatusAsync()
        {
            var repoId = GetSelectedRepoId();
            // A non-positive id means no repository is chosen; every list is cleared and both
            // counts are reset to zero, so data from a previously selected repository is not left
            // on screen.
            if (repoId <= 0)
            {
                AppendRepoStatus("Status: No repository selected.");
                UpdateRepoChangedFiles(new List<(char status, string path)>());
                UpdateRepoCommitHistory(new List<(string, string, string, string, string, bool)>(), new List<(string, string, string, string, string)>(), "");
                UpdatePullButtonText(0);
                UpdatePushButtonText(0);
                return;
            }
            var localRoot = GetLocalRepoPathForSelectedRepo();
            // A path that is not a git working tree gets the same reset as having no selection.
            if (!GitRunner.IsGitRepo(localRoot))
            {
                AppendRepoStatus("Status: Clone first.");
                UpdateRepoChangedFiles(new List<(char status, string path)>());
                UpdateRepoCommitHistory(new List<(string, string, string, string, string, bool)>(), new List<(string, string, string, string, string)>(), "");
                UpdatePullButtonText(0);
                UpdatePushButtonText(0);
                return;
            }

            AppendRepoStatus("Status: fetching and checking status...");
            // Both counts stay 0 whenever a fetch, branch lookup or count step fails, so the
            // buttons then show zero.
            int behind = 0, ahead = 0;
            // The using block disposes the indicator even when git status throws further down.
            using (StartRepoFetchIndicator("Fetching & checking repo..."))
            {
                // The authenticated route is used only when both the session and the client are
                // present.
                if (_session != null && _client != null)
                {
                    try
                    {
                        (behind, ahead) = await WithAuthenticatedRemoteAsync(repoId, localRoot, async (access, branch) =>
                        {
                            // Null token or URL values are passed as empty strings; with an empty
                            // token the helper reports fetch errors without masking.
                            return await GetRepoAheadBehindWithPatAsync(access.Token ?? "", access.GitUrl ?? "", localRoot);
                        }).ConfigureAwait(true);
                    }
                    catch (Exception authEx)
                    {
                        // Any exception from the authenticated route falls back to the same
                        // fetch-and-count sequence run directly on the working tree, outside
                        // WithAuthenticatedRemoteAsync.
                        try
                        {
                            var fetchResult = await GitRunner.RunAsync(localRoot, "fetch origin --prune", GetNewCancellationToken()).ConfigureAwait(true);
                            // If this fallback fetch also fails, the warning carries the original
                            // authentication exception message, not the fetch output.
                            if (fetchResult.Success)
                            {
                                var branchResult = await GitRunner.RunAsync(localRoot, "rev-parse --abbrev-ref HEAD", GetNewCancellationToken()).ConfigureAwait(true);
                                if (branchResult.Success && !string.IsNullOrWhiteSpace(branchResult.StdOut))
                                {
                                    var branch = (branchResult.StdOut ?? "").Trim();
                                    // HEAD..origin/branch counts commits present on the remote
                                    // branch but not locally, and the reverse range counts
                                    // unpushed ones; with 3 new remote commits and 1 local commit
                                    // the result is behind 3, ahead 1.
                                    var behindResult = await GitRunner.RunAsync(localRoot, "rev-list --count HEAD..origin/" + branch, GetNewCancellationToken()).ConfigureAwait(true);
                                    var aheadResult = await GitRunner.RunAsync(localRoot, "rev-list --count origin/" + branch + "..HEAD", GetNewCancellationToken()).ConfigureAwait(true);
                                    // TryParse writes 0 when the output is empty or not a number,
                                    // for example when the remote branch does not exist.
                                    int.TryParse((behindResult.StdOut ?? "").Trim(), out behind);
                                    int.TryParse((aheadResult.StdOut ?? "").Trim(), out ahead);
                                }
                            }
                            else
                                AppendRepoStatus("Fetch warning: " + authEx.Message);
                        }
                        catch (Exception fallbackEx)
                        {
                            AppendRepoStatus($"Fetch warning: {authEx.Message} (fallback also failed: {fallbackEx.Message})");
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Without a session or client, the fetch relies solely on how origin is
                        // configured in the working tree.
                        var fetchResult = await GitRunner.RunAsync(localRoot, "fetch origin --prune", GetNewCancellationToken()).ConfigureAwait(true);
                        if (fetchResult.Success)
                        {
                            var branchResult = await GitRunner.RunAsync(localRoot, "rev-parse --abbrev-ref HEAD", GetNewCancellationToken()).ConfigureAwait(true);
                            if (branchResult.Success && !string.IsNullOrWhiteSpace(branchResult.StdOut))
                            {
                                var branch = (branchResult.StdOut ?? "").Trim();
                                var behindResult = await GitRunner.RunAsync(localRoot, "rev-list --count HEAD..origin/" + branch, GetNewCancellationToken()).ConfigureAwait(true);
                                var aheadResult = await GitRunner.RunAsync(localRoot, "rev-list --count origin/" + branch + "..HEAD", GetNewCancellationToken()).ConfigureAwait(true);
                                int.TryParse((behindResult.StdOut ?? "").Trim(), out behind);
                                int.TryParse((aheadResult.StdOut ?? "").Trim(), out ahead);
                            }
                        }
                        else
                            AppendRepoStatus("Fetch warning: " + (fetchResult.StdErr ?? fetchResult.StdOut ?? "").Trim());
                    }
                    catch (Exception fetchEx)
                    {
                        AppendRepoStatus("Fetch warning: " + fetchEx.Message);
                    }
                }

                var head = await GitRunner.GetHeadShortAsync(localRoot, GetNewCancellationToken()).ConfigureAwait(true);
                // core.quotepath=false keeps non-ASCII path characters unescaped, porcelain v1
                // gives the stable two-column XY format, -b adds the "## " branch header, and
                // untracked-files=all lists each untracked file instead of only its folder.
                var status = await GitRunner.RunAsync(localRoot, "-c core.quotepath=false status --porcelain=v1 -b --untracked-files=all", GetNewCancellationToken()).ConfigureAwait(true);
                if (!status.Success)
                    throw new InvalidOperationException("git status failed: " + (status.StdErr ?? status.StdOut).Trim());

                // Get current branch
                var currentBranch = "master";
                // If rev-parse fails or throws, currentBranch keeps "master" for the incoming and
                // outgoing log ranges below.
                try
                {
                    var branchResult = await GitRunner.RunAsync(localRoot, "rev-parse --abbrev-ref HEAD", GetNewCancellationToken()).ConfigureAwait(true);
                    if (branchResult.Success && !string.IsNullOrWhiteSpace(branchResult.StdOut))
                        currentBranch = (branchResult.StdOut ?? "").Trim();
                }
                catch { /* use master */ }

                // Get commit history
                var commitHistory = new List<(string hash, string author, string date, string time, string message, bool isRemote)>();
                // Outgoing commits are collected separately from commitHistory and passed to
                // UpdateRepoCommitHistory as their own list.
                var outgoingCommits = new List<(string hash, string author, string date, string time, string message)>();
                // Hashes of the local commits, used to drop incoming entries that already appear
                // in the local list.
                var localHashes = new HashSet<string>();
                try
                {
                    // Get last 30 commits
                    var logResult = await GitRunner.RunAsync(localRoot, "log -n 30 --pretty=format:%h|%an|%ad|%s --date=format:\"%y-%m-%d %H:%M\"", GetNewCancellationToken()).ConfigureAwait(true);
                    // Each line has the form hash|author|yy-mm-dd HH:MM|subject; for
                    // "a1b2c3d|dev|24-05-01 13:07|Fix a|b", Split('|', 4) keeps "Fix a|b" whole as
                    // the message, and the date field splits into "24-05-01" and "13:07".
                    if (logResult.Success && !string.IsNullOrWhiteSpace(logResult.StdOut))
                    {
                        // Splitting on both CRLF and LF handles either line ending in git's
                        // output.
                        var logLines = (logResult.StdOut ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                        foreach (var logLine in logLines)
                        {
                            // Lines yielding fewer than four fields, such as blank ones, are
                            // skipped.
                            var parts = (logLine ?? "").Trim().Split('|', 4);
                            if (parts.Length >= 4)
                            {
                                // Trim('"') removes any quote characters left around the date
                                // value before splitting it into date and time.
                                var dateTimeParts = parts[2].Trim('"').Split(' ');
                                var date = dateTimeParts.Length > 0 ? dateTimeParts[0] : "";
                                var time = dateTimeParts.Length > 1 ? dateTimeParts[1] : "";
                                localHashes.Add(parts[0]);
                                commitHistory.Add((parts[0], parts[1], date, time, parts[3], false));
                            }
                        }
                    }
                }
                catch { /* ignore */ }

                // Incoming = in origin/branch but not in local (resolved tracking branch)
                try
                {
                    // Incoming commits are those reachable from the remote branch but not from
                    // HEAD, capped at 30.
                    var incomingResult = await GitRunner.RunAsync(localRoot, $"log HEAD..origin/{currentBranch} -n 30 --pretty=format:%h|%an|%ad|%s --date=format:\"%y-%m-%d %H:%M\"", GetNewCancellationToken()).ConfigureAwait(true);
                    if (incomingResult.Success && !string.IsNullOrWhiteSpace(incomingResult.StdOut))
                    {
                        var incomingLines = (incomingResult.StdOut ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                        // Incrementing the insertion index keeps incoming commits in git's
                        // newest-first order, all placed ahead of the local ones; incoming X then
                        // Y gives X, Y, followed by the local commits.
                        var insertIndex = 0;
                        foreach (var logLine in incomingLines)
                        {
                            var parts = (logLine ?? "").Trim().Split('|', 4);
                            // A hash already in the local list is not added a second time.
                            if (parts.Length >= 4 && !localHashes.Contains(parts[0]))
                            {
                                var dateTimeParts = parts[2].Trim('"').Split(' ');
                                var date = dateTimeParts.Length > 0 ? dateTimeParts[0] : "";
                                var time = dateTimeParts.Length > 1 ? dateTimeParts[1] : "";
                                // Insert at beginning (most recent first)
                                commitHistory.Insert(insertIndex++, (parts[0], parts[1], date, time, parts[3], true));
                            }
                        }
                    }
                }
                catch { /* ignore */ }

                // Outgoing = in local not yet on resolved remote branch (keep separately for list under refresh)
                try
                {
                    // Outgoing commits are local commits not yet on the remote branch, capped at
                    // 30.
                    var outgoingResult = await GitRunner.RunAsync(localRoot, $"log origin/{currentBranch}..HEAD -n 30 --pretty=format:%h|%an|%ad|%s --date=format:\"%y-%m-%d %H:%M\"", GetNewCancellationToken()).ConfigureAwait(true);
                    if (outgoingResult.Success && !string.IsNullOrWhiteSpace(outgoingResult.StdOut))
                    {
                        var outgoingLines = (outgoingResult.StdOut ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                        foreach (var logLine in outgoingLines)
                        {
                            var parts = (logLine ?? "").Trim().Split('|', 4);
                            if (parts.Length >= 4)
                            {
                                var dateTimeParts = parts[2].Trim('"').Split(' ');
                                var date = dateTimeParts.Length > 0 ? dateTimeParts[0] : "";
                                var time = dateTimeParts.Length > 1 ? dateTimeParts[1] : "";
                                outgoingCommits.Add((parts[0], parts[1], date, time, parts[3]));
                            }
                        }
                    }
                }
                catch { /* ignore */ }

                // History is pushed to the UI before the status output is parsed, so it is updated
                // even if parsing finds nothing.
                UpdateRepoCommitHistory(commitHistory, outgoingCommits, currentBranch);

                var lines = (status.StdOut ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                // The "## " header holds the branch and tracking summary; "## (unknown)" is shown
                // if none is found.
                var header = lines.FirstOrDefault(l => l.StartsWith("## ", StringComparison.OrdinalIgnoreCase)) ?? "## (unknown)";

                var changedFiles = new List<(char status, string path)>();
                foreach (var statusLine in lines)
                {
                    // The header and blank lines are not file entries.
                    if (string.IsNullOrWhiteSpace(statusLine) || statusLine.StartsWith("## ", StringComparison.OrdinalIgnoreCase))
                        continue;

                    char statusChar = ' ';
                    string path;
                    // The index column wins over the work-tree column: "M " and " M" both give
                    // 'M', "AM" gives 'A', "??" becomes 'U', and the character stays ' ' when both
                    // columns are blank.
                    if (statusLine.Length >= 2)
                    {
                        char index = statusLine[0];
                        char worktree = statusLine[1];
                        if (index == '?' && worktree == '?')
                            statusChar = 'U'; // Untracked
                        else if (index != ' ' && index != '?')
                            statusChar = index;
                        else if (worktree != ' ' && worktree != '?')
                            statusChar = worktree;
                    }

                    // In porcelain v1 the path starts at column 3, after the two status characters
                    // and a space.
                    if (statusLine.Length >= 3)
                        path = statusLine.Substring(3).Trim();
                    else
                        path = statusLine.Trim();

                    // Entries with no path text are dropped.
                    if (string.IsNullOrWhiteSpace(path)) continue;

                    string repoRel;
                    // For a rename, "old -> new" keeps only the new path; a string that does not
                    // split into exactly two parts is kept whole.
                    if (statusChar == 'R' && path.Contains(" -> "))
                    {
                        var parts = path.Split(new[] { " -> " }, StringSplitOptions.None);
                        repoRel = parts.Length == 2 ? parts[1].Trim() : path.Trim();
                    }
                    else
                        repoRel = path.Trim();

                    // Names with spaces or special characters come quoted, C-style
                    if (repoRel.Length > 1 && repoRel[0] == '"' && repoRel[^1] == '"')
                        repoRel = Regex.Unescape(repoRel[1..^1]);

                    // Normalize: forward slashes, no leading slash, then leading /
                    repoRel = repoRel.Replace('\\', '/').Trim();
                    // Leading slashes are removed and then exactly one is added back, so
                    // "src/a.cs" and "/src/a.cs" both become "/src/a.cs".
                    repoRel = repoRel.TrimStart('/');
                    // A path made only of slashes ends up empty and is skipped.
                    if (string.IsNullOrEmpty(repoRel)) continue;
                    repoRel = "/" + repoRel;

                    changedFiles.Add((statusChar, repoRel));
                }

                // The change count is the number of parsed entries, so a rename counts once.
                var changes = changedFiles.Count;
                AppendRepoStatus("  " + header);
                AppendRepoStatus("  HEAD: " + head);
                AppendRepoStatus($"  Changes: {changes}");
                // The behind/ahead line is written only when at least one count is nonzero.
                if (behind > 0 || ahead > 0)
                    AppendRepoStatus($"  Behind: {behind}, Ahead: {ahead}");

                UpdateRepoChangedFiles(changedFiles);
                var hasChanges = changedFiles.Count > 0;
                // The commit message panel is shown only when there is something to commit; the
                // null check skips it when the panel is absent.
                if (PnlCommitMessage != null)
                    PnlCommitMessage.Visibility = hasChanges ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            } // end using StartRepoFetchIndicator
            // These run after the indicator is disposed and use whichever counts the fetch route
            // produced, zero on failure.
            UpdatePullButtonText(behind);
            UpdatePushButtonText(ahead);
        }

        /// <summary>
        /// Fetches origin (which carries the token while the caller runs) and counts commits behind and ahead of it.
        /// </summary>
        private async Task<(int behind, int ahead)> GetRepoAheadBehindWithPatAsync(string pat, string remoteUrl, string localRoot)
        {
            // The fetch targets origin by name; pat and remoteUrl are used only to build the error
            // message.
            var fetchResult = await GitRunner.RunAsync(localRoot, "fetch origin --prune", GetNewCancellationToken()).ConfigureAwait(true);
            if (!fetchResult.Success)
            {
                var detail = (fetchResult.StdErr ?? fetchResult.StdOut ?? "").Trim();
                // Every occurrence of the token in git's output is replaced with "***" before it
                // goes into the exception text, and the exception reaches the caller's fallback.
                throw new InvalidOperationException($"git fetch from {remoteUrl} failed: " + (string.IsNullOrEmpty(pat) ? detail : detail.Replace(pat, "***")));
            }
            int behind = 0, ahead = 0;
            // After a successful fetch, branch lookup and counting follow the same steps as the
            // direct path, leaving 0 for any step that fails.
            var branchResult = await GitRunner.RunAsync(localRoot, "rev-parse --abbrev-ref HEAD", GetNewCancellationToken()).ConfigureAwait(true);
            if (branchResult.Success && !string.IsNullOrWhiteSpace(branchResult.StdOut))
            {
                var branch = (branchResult.StdOut ?? "").Trim();
                var behindResult = await GitRunner.RunAsync(localRoot, "rev-list --count HEAD..origin/" + branch, GetNewCancellationToken()).ConfigureAwait(true);
                var aheadResult = await GitRunner.RunAsync(localRoot, "rev-list --count origin/" + branch + "..HEAD", GetNewCancellationToken()).ConfigureAwait(true);
                int.TryParse((behindResult.StdOut ?? "").Trim(), out behind);
                int.TryParse((aheadResult.StdOut ?? "").Trim(), out ahead);
            }
            // Both values are 0 when HEAD's branch name could not be read.
            return (behind, ahead);
        }
    }
}
