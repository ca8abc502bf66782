using Pelvonia.Cad.Panel.Constants;

namespace Pelvonia.Cad.Panel.CadConnectors;

public enum CadApplicationType
{
	Unknown = 0,
	None = 1,
	BricsCAD = 2,
	AutoCAD = 3
}
