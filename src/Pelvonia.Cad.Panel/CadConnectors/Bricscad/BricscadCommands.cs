/*
 * Registers the KOJTOCAD command, which opens the palette through BricscadPaletteManager.Show and
 * logs any failure to a file.
 */
using System;
using Bricscad.ApplicationServices;
using Teigha.Runtime;

namespace Pelvonia.Cad.Panel.CadConnectors.Bricscad;

public sealed class BricscadCommands
{
    [CommandMethod("KOJTOCAD")]
    public void ShowPelvoniaOdooPalette()
    {
        try
        {
            BricscadPaletteManager.Show();
        }
        catch (System.Exception ex)
        {
            BricscadCadApp.LogErrorToFile("KOJTOCAD", ex);
            // The error is also echoed on the active drawing's command line, and only when a
            // drawing is open.
            Document? doc = Application.DocumentManager?.MdiActiveDocument;
            doc?.Editor?.WriteMessage($"\npelvonia.cad error: {ex.Message}\n");
        }
    }
}
