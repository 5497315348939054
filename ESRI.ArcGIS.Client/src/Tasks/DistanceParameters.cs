namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Specifies parameters for calculating the distance between two geometries.
    /// </summary>
    public sealed class DistanceParameters
    {
        /// <summary>
        /// Gets or sets the distance unit used in the GeometryService.Distance calculation.
        /// </summary>
        public LinearUnit? DistanceUnit
        {
            // Null leaves the unit unset so the service applies its own default unit.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether the distance is calculated along a geodesic or non-geodesic path.
        /// </summary>
        public bool Geodesic
        {
            get;
            set;
        }
    }
}
