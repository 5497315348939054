using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Client;
using System.Runtime.Serialization.Json;
using ESRI.ArcGIS.Client.Tasks;
using System.Globalization;

namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// Contains the route parameters.
  /// </summary>
  public sealed class RouteParameters : BaseRouteParameters
  {
    /// <summary>
    /// Initializes a new instance of the RouteParameters class.
    /// </summary>
    public RouteParameters()
    {
      // These defaults differ from the bool default of false. FindBestSequence, ReturnDirections
      // and ReturnStops are not set here, so they start as false. The nullable StartTime starts as
      // null, and the reference-typed settings start as null. DirectionsLengthUnits starts at its
      // enum's default value.
      IgnoreInvalidLocations = true;
      PreserveFirstStop = true;
      PreserveLastStop = true;
      UseHierarchy = true;
      // This false matches the bool default, so the assignment only states the intent. Removing it
      // changes nothing.
      UseTimeWindows = false;
      ReturnRoutes = true;
    }

    /// <summary>
    /// Gets or sets stop points used for finding the route.
    /// </summary>
    public IEnumerable<Graphic> Stops { get; set; }

    /// <summary>
    /// Gets or sets a HTTP URL specifices the location of a file containing stop points.
    /// </summary>
    public Uri StopsUrl { get; set; }

    /// <summary>
    /// Gets or sets the preferred language for the directions text.
    /// </summary>
    public CultureInfo DirectionsLanguage { get; set; }

    /// <summary>
    /// Gets or sets the length unit for reporting driving distance instructions.
    /// </summary>
    public esriUnits DirectionsLengthUnits { get; set; }

    /// <summary>
    /// Gets or sets this parameter specifies the unit of time which is used for travel-time based driving directions.
    /// </summary>
    public string DirectionsTimeAttribute { get; set; }

    /// <summary>
    /// Set to true to find the best sequence of stop points based on travel cost from the first to last stop point; otherwise set to false. 
    /// </summary>
    public bool FindBestSequence { get; set; }

    /// <summary>
    /// Set to true to disregard poorly located stop points; otherwise set to false.
    /// </summary>
    public bool IgnoreInvalidLocations { get;  set; }

    /// <summary>
    /// Set to true if the first stop point is fixed and must be preserved in the best sequence of stop points based on travel cost; otherwise set to false.
    /// </summary>
    public bool PreserveFirstStop { get; set; }

    /// <summary>
    /// Set to true if the last stop point is fixed and must be preserved in the best sequence of stop points based on travel cost; otherwise set to false.
    /// </summary>
    public bool PreserveLastStop { get; set; }

    /// <summary>
    /// Set to true to return driving directions; otherwise set to false.
    /// </summary>
    public bool ReturnDirections { get; set; }

    /// <summary>
    /// Set to true to return route geometries; otherwise set to false.
    /// </summary>
    public bool ReturnRoutes { get; set; }

    /// <summary>
    /// Set to true to return sequence stop points; otherwise set to false.
    /// </summary>
    public bool ReturnStops { get; set; }

    /// <summary>
    /// Gets or sets the date and time of the start of the route.
    /// </summary>
    public DateTime? StartTime { get; set; }

    /// <summary>
    /// Set to true to use a stop point keywords for stopping different types of point for road level. Set to false to use only onLine stopping points.
    /// </summary>
    public bool UseHierarchy { get; set; }

    /// <summary>
    /// Set to true to use the network attributes StartTimeField and EndTimeField as time windows for cost evaluation; other set it to false.
    /// </summary>
    public bool UseTimeWindows { get; set; }
  }
}
