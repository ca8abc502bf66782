using System;
using System.IO;
using Pelvonia.Cad.Panel.Constants;
using Pelvonia.Cad.Panel.UI;
using Teigha.Runtime;

[assembly: ExtensionApplication(typeof(Pelvonia.Cad.Panel.CadConnectors.Bricscad.BricscadCadApp))]

namespace Pelvonia.Cad.Panel.CadConnectors.Bricscad;

/// <summary>
/// BricsCAD extension application: reopens the palette after a reload and saves its state at shutdown.
/// </summary>
public sealed class BricscadCadApp : IExtensionApplication
{
    /// <summary>
    /// Reopens the palette only when the stored settings say it was open at the last shutdown.
    /// </summary>
    public void Initialize()
    {
        try
        {
            if (PelvoniaCadSettingsStore.GetPaletteWasOpen())
                BricscadPaletteManager.Show();
        }
        catch (System.Exception ex)
        {
            // Exceptions are logged instead of escaping into BricsCAD while it loads the
            // extension.
            LogErrorToFile("Initialize", ex);
        }
    }

    /// <summary>
    /// Stores whether the palette is visible so the next Initialize can reopen it.
    /// </summary>
    public void Terminate() => BricscadPaletteManager.PersistVisibilityOnShutdown();

    /// <summary>Appends the error to the daily log file the panel also writes.</summary>
    public static void LogErrorToFile(string context, System.Exception ex)
    {
        try
        {
            var dir = PathConstants.GetLogDirectory();
            Directory.CreateDirectory(dir);
            // The file name carries the local date, so each day gets its own log; every line is
            // stamped with local time and the full exception text.
            File.AppendAllText(Path.Combine(dir, $"pelvonia_cad_{DateTime.Now:yyyy-MM-dd}.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}: {ex}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never throw.
        }
    }
}
