using System.Diagnostics;
using System.IO;
using System.Text;

namespace Pelvonia.Cad.Panel.Git;

/// <summary>Outcome of one git run; <see cref="StdErr"/> is null when git wrote nothing there.</summary>
public sealed record GitResult(bool Success, string StdOut, string? StdErr);

/// <summary>
/// Runs the git on PATH for the panel. It never waits at a credential prompt, and commits carry the identity
/// given by <see cref="SetIdentity"/> (the Odoo user), not the user's global git config.
/// </summary>
public static class GitRunner
{
    /// <summary>
    /// Shared by every git run in the process; null means commits fall back to git's own configured
    /// identity.
    /// </summary>
    private static (string Name, string Email)? _identity;

    /// <summary>Git processes started from now on author and commit as <paramref name="name"/> &lt;<paramref name="email"/>&gt;.</summary>
    public static void SetIdentity(string name, string email) => _identity = (name, email);

    /// <summary>Drops the identity given by <see cref="SetIdentity"/> (logout).</summary>
    public static void ClearIdentity() => _identity = null;

    /// <summary>Whether git runs.</summary>
    public static bool IsGitAvailable() => GetGitVersion() != null;

    /// <summary>Whether git-lfs runs.</summary>
    public static bool IsLfsAvailable() => GetLfsVersion() != null;

    /// <summary>"git version ..." or null when git is missing.</summary>
    public static string? GetGitVersion() => RunForLine("--version");

    /// <summary>"git-lfs/..." or null when git-lfs is missing.</summary>
    public static string? GetLfsVersion() => RunForLine("lfs version");

    /// <summary>Whether <paramref name="path"/> is the root of a git work tree.</summary>
    public static bool IsGitRepo(string path) =>
        !string.IsNullOrWhiteSpace(path) && (Directory.Exists(Path.Combine(path, ".git")) || File.Exists(Path.Combine(path, ".git")));

    /// <summary>Runs git with <paramref name="args"/> (one command line, quoted as on Windows) in <paramref name="workDir"/>.</summary>
    public static async Task<GitResult> RunAsync(string workDir, string args, CancellationToken ct)
    {
        // Both streams are read before waiting so that git never blocks on a full output pipe
        // while we wait for it to exit.
        using var p = Start(workDir, args);
        // The reads get no token because they end when the process exits or is killed.
        var stdout = p.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stderr = p.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kills the child processes git started too, so none outlives the cancelled run.
            p.Kill(entireProcessTree: true);
            throw;
        }
        // Whitespace-only stderr counts as nothing written.
        var err = await stderr.ConfigureAwait(false);
        return new GitResult(p.ExitCode == 0, await stdout.ConfigureAwait(false), string.IsNullOrWhiteSpace(err) ? null : err);
    }

    /// <summary>Files left with merge conflicts.</summary>
    public static async Task<List<string>> GetConflictedFilesAsync(string workDir, CancellationToken ct)
    {
        // core.quotepath=false lists non-ASCII paths as they are, not octal-escaped.
        // --diff-filter=U selects only unmerged paths.
        var r = await RunAsync(workDir, "-c core.quotepath=false diff --name-only --diff-filter=U", ct).ConfigureAwait(false);
        // TrimEntries also strips a trailing '\r' from each line.
        return r.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>Abandons a merge in progress and restores the work tree.</summary>
    public static Task AbortMergeAsync(string workDir, CancellationToken ct) => RunAsync(workDir, "merge --abort", ct);

    /// <summary>Fetches and checks out the LFS files of the current branch.</summary>
    public static Task<GitResult> LfsPullAsync(string workDir, CancellationToken ct) => RunAsync(workDir, "lfs pull", ct);

    /// <summary>Sets up git-lfs for the user (its filters in the global git config).</summary>
    public static Task<GitResult> InstallLfsAsync(CancellationToken ct) => RunAsync(Path.GetTempPath(), "lfs install", ct);

    /// <summary>Short hash of HEAD, or "" when there is none.</summary>
    public static async Task<string> GetHeadShortAsync(string workDir, CancellationToken ct)
    {
        var r = await RunAsync(workDir, "rev-parse --short HEAD", ct).ConfigureAwait(false);
        // A failed rev-parse, such as in a repository without commits, yields "".
        return r.Success ? r.StdOut.Trim() : "";
    }

    /// <summary><paramref name="gitUrl"/> with user and token in it, when it is an http(s) URL.</summary>
    public static string BuildAuthenticatedUrl(string gitUrl, string username, string token)
    {
        // Relative, ssh and other non-http URLs are returned unchanged.
        if (!Uri.TryCreate(gitUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return gitUrl;
        // Escaping keeps ':', '@' or '/' in the credentials from ending the user part, e.g. user
        // "a@b" becomes "a%40b".
        return $"{uri.Scheme}://{Uri.EscapeDataString(username)}:{Uri.EscapeDataString(token)}@{uri.Authority}{uri.PathAndQuery}";
    }

    /// <summary>
    /// Synchronous and only for one-line version queries; any failure to start or a non-zero exit
    /// gives null.
    /// </summary>
    private static string? RunForLine(string args)
    {
        try
        {
            using var p = Start(Path.GetTempPath(), args);
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode == 0 ? output.Trim() : null;
        }
        catch (Exception)
        {
            return null; // git not on PATH
        }
    }

    private static Process Start(string workDir, string args)
    {
        // The arguments are one string, split by the Windows command-line rules.
        var psi = new ProcessStartInfo("git", args)
        {
            WorkingDirectory = workDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // Fail instead of asking for credentials: no terminal prompt, no askpass program, no credential manager dialog.
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        psi.Environment["GIT_ASKPASS"] = "";
        psi.Environment["SSH_ASKPASS"] = "";
        psi.Environment["GCM_INTERACTIVE"] = "never";
        // The same name and email serve as both author and committer.
        if (_identity is var (name, email))
        {
            psi.Environment["GIT_AUTHOR_NAME"] = psi.Environment["GIT_COMMITTER_NAME"] = name;
            psi.Environment["GIT_AUTHOR_EMAIL"] = psi.Environment["GIT_COMMITTER_EMAIL"] = email;
        }
        // Throws when git cannot be started; RunForLine catches that, RunAsync lets it through.
        var p = Process.Start(psi)!;
        // With stdin closed, anything git tries to read gets end of input at once instead of
        // waiting.
        p.StandardInput.Close();
        return p;
    }
}
