using Pelvonia.Cad.Panel.Interfaces;

namespace Pelvonia.Cad.Panel.CadConnectors.Autocad
{
    /// <summary>
    /// Factory for AutoCAD CAD bridge instances.
    /// </summary>
    internal static class CadBridgeFactoryAutocad
    {
        /// <returns>Always null while AutoCAD is not yet supported.</returns>
        public static IXDataCadBridge CreateAutocad()
        {
            // This method never returns a bridge, so callers must handle null for AutoCAD.
            try
            {
                // For now, return null as AutoCAD is not yet supported
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
