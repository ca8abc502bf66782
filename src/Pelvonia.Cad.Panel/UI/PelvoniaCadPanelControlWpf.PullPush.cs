/*
 * Runs git push and pull for the repository chosen in Settings, settles pull merge conflicts
 * through a dialog, and redraws the repository tab's changed-file and commit lists. Push and pull
 * share one gate: a logged-in session and client, a positive selected repo id, and a git repo at
 * the local path. They then run their git commands inside WithAuthenticatedRemoteAsync while a
 * StartBusy scope is open, and end with a status refresh. On a conflicted pull,
 * BuildMergeConflictItemsAsync collects the last author and date on each side, MergeConflictDialog
 * gathers the choices, and ApplyMergeResolutionsAsync applies and commits them. QuoteGitArg wraps
 * every path and ref placed into a git command string. The rest are nullable accessors that reach
 * controls inside the child tab controls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Pelvonia.Cad.Panel.Constants;

namespace Pelvonia.Cad.Panel.UI
{
    /// <summary>
    /// WPF panel control for the Pelvonia CAD application.
    /// Provides UI components for XData management and Odoo server connectivity.
    /// </summary>
    public partial class PelvoniaCadPanelControlWpf : System.Windows.Controls.UserControl
    {
        #region Repo operations

        /// <summary>
        /// Pushes local HEAD to the remote branch, then asks the server to sync files from git. A
        /// failed precondition or a failed push throws InvalidOperationException, and the sync step
        /// does not run. A sync failure only adds a warning line, because the push has already
        /// succeeded by then.
        /// </summary>
        private async Task RepoPushAsync()
        {
            if (_session == null || _client == null)
                throw new InvalidOperationException("Not logged in.");

            // A value of zero or less means no active repo is selected, so nothing is touched on
            // disk or remote.
            var repoId = GetSelectedRepoId();
            if (repoId <= 0)
                throw new InvalidOperationException("Select Active Repo in Settings first.");

            var localRoot = GetLocalRepoPathForSelectedRepo();
            // The clone must already exist. Push never creates or initialises a repository, so
            // this check runs before any status text is written.
            if (!Pelvonia.Cad.Panel.Git.GitRunner.IsGitRepo(localRoot))
                throw new InvalidOperationException("Clone the repository first.");

            AppendRepoStatus("Push: " + localRoot, clear: false);

            using (StartBusy("Pushing (git push)..."))
            {
                // The callback receives the branch from WithAuthenticatedRemoteAsync. The push
                // target below is built from that branch, not from the name of the local branch.
                await WithAuthenticatedRemoteAsync(repoId, localRoot, async (access, branch) =>
                {
                    // The refspec "HEAD:branch" sends whatever commit is checked out to the named
                    // remote branch. It is quoted as one argument so a branch name with spaces
                    // stays intact.
                    var pushRes = await Pelvonia.Cad.Panel.Git.GitRunner.RunAsync(localRoot, "push origin " + QuoteGitArg("HEAD:" + branch), GetNewCancellationToken()).ConfigureAwait(true);
                    if (!pushRes.Success)
                        throw new InvalidOperationException("git push failed: " + (pushRes.StdErr ?? pushRes.StdOut).Trim());
                }).ConfigureAwait(true);
            }

            // These lines run only after the busy scope above has been disposed, so the server
            // sync below takes place outside that scope.
            AppendRepoStatus("Push done.", clear: false);
            UpdateRepoHeadDisplay();

            // Sync files from git repo to Odoo after successful push
            try
            {
                AppendRepoStatus("Syncing files from git in Odoo...", clear: false);
                // The sync needs both a client and a non-blank session cookie. If the cookie is
                // blank, the sync is skipped without a warning, and only the "Syncing" line shows.
                if (_client != null && !string.IsNullOrWhiteSpace(_sessionCookie))
                {
                    var syncResult = await _client.GitSyncAsync(repoId, _sessionCookie, GetNewCancellationToken()).ConfigureAwait(true);
                    if (syncResult.Success)
                        AppendRepoStatus($"Sync complete: {syncResult.FilesProcessed} files processed, {syncResult.PostprocessingTriggered} postprocessing triggered", clear: false);
                    else
                        AppendRepoStatus("Sync warning: " + (syncResult.Error ?? "Unknown error"), clear: false);
                }
            }
            catch (Exception syncEx)
            {
                // Any exception from the sync is turned into a warning. The push still counts as
                // done, and the final status refresh below still runs.
                AppendRepoStatus("Sync warning: " + syncEx.Message, clear: false);
            }

            // Resumes on the captured context because every await here uses ConfigureAwait(true),
            // so status and UI updates stay on the calling thread.
            await RepoStatusAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Fetches, then merges the remote branch into the local one, letting the user settle
        /// conflicts file by file. The preconditions match RepoPushAsync. Cancelling the conflict
        /// dialog aborts the merge and throws OperationCanceledException, so callers can tell a
        /// cancel apart from a failure.
        /// </summary>
        private async Task RepoPullAsync()
        {
            if (_session == null || _client == null)
                throw new InvalidOperationException("Not logged in.");

            var repoId = GetSelectedRepoId();
            if (repoId <= 0)
                throw new InvalidOperationException("Select Active Repo in Settings first.");

            var localRoot = GetLocalRepoPathForSelectedRepo();
            if (!Pelvonia.Cad.Panel.Git.GitRunner.IsGitRepo(localRoot))
                throw new InvalidOperationException("Clone the repository first.");

            AppendRepoStatus("Pull: " + localRoot, clear: false);

            using (StartBusy("Pulling (git pull)..."))
            {
                await WithAuthenticatedRemoteAsync(repoId, localRoot, async (access, branch) =>
                {
                    // The fetch runs first so origin/<branch> is current.
                    // BuildMergeConflictItemsAsync reads the remote side's author and date from
                    // that ref. The --prune flag drops remote-tracking refs that were deleted on
                    // the server.
                    var fetchRes = await Pelvonia.Cad.Panel.Git.GitRunner.RunAsync(localRoot, "fetch origin --prune", GetNewCancellationToken()).ConfigureAwait(true);
                    if (!fetchRes.Success)
                        throw new InvalidOperationException("git fetch failed: " + (fetchRes.StdErr ?? fetchRes.StdOut).Trim());

                    // Try to pull, handling merge conflicts
                    var pullRes = await Pelvonia.Cad.Panel.Git.GitRunner.RunAsync(localRoot, "pull --no-rebase origin " + QuoteGitArg(branch), GetNewCancellationToken()).ConfigureAwait(true);
                    // A failed pull counts as a conflict only when git reports conflicted files.
                    // Any other failure, such as a network or auth error, reaches the throw in the
                    // else branch.
                    if (!pullRes.Success)
                    {
                        // Check for conflicted files
                        var conflictedFiles = await Pelvonia.Cad.Panel.Git.GitRunner.GetConflictedFilesAsync(localRoot, GetNewCancellationToken()).ConfigureAwait(true);
                        if (conflictedFiles.Count > 0)
                        {
                            // The count shown is the number of unmerged paths git returned, and
                            // the dialog gets exactly one row per path.
                            AppendRepoStatus($"Merge conflicts detected: {conflictedFiles.Count} file(s)", clear: false);

                            // Build conflict items with author/date info
                            var conflicts = await BuildMergeConflictItemsAsync(localRoot, conflictedFiles, branch, GetNewCancellationToken()).ConfigureAwait(true);

                            // Show dialog on UI thread
                            var resolutions = await Dispatcher.InvokeAsync(() =>
                            {
                                // The dialog is built inside Dispatcher.InvokeAsync so it is
                                // created on the UI thread. The owner is the window hosting this
                                // panel, so the dialog is modal over it. Resolutions are read only
                                // when ShowDialog returns true, so closing the dialog any other
                                // way yields null.
                                var dlg = new Pelvonia.Cad.Panel.UI.MergeConflictDialog(conflicts, "pull");
                                dlg.Owner = Window.GetWindow(this);
                                return dlg.ShowDialog() == true ? dlg.Resolutions : null;
                            });

                            // A null result means no choices were accepted. The merge is aborted
                            // to return the working tree to its pre-pull state, then the cancel
                            // exception skips the "Pull done" lines below.
                            if (resolutions == null)
                            {
                                // User cancelled
                                AppendRepoStatus("Merge cancelled by user, aborting...", clear: false);
                                // The abort must finish before the throw. Otherwise the repo would
                                // be left mid-merge with conflict markers in files.
                                await Pelvonia.Cad.Panel.Git.GitRunner.AbortMergeAsync(localRoot, GetNewCancellationToken()).ConfigureAwait(true);
                                throw new OperationCanceledException("Merge cancelled by user.");
                            }

                            // Apply resolutions
                            await ApplyMergeResolutionsAsync(localRoot, resolutions, GetNewCancellationToken()).ConfigureAwait(true);
                            // This message is written once ApplyMergeResolutionsAsync returns.
                            // Per-file checkout or staging failures inside it appear only as
                            // warning lines.
                            AppendRepoStatus("Merge conflicts resolved and committed.", clear: false);
                        }
                        else
                        {
                            // This branch is reached only when the pull failed and no conflicted
                            // files were found.
                            throw new InvalidOperationException("git pull failed: " + (pullRes.StdErr ?? pullRes.StdOut).Trim());
                        }
                    }

                    // Pull LFS files if git-lfs is available.
                    // Unlike fetch/pull above, a failure here is non-fatal: the code files are
                    // already in place and the repo is usable.
                    if (Pelvonia.Cad.Panel.Git.GitRunner.IsLfsAvailable())
                    {
                        // LFS objects are pulled only after a successful or resolved merge, so the
                        // pointers being downloaded match the merged tree.
                        var lfsRes = await Pelvonia.Cad.Panel.Git.GitRunner.LfsPullAsync(localRoot, GetNewCancellationToken()).ConfigureAwait(true);
                        if (!lfsRes.Success)
                        {
                            // Only an error text containing "batch response" is shown. A null
                            // StdErr fails the check through the "== true" comparison instead of
                            // throwing.
                            if (lfsRes.StdErr?.Contains("batch response") == true)
                                AppendRepoStatus("LFS: " + (lfsRes.StdErr ?? lfsRes.StdOut).Trim(), clear: false);
                            // Other failures are silently ignored — do not block the pull.
                        }
                    }
                }).ConfigureAwait(true);
            }

            AppendRepoStatus("Pull done.", clear: false);
            UpdateRepoHeadDisplay();
            // Unlike push, pull can change files in the working tree, so the repo explorer is
            // refreshed as well as the HEAD label.
            UpdateRepoExplorerForActiveRepo();
            await RepoStatusAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Builds one MergeConflictItem per conflicted path. Each side's author and date come from
        /// "git log -1" limited to that file: HEAD for the local side and
        /// origin/&lt;remoteBranch&gt; for the remote side. Output is split on '|' into author and
        /// date. For example, an output of "builder|24-03-05 14:07" gives author "builder" and a
        /// date of 5 March 2024 at 14:07 under the two-digit "yy" pattern. Any failed lookup leaves
        /// that side's fields unset.
        /// </summary>
        private async Task<List<MergeConflictItem>> BuildMergeConflictItemsAsync(string localRoot, List<string> conflictedFiles, string remoteBranch, CancellationToken ct)
        {
            var items = new List<MergeConflictItem>();
            foreach (var file in conflictedFiles)
            {
                // Every row starts with the Local resolution, so a path the user does not change
                // keeps the local version.
                var item = new MergeConflictItem { FilePath = file, Resolution = "Local" };

                // Get local author and date
                try
                {
                    // Exceptions from this lookup are caught and ignored, so one unreadable path
                    // never stops the list from being built.
                    var logLocalRes = await Pelvonia.Cad.Panel.Git.GitRunner.RunAsync(localRoot, $"log -1 --format=\"%an|%ad\" --date=format:\"%y-%m-%d %H:%M\" HEAD -- {QuoteGitArg(file)}", ct).ConfigureAwait(true);
                    if (logLocalRes.Success && !string.IsNullOrWhiteSpace(logLocalRes.StdOut))
                    {
                        var parts = logLocalRes.StdOut.Trim().Split('|');
                        if (parts.Length >= 2)
                        {
                            item.LocalAuthor = parts[0].Trim();
                            // Surrounding double quotes are trimmed before parsing. A date that
                            // does not match "yy-MM-dd HH:mm" leaves LocalDate unset while the
                            // author is kept.
                            if (DateTime.TryParseExact(parts[1].Trim().Trim('"'), "yy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                                item.LocalDate = dt;
                        }
                    }
                }
                catch { }

                // Get remote author and date
                try
                {
                    // The remote side reads origin/<branch>, which the fetch in RepoPullAsync has
                    // just updated. Both the ref and the path are quoted separately.
                    var logRemoteRes = await Pelvonia.Cad.Panel.Git.GitRunner.RunAsync(localRoot, $"log -1 --format=\"%an|%ad\" --date=format:\"%y-%m-%d %H:%M\" {QuoteGitArg("origin/" + remoteBranch)} -- {QuoteGitArg(file)}", ct).ConfigureAwait(true);
                    if (logRemoteRes.Success && !string.IsNullOrWhiteSpace(logRemoteRes.StdOut))
                    {
                        var parts = logRemoteRes.StdOut.Trim().Split('|');
                        if (parts.Length >= 2)
                        {
                            item.RemoteAuthor = parts[0].Trim();
                            if (DateTime.TryParseExact(parts[1].Trim().Trim('"'), "yy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                                item.RemoteDate = dt;
                        }
                    }
                }
                catch { }

                // The item is added even when both lookups failed, so the dialog lists every
                // conflicted path git reported.
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Resolves each path: "Remote" maps to --theirs, and any other value maps to --ours. In a
        /// pull merge, ours is the local HEAD and theirs is the incoming branch. Each resolved file
        /// is staged, then the merge is concluded with the default message. A failed checkout skips
        /// staging for that file but does not stop the loop.
        /// </summary>
        private async Task ApplyMergeResolutionsAsync(string localRoot, Dictionary<string, string> resolutions, CancellationToken ct)
        {
            foreach (var (file, resolution) in resolutions)
            {
                // Use -- separator to avoid ambiguity with files named like branches
                var checkoutArg = resolution == "Remote" ? "--theirs" : "--ours";
                // The "--" separator makes git read the quoted value as a path, even if it matches
                // a branch or option name.
                var resolveRes = await Pelvonia.Cad.Panel.Git.GitRunner.RunAsync(localRoot, $"checkout {checkoutArg} -- {QuoteGitArg(file)}", ct).ConfigureAwait(true);
                if (!resolveRes.Success)
                {
                    AppendRepoStatus($"Warning: Failed to resolve {file}: {(resolveRes.StdErr ?? resolveRes.StdOut).Trim()}", clear: false);
                    // The skipped file stays unmerged. Git refuses to commit while unmerged paths
                    // remain, so the commit below then fails and throws.
                    continue;
                }

                // Stage the resolved file
                var addRes = await Pelvonia.Cad.Panel.Git.GitRunner.RunAsync(localRoot, $"add -- {QuoteGitArg(file)}", ct).ConfigureAwait(true);
                if (!addRes.Success)
                {
                    AppendRepoStatus($"Warning: Failed to stage {file}: {(addRes.StdErr ?? addRes.StdOut).Trim()}", clear: false);
                }

                // This line is also written when staging failed, right after that file's warning.
                AppendRepoStatus($"Resolved: {file} ({resolution})", clear: false);
            }

            // Complete the merge with the default merge message
            var commitRes = await Pelvonia.Cad.Panel.Git.GitRunner.RunAsync(localRoot, "commit --no-edit", ct).ConfigureAwait(true);
            if (!commitRes.Success)
            {
                // The "nothing to commit" text is matched case-insensitively. Any other commit
                // failure throws, and no merge abort is run here, unlike the cancel path.
                var errMsg = (commitRes.StdErr ?? commitRes.StdOut).Trim();
                // If nothing to commit, that's fine - just continue
                if (!errMsg.Contains("nothing to commit", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Failed to complete merge commit: " + errMsg);
                }
            }
        }

        /// <summary>
        /// Quotes a value as a single command-line argument, escaping embedded quotes and backslashes.
        /// </summary>
        private static string QuoteGitArg(string? value)
        {
            // Follows the Windows command-line quoting rules. Backslashes stay literal unless they
            // come before a quote or the closing quote, in which case they are doubled. Examples:
            // C:\dir\ becomes "C:\dir\\", a\"b becomes "a\\\"b", and null becomes "".
            var sb = new StringBuilder("\"");
            // Counts a run of backslashes not yet written. How many to emit is decided only when
            // the next character, or the end of the string, is known.
            var backslashes = 0;
            foreach (var ch in value ?? string.Empty)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Before a quote, each pending backslash is doubled and one more backslash escapes
                // the quote itself. Two pending backslashes therefore become five.
                if (ch == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            // Trailing backslashes are doubled so the closing quote added next is not read as an
            // escaped quote.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        #endregion Repo operations

        #region Status reporting

        /// <summary>
        /// Redraws the changed-files header, the Commit button label and the list. A null list
        /// counts as zero. The header and button are updated even when the rich text box is
        /// missing. Any exception is swallowed, which leaves whatever was drawn before it.
        /// </summary>
        private void UpdateRepoChangedFiles(IReadOnlyList<(char Code, string Path)>? files)
        {
            try
            {
                // Null and empty lists both give 0, so the header shows "(0)" and the empty
                // message is used.
                var count = files?.Count ?? 0;

                // Always refresh the header so the "(N)" count stays current.
                if (TbRepoChangedFilesHeader is not null)
                {
                    TbRepoChangedFilesHeader.Inlines.Clear();
                    TbRepoChangedFilesHeader.Inlines.Add(new Run("Changed files ")
                    {
                        Foreground = ColorConstants.ForegroundLightBrush
                    });
                    TbRepoChangedFilesHeader.Inlines.Add(new Run($"({count})")
                    {
                        Foreground = ColorConstants.StatusSuccessBrush,
                        FontWeight = System.Windows.FontWeights.Bold
                    });
                }

                // Live count drives the Commit button label.
                UpdateCommitButtonText(count);

                // The header and Commit button have been refreshed by this point, so a missing
                // list control only skips the list itself.
                if (RtbRepoChangedFiles is null) return;

                var doc = new FlowDocument();
                var para = new Paragraph();

                if (count <= 0)
                {
                    para.Inlines.Add(new Run("(no uncommitted changes in the local repo)")
                    {
                        Foreground = ColorConstants.ForegroundLightBrush
                    });
                }
                else
                {
                    // The null-forgiving operator holds here because count is greater than zero
                    // only when files is non-null.
                    foreach (var f in files!)
                    {
                        var brush = GetStatusBrush(f.Code);
                        para.Inlines.Add(new Run($"{f.Code} ")
                        {
                            Foreground = brush,
                            FontWeight = System.Windows.FontWeights.Bold
                        });
                        // Each entry ends with "\n" inside one paragraph, so every file takes its
                        // own line without the spacing a paragraph adds between blocks.
                        var run = new Run(f.Path + "\n")
                        {
                            Foreground = ColorConstants.ForegroundLightBrush
                        };
                        // Only deleted entries, code 'D', get a strikethrough path. Other codes
                        // differ only by the brush from GetStatusBrush.
                        if (f.Code == 'D') run.TextDecorations = System.Windows.TextDecorations.Strikethrough;
                        para.Inlines.Add(run);
                    }
                }

                doc.Blocks.Add(para);
                // A fresh document replaces the old one on every call, so no entries from an
                // earlier call remain.
                RtbRepoChangedFiles.Document = doc;
            }
            catch
            {
                // silent
            }
        }

        /// <summary>
        /// Redraws the branch label and two commit lists. Local commits are listed in the first and
        /// history in the second, where entries flagged IsRemote get a pink hash and the rest blue.
        /// Null lists count as zero and show a placeholder line. Any exception is swallowed, so
        /// earlier content can stay partly drawn.
        /// </summary>
        private void UpdateRepoCommitHistory(IReadOnlyList<(string Hash, string Author, string Date, string Time, string Summary, bool IsRemote)>? commitHistory, IReadOnlyList<(string Hash, string Author, string Date, string Time, string Summary)>? localCommits, string currentBranch = "")
        {
            var colorHash   = Color.FromRgb(100, 180, 255);   // #64B4FF — blue
            var colorRemoteHash = Color.FromRgb(255, 120, 180);  // #FF78B4 — pink (remote commit not yet pulled)
            var colorGray   = Color.FromRgb(211, 211, 211);   // #D3D3D3 — gray

            try
            {
                // These counts also feed the header numbers. The local count is drawn in blue and
                // the history count in gray.
                var historyCount = commitHistory?.Count ?? 0;
                var localCount  = localCommits?.Count  ?? 0;

                // ── Active branch label ───────────────────────────────────────
                if (LblActiveBranch is not null)
                    LblActiveBranch.Content = string.IsNullOrWhiteSpace(currentBranch) ? "" : "Active branch: " + currentBranch;

                // ── Local commits section ─────────────────────────────────────
                if (TbRepoCommitsLocalHeader is not null)
                {
                    TbRepoCommitsLocalHeader.Inlines.Clear();
                    TbRepoCommitsLocalHeader.Inlines.Add(new Run("Commits local ")
                    {
                        Foreground = new SolidColorBrush(colorGray)
                    });
                    TbRepoCommitsLocalHeader.Inlines.Add(new Run($"({localCount})")
                    {
                        Foreground = new SolidColorBrush(colorHash),
                        FontWeight = System.Windows.FontWeights.Bold
                    });
                }

                // The document's page padding and the paragraph margin are zeroed so the
                // "\n"-separated commit lines sit flush with no extra gaps.
                if (RtbRepoCommitsLocal is not null)
                {
                    var localDoc = new FlowDocument();
                    localDoc.PagePadding = new System.Windows.Thickness(0); // No padding/indentation
                    var localPara = new Paragraph();
                    localPara.Margin = new System.Windows.Thickness(0); // No spacing between paragraphs

                    if (localCount <= 0)
                    {
                        localPara.Inlines.Add(new Run("(no local commits waiting to be pushed)")
                        {
                            Foreground = new SolidColorBrush(colorGray)
                        });
                    }
                    else
                    {
                        // The null-forgiving operator holds because localCount is above zero only
                        // when localCommits is non-null.
                        foreach (var c in localCommits!)
                        {
                            localPara.Inlines.Add(new Run(c.Hash + " ")
                            {
                                Foreground = new SolidColorBrush(colorHash),
                                FontWeight = System.Windows.FontWeights.Bold
                            });
                            localPara.Inlines.Add(new Run(c.Date + " ")
                            {
                                Foreground = new SolidColorBrush(colorGray)
                            });
                            // hour + author on the same line, gray
                            localPara.Inlines.Add(new Run(c.Time + " " + c.Author + " ")
                            {
                                Foreground = new SolidColorBrush(colorGray)
                            });
                            // commit message (gray so it doesn't compete with the hash colour)
                            localPara.Inlines.Add(new Run(c.Summary + "\n")
                            {
                                Foreground = new SolidColorBrush(colorGray)
                            });
                        }
                    }

                    localDoc.Blocks.Add(localPara);
                    RtbRepoCommitsLocal.Document = localDoc;
                }

                // ── Commit history section ────────────────────────────────────
                if (TbRepoCommitHistoryHeader is not null)
                {
                    TbRepoCommitHistoryHeader.Inlines.Clear();
                    TbRepoCommitHistoryHeader.Inlines.Add(new Run("Commit history ")
                    {
                        Foreground = new SolidColorBrush(colorGray)
                    });
                    TbRepoCommitHistoryHeader.Inlines.Add(new Run($"({historyCount})")
                    {
                        Foreground = new SolidColorBrush(colorGray),
                        FontWeight = System.Windows.FontWeights.Bold
                    });
                }

                if (RtbRepoCommitHistory is not null)
                {
                    var doc = new FlowDocument();
                    doc.PagePadding = new System.Windows.Thickness(0); // No padding/indentation
                    var para = new Paragraph();
                    para.Margin = new System.Windows.Thickness(0); // No spacing between paragraphs

                    if (historyCount <= 0)
                    {
                        para.Inlines.Add(new Run("(no commit history)")
                        {
                            Foreground = new SolidColorBrush(colorGray)
                        });
                    }
                    else
                    {
                        foreach (var c in commitHistory!)
                        {
                            // The remote colour marks history entries flagged IsRemote. Local-list
                            // entries always use the blue hash colour.
                            var brushColor = c.IsRemote ? colorRemoteHash : colorHash;
                            para.Inlines.Add(new Run(c.Hash + " ")
                            {
                                Foreground = new SolidColorBrush(brushColor),
                                FontWeight = System.Windows.FontWeights.Bold
                            });
                            para.Inlines.Add(new Run(c.Date + " ")
                            {
                                Foreground = new SolidColorBrush(colorGray)
                            });
                            // hour + author on the same line, gray
                            para.Inlines.Add(new Run(c.Time + " " + c.Author + " ")
                            {
                                Foreground = new SolidColorBrush(colorGray)
                            });
                            // commit message
                            para.Inlines.Add(new Run(c.Summary + "\n")
                            {
                                Foreground = new SolidColorBrush(colorGray)
                            });
                        }
                    }

                    doc.Blocks.Add(para);
                    // Like the local list, the whole document is replaced, so the two lists
                    // refresh independently on every call.
                    RtbRepoCommitHistory.Document = doc;
                }
            }
            catch
            {
                // silent
            }
        }

        #endregion Status reporting

        #region XData UI access helpers

        /// <summary>
        /// Each of these accessors forwards to a control exposed by XDataTabControl. It returns
        /// null when that tab control is null, so callers must test the result before using it.
        /// </summary>
        private DataGrid? DgComponentInfo => XDataTabControl?.ComponentInfoGrid;
        private DataGrid? DgRawXData => XDataTabControl?.RawXDataGrid;
        private System.Windows.Controls.Button? BtnClearXData => XDataTabControl?.ClearButton;
        private System.Windows.Controls.Button? BtnCreateMtext => XDataTabControl?.CreateMtextButton;
        private System.Windows.Controls.Button? BtnSelectAllWithXData => XDataTabControl?.SelectAllButton;
        private System.Windows.Controls.Button? BtnAutoName => XDataTabControl?.AutoNameButton;
        private RichTextBox? RtbXDataStatus => XDataTabControl?.StatusRichTextBox;

        #endregion XData UI access helpers

        #region Repository UI access helpers

        /// <summary>
        /// Gets the XAML-defined repo commit history header TextBlock.
        /// </summary>
        private TextBlock? TbRepoCommitHistoryHeader => RepositoryTabControl?.CommitHistoryHeader;

        /// <summary>
        /// Gets the XAML-defined repo commit history RichTextBox.
        /// </summary>
        private RichTextBox? RtbRepoCommitHistory => RepositoryTabControl?.CommitHistoryRichTextBox;

        /// <summary>
        /// Gets the XAML-defined repo status RichTextBox.
        /// </summary>
        private RichTextBox? RtbRepoStatus => RepositoryTabControl?.StatusRichTextBox;

        /// <summary>
        /// Gets the XAML-defined repo changed files RichTextBox.
        /// </summary>
        private RichTextBox? RtbRepoChangedFiles => RepositoryTabControl?.ChangedFilesRichTextBox;

        /// <summary>
        /// Gets the XAML-defined repo local commits RichTextBox.
        /// </summary>
        private RichTextBox? RtbRepoCommitsLocal => RepositoryTabControl?.CommitsLocalRichTextBox;

        /// <summary>
        /// Gets the XAML-defined repo local commits header TextBlock.
        /// </summary>
        private TextBlock? TbRepoCommitsLocalHeader => RepositoryTabControl?.CommitsLocalHeader;

        /// <summary>
        /// Gets the XAML-defined repo changed files header TextBlock.
        /// </summary>
        private TextBlock? TbRepoChangedFilesHeader => RepositoryTabControl?.ChangedFilesHeader;

        /// <summary>
        /// Gets the XAML-defined repo refresh button.
        /// </summary>
        private System.Windows.Controls.Button? BtnRepoRefresh => RepositoryTabControl?.RefreshButton;

        /// <summary>
        /// Gets the XAML-defined repo push button.
        /// </summary>
        private System.Windows.Controls.Button? BtnRepoPush => RepositoryTabControl?.PushButton;

        /// <summary>
        /// Gets the XAML-defined repo pull button.
        /// </summary>
        private System.Windows.Controls.Button? BtnRepoPull => RepositoryTabControl?.PullButton;

        /// <summary>
        /// Gets the XAML-defined repo commit button.
        /// </summary>
        private System.Windows.Controls.Button? BtnRepoCommit => RepositoryTabControl?.CommitButton;

        /// <summary>
        /// Gets the XAML-defined repo clone button.
        /// </summary>
        private System.Windows.Controls.Button? BtnRepoClone => RepositoryTabControl?.CloneButton;

        /// <summary>
        /// Gets the XAML-defined repo active branch label.
        /// </summary>
        private System.Windows.Controls.Label? LblActiveBranch => RepositoryTabControl?.ActiveBranchLabel;

        /// <summary>
        /// Gets the XAML-defined repo HEAD label.
        /// </summary>
        private System.Windows.Controls.Label? LblRepoHead => RepositoryTabControl?.RepoHeadLabel;

        /// <summary>
        /// Gets the XAML-defined repo fetch progress bar.
        /// </summary>
        private System.Windows.Controls.ProgressBar? RepoFetchProgress => RepositoryTabControl?.FetchProgress;

        /// <summary>
        /// Gets the commit message panel container.
        /// </summary>
        private StackPanel? PnlCommitMessage => RepositoryTabControl?.CommitMessagePanel;

        /// <summary>
        /// Gets the commit message text box.
        /// </summary>
        private System.Windows.Controls.TextBox? TxtCommitMessage => RepositoryTabControl?.CommitMessageTextBox;

        #endregion Repository UI access helpers

        #region Settings UI access helpers

        /// <summary>
        /// Gets the settings status RichTextBox from XAML.
        /// </summary>
        private RichTextBox? RtbSettingsStatus => SettingsTabControl?.StatusRichTextBox;

        /// <summary>
        /// Gets the URL TextBox from XAML.
        /// </summary>
        private TextBox? TxtUrl => SettingsTabControl?.UrlTextBox;

        /// <summary>
        /// Gets the database TextBox from XAML.
        /// </summary>
        private TextBox? TxtDb => SettingsTabControl?.DbTextBox;

        /// <summary>
        /// Gets the user TextBox from XAML.
        /// </summary>
        private TextBox? TxtUser => SettingsTabControl?.UserTextBox;

        /// <summary>
        /// Gets the URL label from XAML.
        /// </summary>
        private System.Windows.Controls.Label? LblUrl => SettingsTabControl?.UrlLabel;

        /// <summary>
        /// Gets the database label from XAML.
        /// </summary>
        private System.Windows.Controls.Label? LblDb => SettingsTabControl?.DbLabel;

        /// <summary>
        /// Gets the user label from XAML.
        /// </summary>
        private System.Windows.Controls.Label? LblUser => SettingsTabControl?.UserLabel;

        /// <summary>
        /// Gets the password PasswordBox from XAML.
        /// </summary>
        private PasswordBox? TxtPass => SettingsTabControl?.PasswordBox;

        /// <summary>
        /// Gets the remember credentials CheckBox from XAML.
        /// </summary>
        private CheckBox? ChkRememberCredentials => SettingsTabControl?.RememberCredentialsCheckBox;

        /// <summary>
        /// Gets the login button from XAML.
        /// </summary>
        private System.Windows.Controls.Button? BtnLogin => SettingsTabControl?.LoginButton;

        /// <summary>
        /// Gets the repository select ComboBox from XAML.
        /// </summary>
        private ComboBox? CmbRepoSelect => SettingsTabControl?.RepoSelectComboBox;

        /// <summary>
        /// Gets the root directory button from XAML.
        /// </summary>
        private System.Windows.Controls.Button? BtnRootDir => SettingsTabControl?.RootDirButton;

        /// <summary>
        /// Gets the root directory value label from XAML.
        /// </summary>
        private TextBlock? LblRootDirValue => SettingsTabControl?.RootDirValueLabel;

        /// <summary>
        /// Gets the connection fields grid from XAML.
        /// </summary>
        private System.Windows.Controls.Grid? ConnectionFieldsGrid => SettingsTabControl?.ConnectionFieldsGridControl;

        /// <summary>
        /// Gets the repos tab control from XAML.
        /// </summary>
        private System.Windows.Controls.TabControl? TabControlRepos => SettingsTabControl?.ReposTabControl;

        /// <summary>
        /// Gets the select root row grid from XAML.
        /// </summary>
        private System.Windows.Controls.Grid? SelectRootRow => SettingsTabControl?.SelectRootRowGrid;

        /// <summary>
        /// Gets the XAML-defined create repo subcode ComboBox.
        /// </summary>
        private ComboBox? CmbCreateRepoSubcode => SettingsTabControl?.CreateRepoSubcodeComboBox;

        /// <summary>
        /// Gets the XAML-defined create repo name TextBox.
        /// </summary>
        private System.Windows.Controls.TextBox? TxtCreateRepoName => SettingsTabControl?.CreateRepoNameTextBox;

        /// <summary>
        /// Gets the XAML-defined create repo description TextBox.
        /// </summary>
        private System.Windows.Controls.TextBox? TxtCreateRepoDescription => SettingsTabControl?.CreateRepoDescriptionTextBox;

        /// <summary>
        /// Gets the XAML-defined identification block ComboBox.
        /// </summary>
        private ComboBox? CmbIdentificationBlock => SettingsTabControl?.IdentificationBlockComboBox;

        #endregion Settings UI access helpers
    }
}
