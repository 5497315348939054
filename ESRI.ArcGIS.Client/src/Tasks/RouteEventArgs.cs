namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Returned in the Route and Network Analysis tasks' Completed event.
    /// </summary>
    /// <exclude/>
    public sealed class RouteEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the barriers for the route task.
        /// </summary>
        public Graphic[] Barriers { get; private set; }
        /// <summary>
        /// Gets the polyline barriers for the route task.
        /// </summary>
        public Graphic[] PolylineBarriers { get; private set; }
        /// <summary>
        /// Gets the polygon barriers for the route task.
        /// </summary>
        public Graphic[] PolygonBarriers { get; private set; }
        /// <summary>
        /// Gets the messages for the last route task response. Contains informational, error and warning messages.
        /// </summary>
        public GPMessage[] Messages { get; private set; }
        /// <summary>
        /// Gets a collection of route results.
        /// </summary>
        public RouteResult[] RouteResults { get; private set; }
        /// <summary>
        /// These four sets are filled only by whichever analysis produced the event and are stored
        /// as given, so each may be null.
        /// </summary>
        public Graphic[] Facilities { get; private set; }
        public Graphic[] Incidents { get; private set; }
        public Graphic[] ServiceAreaPolygons { get; private set; }
        public Graphic[] ServiceAreaPolylines { get; private set; }

        /// <exclude/>
        internal RouteEventArgs(Graphic[] barriers, Graphic[] polylineBarriers, Graphic[] polygonBarriers, Graphic[] facilities, Graphic[] incidents, GPMessage[] messages, RouteResult[] routeResults, Graphic[] serviceAreaPolygons, Graphic[] serviceAreaPolylines, object userToken)
            : base(userToken)
        {
            // Every array is kept by reference without being copied, so later changes to the
            // caller's arrays show up here.
            Barriers = barriers;
            PolylineBarriers = polylineBarriers;
            PolygonBarriers = polygonBarriers;
            Facilities = facilities;
            Incidents = incidents;
            Messages = messages;
            RouteResults = routeResults;
            ServiceAreaPolygons = serviceAreaPolygons;
            ServiceAreaPolylines = serviceAreaPolylines;
        }
    }
}
