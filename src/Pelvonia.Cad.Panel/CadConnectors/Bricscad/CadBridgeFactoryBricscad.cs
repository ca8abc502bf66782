/*
 * Supplies the BricsCAD implementation of IXDataCadBridge, returning a new BricscadCadBridge on
 * every call.
 */
using Pelvonia.Cad.Panel.Interfaces;
using Bricscad.ApplicationServices;

namespace Pelvonia.Cad.Panel.CadConnectors.Bricscad;

internal static class CadBridgeFactoryBricscad
{
    public static IXDataCadBridge CreateBricscad() => new BricscadCadBridge();
}
