using System.Runtime.CompilerServices;

namespace Pelvonia.Cad.Tests;

/// <summary>Points the user's folders (settings, logs, git) at a temp folder before any test runs.
/// They must exist: GetFolderPath answers "" for a missing folder.</summary>
internal static class TempUserFolders
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "pelvonia-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName);
    }

    /// <summary>A new empty folder under the temp home.</summary>
    public static string NewFolder()
    {
        var path = Path.Combine(Home, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
