using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Structure containing the results of a route between stops
    /// </summary>
    public sealed class RouteResult
    {
        /// <summary>
        /// Instances are created only inside this library. Stops may come back in a different order
        /// from the input, arranged in trip order.
        /// </summary>
        internal RouteResult(DirectionsFeatureSet directions, Graphic route, string routeName, IList<Graphic> stops)
        {
            this.Directions = directions;
            this.Route = route;
            this.RouteName = routeName;
            this.Stops = stops;
        }

        /// <summary>
        /// A FeatureSet of maneuvers describing the directions
        /// </summary>
        public DirectionsFeatureSet Directions { get; internal set; }
        /// <summary>
        /// A polyline Graphic of the route found
        /// </summary>
        public Graphic Route { get; internal set; }
        /// <summary>
        /// A string describing the route
        /// </summary>
        public string RouteName { get; internal set; }
        /// <summary>
        /// An IList of the input stops, possibly sorted so that they comprise the trip in order
        /// </summary>
        public IList<Graphic> Stops { get; internal set; }
    }
}
