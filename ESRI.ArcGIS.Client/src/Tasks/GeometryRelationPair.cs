namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// A pair of geometries that satisfy the relation asked of the geometry service: the index of
    /// a geometry in the first list and of one in the second.
    /// </summary>
    public sealed class GeometryRelationPair
    {
        internal GeometryRelationPair(int geometry1Index, int geometry2Index)
        {
            Geometry1Index = geometry1Index;
            Geometry2Index = geometry2Index;
        }

        /// <summary>
        /// Gets the index of the geometry in the first list.
        /// </summary>
        public int Geometry1Index { get; private set; }

        /// <summary>
        /// Gets the index of the geometry in the second list.
        /// </summary>
        public int Geometry2Index { get; private set; }
    }
}
