using System.IO;

namespace Pelvonia.Cad.Panel.Constants;

/// <summary>
/// Folders the plug-in writes to and is loaded from.
/// </summary>
internal static class PathConstants
{
    /// <summary>Folder of the daily log files, in the user's local application data.</summary>
    public static string GetLogDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pelvonia.Cad", "Logs");

    /// <summary>Folder the plug-in DLL was loaded from.</summary>
    public static string GetDllDirectory() =>
        Path.GetDirectoryName(typeof(PathConstants).Assembly.Location) ?? AppContext.BaseDirectory;
}
