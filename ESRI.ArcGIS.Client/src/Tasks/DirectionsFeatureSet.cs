using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Tasks 
{
	/// <summary>
	/// Represents directions driving directions, returned from the 
	/// <see cref="ESRI.ArcGIS.Client.Tasks.RouteTask.ProcessAsync(RouteParameters, object)">Solve method</see> 
	/// of a RouteTask.
	/// </summary>
	/// <since>2.0</since>
    public sealed class DirectionsFeatureSet : FeatureSet
    {
        /// <summary>
        /// Gets or sets the extent of the <see cref="ESRI.ArcGIS.Client.Tasks.DirectionsFeatureSet"/>.
        /// </summary>
        /// <since>2.0</since>
        public ESRI.ArcGIS.Client.Geometry.Envelope Extent { get; set; }
        /// <summary>
        /// Gets or sets the merged geometry of the <see cref="ESRI.ArcGIS.Client.Tasks.DirectionsFeatureSet"/>.
        /// </summary>
        /// <since>2.0</since>
        public ESRI.ArcGIS.Client.Geometry.Polyline MergedGeometry { get; set; }
        /// <summary>
        /// Gets or sets the route Id of the <see cref="ESRI.ArcGIS.Client.Tasks.DirectionsFeatureSet"/>.
        /// </summary>
        /// <since>2.0</since>
        public int RouteID { get; set; }
        /// <summary>
        /// Gets or sets the route name of the <see cref="ESRI.ArcGIS.Client.Tasks.DirectionsFeatureSet"/>.
        /// </summary>
        /// <since>2.0</since>
        public string RouteName { get; set; }
        /// <summary>
        /// Gets or sets the total drive time of the <see cref="ESRI.ArcGIS.Client.Tasks.DirectionsFeatureSet"/>.
        /// </summary>
        /// <since>2.0</since>
        public double TotalDriveTime { get; set; }
        /// <summary>
        /// Gets or sets the total length of the <see cref="ESRI.ArcGIS.Client.Tasks.DirectionsFeatureSet"/>.
        /// </summary>
        /// <since>2.0</since>
        public double TotalLength { get; set; }
        /// <summary>
        /// Gets or sets the total time of the <see cref="ESRI.ArcGIS.Client.Tasks.DirectionsFeatureSet"/>.
        /// </summary>
        /// <since>2.0</since>
        public double TotalTime { get; set; }
	}
}
