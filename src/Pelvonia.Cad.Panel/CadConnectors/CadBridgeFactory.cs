/*
 * Picks the XData bridge for the CAD application hosting the plug-in by searching the loaded
 * assemblies for the host's Application type. Create returns that bridge or null. When it returns
 * null, it has stored a reason in a static message, which GetUnavailableMessage then returns, so
 * read the message after calling Create.
 */
using Pelvonia.Cad.Panel.CadConnectors.Autocad;
using Pelvonia.Cad.Panel.CadConnectors.Bricscad;
using Pelvonia.Cad.Panel.Interfaces;

namespace Pelvonia.Cad.Panel.CadConnectors;

/// <summary>
/// Gives the XData bridge of the CAD application that hosts the plug-in.
/// </summary>
public static class CadBridgeFactory
{
    private static string _unavailableMessage = "";

    /// <summary>The running host's bridge, or null (see <see cref="GetUnavailableMessage"/>).</summary>
    public static IXDataCadBridge? Create()
    {
        try
        {
            switch (DetectCadApplication())
            {
                case CadApplicationType.BricsCAD:
                    return CadBridgeFactoryBricscad.CreateBricscad();
                case CadApplicationType.AutoCAD:
                    // The message is set before the factory call, so it is already in place if the
                    // AutoCAD factory returns null.
                    _unavailableMessage = "AutoCAD connector not yet implemented.";
                    return CadBridgeFactoryAutocad.CreateAutocad();
                default:
                    _unavailableMessage = "No CAD application detected (BricsCAD or AutoCAD).";
                    return null;
            }
        }
        catch (Exception ex)
        {
            // An exception from detection or from a host factory ends here, and its text becomes
            // the reason returned by GetUnavailableMessage.
            _unavailableMessage = "CAD API not available: " + ex.Message;
            return null;
        }
    }

    /// <summary>Why the last <see cref="Create"/> gave no bridge.</summary>
    public static string GetUnavailableMessage() => _unavailableMessage;

    private static CadApplicationType DetectCadApplication()
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        // GetType with throwOnError false returns null for assemblies lacking the type instead of
        // throwing. If both hosts' types are loaded, BricsCAD wins because it is checked first.
        if (assemblies.Any(a => a.GetType("Bricscad.ApplicationServices.Application", false) != null))
            return CadApplicationType.BricsCAD;
        if (assemblies.Any(a => a.GetType("Autodesk.AutoCAD.ApplicationServices.Application", false) != null))
            return CadApplicationType.AutoCAD;
        return CadApplicationType.None;
    }
}
