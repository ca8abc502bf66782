namespace Pelvonia.Cad.Panel.Interfaces
{
    /// <summary>
    /// A point in drawing coordinates, independent of the CAD host's geometry types.
    /// </summary>
    public readonly struct Point3D
    {
        /// <summary>
        /// Immutable: the coordinates are set only here.
        /// </summary>
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }
}
