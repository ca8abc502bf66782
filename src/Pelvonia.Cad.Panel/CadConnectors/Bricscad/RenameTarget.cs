/*
 * Enumerates three object kinds, layout, block and layer, as rename targets.
 */
namespace Pelvonia.Cad.Panel.CadConnectors.Bricscad;

internal enum RenameTarget
{
	Layout,
	Block,
	Layer
}
