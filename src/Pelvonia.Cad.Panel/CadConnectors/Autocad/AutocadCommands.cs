/*
 * Registers the KOJTOCAD command, which opens the palette and writes any exception from that to
 * the active drawing's command line instead of letting it escape.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Pelvonia.Cad.Panel.CadConnectors.Autocad
{
    /// <summary>
    /// AutoCAD commands of the plug-in.
    /// </summary>
    public sealed class AutocadCommands
    {
        [CommandMethod("KOJTOCAD")]
        public void ShowPelvoniaOdooPalette()
        {
            try
            {
                AutocadPaletteManager.Show();
            }
            catch (System.Exception ex)
            {
                // With no drawing open, the error message is dropped.
                Document? doc = Application.DocumentManager?.MdiActiveDocument;
                doc?.Editor?.WriteMessage($"\npelvonia.cad error: {ex.Message}\n");
            }
        }
    }
}
