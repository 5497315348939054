using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Tasks {
    /// <summary>
    /// Defines parameters for creating buffer graphics around input geometries.
    /// </summary>
    public class BufferParameters {
        /// <summary>
        /// Both lists are created once and exposed read-only, so callers add items to them and they
        /// are never null.
        /// </summary>
        private List<double> distances = new List<double>();
        private List<Graphic> features = new List<Graphic>();

        /// <summary>
        /// Graphics that are used to generate buffers.
        /// </summary>
        public List<Graphic> Features {
            get { return features; }
        }
        /// <summary>
        /// Distance values to generate buffers.
        /// </summary>
        public List<double> Distances {
            get { return distances; }
        }
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
        public SpatialReference BufferSpatialReference { get; set; }
        public SpatialReference OutSpatialReference { get; set; }
        /// <summary>
        /// When true, the results are merged into one buffer rather than one per feature and
        /// distance.
        /// </summary>
        public bool UnionResults { get; set; }
        /// <summary>
        /// Specifies a unit for buffer distance values. 
        /// </summary>
        public LinearUnit? Unit { get; set; }

        /// <summary>
        /// If true, then the output buffers are always geodesic polygons with vertices of a constant density.
        /// </summary>
        public bool Geodesic { get; set; }
    }
}
