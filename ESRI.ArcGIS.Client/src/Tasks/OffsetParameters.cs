using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Defines the parameters of OffsetCurve and OffsetPolygon method of Mensuration task.
    /// </summary>
    public sealed class OffsetParameters
    {
        /// <summary>
        /// The offset distance.
        /// </summary>
        public double OffsetDistance { get; set; }

        /// <summary>
        /// The unit of offset distance.
        /// </summary>
        public LinearUnit? OffsetUnit { get; set; }

        /// <summary>
        /// Indicates how the corners are offset.
        /// </summary>
        public GeometryOffset OffsetHow { get; set; }

        /// <summary>
        /// Value of BevelRatio property in [1, 10] range. The geometry is offset with a ratio of the supplied distance.
        /// This determines how far a corner will be offset when the OffsetHow is set to GeometryOffset.BevelledWithDistanceRatio.
        /// </summary>
        public double BevelRatio { get; set; }

        /// <summary>
        /// If true, the result of offset is simplified. 
        /// </summary>
        public bool Simplify { get; set; }
    }
}
