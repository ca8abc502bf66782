namespace Pelvonia.Cad.Panel.CadConnectors
{
    /// <summary>
    /// Specifies the detected CAD application type.
    /// </summary>
    public enum CadApplicationType
    {
        /// <summary>
        /// Unknown or not initialized.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// No CAD application detected.
        /// </summary>
        None = 1,

        /// <summary>
        /// BricsCAD application detected.
        /// </summary>
        BricsCAD = 2,

        /// <summary>
        /// AutoCAD application detected.
        /// </summary>
        AutoCAD = 3
    }
}
