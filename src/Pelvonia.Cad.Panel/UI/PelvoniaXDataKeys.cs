namespace Pelvonia.Cad.Panel.UI
{
    /// <summary>
    /// Keys for Pelvonia XData stored in the CAD-native XData container.
    /// Keeping them centralized avoids magic strings in the Mask UI.
    /// </summary>
    internal static class PelvoniaXDataKeys
    {
        /// <summary>
        /// This name is written into drawings as the xdata application name. Changing it hides data
        /// stored under the old name.
        /// </summary>
        public const string AppName = "pelvonia.cad";

        /// <summary>
        /// These keys are persisted in drawings. Renaming one stops existing data from being read.
        /// </summary>
        public const string ComponentName = "COMPONENT_NAME";
        public const string OtherData = "OTHER_DATA";

        public const string PelvoniaObjectType = "PELVONIA_OBJECT_TYPE";
        public const string PartNumber = "PART_NUMBER";
        public const string Coating = "COATING";
        public const string Weight = "WEIGHT";
        public const string OtherInfo = "OTHER_INFO";
    }
}
