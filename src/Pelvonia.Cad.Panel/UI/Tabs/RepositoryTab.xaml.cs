/*
 * Exposes the repository tab's elements as read-only properties: text panes and headers for
 * status, changed files, local commits and commit history, buttons for refresh, push, pull, commit
 * and clone, labels for the selected repository, branch and head, a fetch progress bar, the commit
 * message panel and box, and the expanders around each pane.
 */
using System.Windows.Controls;

namespace Pelvonia.Cad.Panel.UI.Tabs
{
    public partial class RepositoryTab : UserControl
    {
        public RepositoryTab()
        {
            // Sets the named elements that every property below returns.
            InitializeComponent();
        }

        public TextBlock CommitHistoryHeader => TbRepoCommitHistoryHeader;
        public RichTextBox CommitHistoryRichTextBox => RtbRepoCommitHistory;
        public RichTextBox StatusRichTextBox => RtbRepoStatus;
        public RichTextBox ChangedFilesRichTextBox => RtbRepoChangedFiles;
        public RichTextBox CommitsLocalRichTextBox => RtbRepoCommitsLocal;
        public TextBlock CommitsLocalHeader => TbRepoCommitsLocalHeader;
        public TextBlock ChangedFilesHeader => TbRepoChangedFilesHeader;

        public Button RefreshButton => BtnRepoRefresh;
        public Button PushButton => BtnRepoPush;
        public Button PullButton => BtnRepoPull;
        public Button CommitButton => BtnRepoCommit;
        public Button CloneButton => BtnRepoClone;
        public Label RepoSelectedLabel => LblRepoSelected;
        public Label ActiveBranchLabel => LblActiveBranch;
        public Label RepoHeadLabel => LblRepoHead;
        public ProgressBar FetchProgress => RepoFetchProgress;
        public StackPanel CommitMessagePanel => PnlCommitMessage;
        public TextBox CommitMessageTextBox => TxtCommitMessage;
        public Expander ChangedFilesExpander => ExpRepoChangedFiles;
        public Expander CommitsLocalExpander => ExpRepoCommitsLocal;
        public Expander CommitHistoryExpander => ExpRepoCommitHistory;
        public Expander OutputExpander => ExpRepoOutput;
    }
}
