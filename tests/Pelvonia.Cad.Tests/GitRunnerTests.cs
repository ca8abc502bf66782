using System.Text.RegularExpressions;
using Pelvonia.Cad.Panel.Git;
using SyroMex.Models;
using Xunit;

namespace Pelvonia.Cad.Tests;

/// <summary>GitRunner against the stand-in's git host, with the argument strings the panel's repository tab builds.</summary>
[Collection("Odoo")]
public sealed class GitRunnerTests(OdooFixture f)
{
    private const string Db = OdooFixture.Db, Pw = OdooFixture.Password;
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task GitAndLfs_AreFound_AndLfsInstalls()
    {
        Assert.True(GitRunner.IsGitAvailable());
        Assert.StartsWith("git version", GitRunner.GetGitVersion());
        Assert.StartsWith("git-lfs/", GitRunner.GetLfsVersion());
        Assert.True((await GitRunner.InstallLfsAsync(None)).Success);
        Assert.False(GitRunner.IsGitRepo("")); // not the current folder
    }

    [Fact]
    public async Task CloneStatusCommitPush_ThenGitSyncUpdatesOdooFiles()
    {
        GitRunner.SetIdentity("designer", "ana.designer@pelvonia.example");
        var repoId = await f.Client.CreateRepositoryAsync(Db, f.Uid, Pw, 1, "frames", "");
        var local = Path.Combine(f.Temp, "work", "2401-01 Hall A", "frames");
        await CloneAsync(repoId, local);
        Assert.True(GitRunner.IsGitRepo(local));

        Directory.CreateDirectory(Path.Combine(local, "drawings"));
        File.WriteAllText(Path.Combine(local, "drawings", "frame-1.dwg"), "frame 1");
        File.WriteAllText(Path.Combine(local, "drawings", "frame-1.pdf"), "frame 1 sheet");
        var status = await GitRunner.RunAsync(local, "-c core.quotepath=false status --porcelain=v1 -b --untracked-files=all", None);
        Assert.Contains("?? drawings/frame-1.dwg", status.StdOut);

        await CommitAsync(local, "Add \"frame 1\" C:\\drawings\\");
        var log = await GitRunner.RunAsync(local, "log -1 --format=%h|%an|%ae|%s", None);
        var head = await GitRunner.GetHeadShortAsync(local, None);
        Assert.Equal($"{head}|designer|ana.designer@pelvonia.example|Add \"frame 1\" C:\\drawings\\", log.StdOut.Trim());

        Assert.True((await WithRemoteAsync(repoId, local, "push origin \"HEAD:master\""))[0].Success);
        Assert.Equal((2, 1), await SyncAsync(repoId)); // two new files, one DWG to postprocess

        File.WriteAllText(Path.Combine(local, "drawings", "frame-1.dwg"), "frame 1, rev B");
        File.Delete(Path.Combine(local, "drawings", "frame-1.pdf"));
        await CommitAsync(local, "Rev B");
        Assert.True((await WithRemoteAsync(repoId, local, "push origin \"HEAD:master\""))[0].Success);
        Assert.Equal((2, 1), await SyncAsync(repoId)); // one changed, one gone
        Assert.Equal(["frame-1.dwg"], (await f.Client.GetRepositoryFilesAsync(Db, f.Uid, Pw, repoId)).Select(x => x.Name));

        GitRunner.ClearIdentity();
        Assert.DoesNotContain("designer", (await GitRunner.RunAsync(local, "var GIT_AUTHOR_IDENT", None)).StdOut);
    }

    [Fact]
    public async Task ConflictingPull_NamesTheFile_AndAbortRestoresTheTree()
    {
        GitRunner.SetIdentity("designer", "ana.designer@pelvonia.example");
        var repoId = await f.Client.CreateRepositoryAsync(Db, f.Uid, Pw, 2, "shared", "");
        string a = Path.Combine(f.Temp, "a", "shared"), b = Path.Combine(f.Temp, "b", "shared");
        await CloneAsync(repoId, a);
        File.WriteAllText(Path.Combine(a, "plan.txt"), "base\n");
        await CommitAsync(a, "Base");
        Assert.True((await WithRemoteAsync(repoId, a, "push origin \"HEAD:master\""))[0].Success);

        await CloneAsync(repoId, b);
        File.WriteAllText(Path.Combine(b, "plan.txt"), "from b\n");
        await CommitAsync(b, "B");
        Assert.True((await WithRemoteAsync(repoId, b, "push origin \"HEAD:master\""))[0].Success);

        File.WriteAllText(Path.Combine(a, "plan.txt"), "from a\n");
        await CommitAsync(a, "A");
        var pull = await WithRemoteAsync(repoId, a, "fetch origin --prune", "pull --no-rebase origin \"master\"");
        Assert.True(pull[0].Success);
        Assert.False(pull[1].Success);
        Assert.Equal(["plan.txt"], await GitRunner.GetConflictedFilesAsync(a, None));

        await GitRunner.AbortMergeAsync(a, None);
        Assert.Empty(await GitRunner.GetConflictedFilesAsync(a, None));
        Assert.Equal("from a\n", File.ReadAllText(Path.Combine(a, "plan.txt")));
    }

    [Fact]
    public async Task WrongToken_IsRefused_WithoutAPrompt()
    {
        var access = await AccessAsync(4);
        var url = GitRunner.BuildAuthenticatedUrl(access.GitUrl!, access.Username, "not-the-token");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var clone = await GitRunner.RunAsync(f.Temp, $"clone \"{url}\" \"{Path.Combine(f.Temp, "refused")}\"", cts.Token);
        Assert.False(clone.Success);
        Assert.Contains("Authentication failed", clone.StdErr);
    }

    [Fact]
    public void AuthenticatedUrl_EscapesUserAndToken_OnlyForHttp()
    {
        Assert.Equal("https://ana%40x:t%2Fk@git.example:8443/r.git", GitRunner.BuildAuthenticatedUrl("https://git.example:8443/r.git", "ana@x", "t/k"));
        Assert.Equal("git@git.example:r.git", GitRunner.BuildAuthenticatedUrl("git@git.example:r.git", "ana", "tk"));
    }

    private async Task<GitAccessInfo> AccessAsync(int repoId) =>
        await f.Client.GetGitAccessAsync(repoId, await f.Client.GetSessionCookieAsync(Db, OdooFixture.User, Pw));

    private async Task<(int, int)> SyncAsync(int repoId)
    {
        var sync = await f.Client.GitSyncAsync(repoId, await f.Client.GetSessionCookieAsync(Db, OdooFixture.User, Pw));
        return (sync.FilesProcessed, sync.PostprocessingTriggered);
    }

    /// <summary>As RepoCloneAsync: clone with the token in the URL, then leave the plain URL as origin.</summary>
    private async Task CloneAsync(int repoId, string localRoot)
    {
        var access = await AccessAsync(repoId);
        var url = GitRunner.BuildAuthenticatedUrl(access.GitUrl ?? "", access.Username, access.Token ?? "");
        var parent = Path.GetDirectoryName(localRoot)!;
        Directory.CreateDirectory(parent);
        var clone = await GitRunner.RunAsync(parent, $"clone --branch \"{access.Branch}\" --single-branch \"{url}\" \"{localRoot}\"", None);
        Assert.True(clone.Success, clone.StdErr);
        await GitRunner.RunAsync(localRoot, $"remote set-url origin \"{access.GitUrl}\"", None);
    }

    /// <summary>As WithAuthenticatedRemoteAsync: the token in origin's URL only while the commands run.</summary>
    private async Task<GitResult[]> WithRemoteAsync(int repoId, string localRoot, params string[] commands)
    {
        var access = await AccessAsync(repoId);
        var url = GitRunner.BuildAuthenticatedUrl(access.GitUrl ?? "", access.Username, access.Token ?? "");
        await GitRunner.RunAsync(localRoot, $"remote set-url origin \"{url}\"", None);
        try
        {
            var results = new List<GitResult>();
            foreach (var command in commands) results.Add(await GitRunner.RunAsync(localRoot, command, None));
            return results.ToArray();
        }
        finally
        {
            await GitRunner.RunAsync(localRoot, $"remote set-url origin \"{access.GitUrl}\"", None);
        }
    }

    /// <summary>As CommitWithMessageAsync: add everything, commit with the message quoted the panel's way.</summary>
    private static async Task CommitAsync(string localRoot, string message)
    {
        Assert.True((await GitRunner.RunAsync(localRoot, "add -A", None)).Success);
        var escaped = Regex.Replace(message, @"(\\*)""", @"$1$1\""");
        escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
        var commit = await GitRunner.RunAsync(localRoot, "commit -m \"" + escaped + "\"", None);
        Assert.True(commit.Success, commit.StdErr);
    }
}
