using System;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceModel.Channels;
using ESRI.ArcGIS.Client.Bing.RouteService;
using ESRI.ArcGIS.Client.Geometry;


namespace ESRI.ArcGIS.Client.Bing
{
  /// <summary>
  /// Client for Bing routing Service.
  /// </summary>
  /// <remarks>
  /// Set the necessary properties on the Routing object before calling a Route method.
  /// </remarks>
  /// <example>
  /// <para>This example demonstrates how to get a simple directions route between three points.</para>
  /// <code>
  /// var routing = new Routing(BingKey);
  /// <para></para>
  /// var waypoints = new List&lt;MapPoint&gt; {
  ///     new MapPoint(7756160.841465647, 2483382.227575358, new SpatialReference(102100)),
  ///     new MapPoint(7083751.48701623, -163524.48546174723, new SpatialReference(102100)),
  ///     new MapPoint(-8408799.275146681, 4773519.318806006, new SpatialReference(102100))
  ///     };
  /// <para></para>
  /// //First overload
  /// var results = routing.Route(waypoints);
  /// DoWork(results, null);
  /// <para></para>
  /// //Second overload
  /// routing.Route(waypoints, DoWork);
  /// <para></para>
  /// void DoWork(object sender, EventArgs e)
  /// {
  ///   RouteResponse response = sender as RouteResponse ?? ((CalculateRouteCompletedEventArgs)e).Result;
  ///   var geometries = from route in response.Result.Routes
  ///                    from leg in route.RoutePath.Lines
  ///                    select new Polyline
  ///                    {
  ///                       Paths = new ObservableCollection&lt;PointCollection&gt; {
  ///                       leg.Path.ToPointCollection() },
  ///                       SpatialReference =
  ///                       new SpatialReference(Map.WKID) };
  ///  <para></para>
  ///  var graphics = from geometry in geometries
  ///                 select new Graphic { Geometry = geometry };
  ///  <para></para>
  ///  GraphicsLayer routeGraphicsLayer =
  ///                 Map.Layers["myGraphicsLayer"] as GraphicsLayer;
  ///  <para></para>
  ///  foreach (Graphic g in graphics)
  ///  {
  ///     routeGraphicsLayer.Graphics.Add(g);
  ///  }
  /// }
  /// </code>
  /// </example>
  public class Routing
  {
    /// <summary>
    /// Endpoints carry no scheme. createClient prefixes the scheme field when no configured
    /// endpoint can be used.
    /// </summary>
    const string stagingEndpoint = "://staging.dev.virtualearth.net/webservices/v1/routeservice/routeservice.svc";
    const string productionEndpoint = "://dev.virtualearth.net/webservices/v1/routeservice/routeservice.svc";

    /// <summary>
    /// Prefixed to the endpoint constants. A value of "https" also switches the fallback binding to
    /// transport security, which the binding needs before it accepts an https address.
    /// </summary>
    string scheme = "http";
    string vetoken = null;

    /// <summary>
    /// Initializes a new instance of the Routing class.
    /// </summary>
    /// <param name="token">Key to Bing Maps.</param>
    public Routing(string token) : this(token, ServerType.Production)
    {
    }
    /// <summary>
    /// Initializes a new instance of the Routing class.
    /// </summary>
    /// <param name="token">Key to Bing maps.</param>
    /// <param name="servertype">Indicates production or staging mode.</param>
    public Routing(string token, ServerType servertype)
    {
      // Defaults are en-US culture, driving, minimum time and no traffic. Callers can change each
      // one through the properties before a Route call.
      vetoken = token;
      Culture = new CultureInfo("en-US");
      TravelMode = TravelMode.Driving;
      Optimization = RouteOptimization.MinimizeTime;
      TrafficUsage = TrafficUsage.None;
      this.ServerType = servertype;
    }

    /// <summary>
    /// Gets or sets an enumeration value that indicates whether to use the production endpoint or the staging endpoint.
    /// </summary>
    public ServerType ServerType { get; set; }
    /// <summary>
    /// Gets or sets the culture of the request that indicates the preferred language.
    /// </summary>
    public CultureInfo Culture { get; set; }
    /// <summary>
    /// Gets or sets the type of transport that is used for routing purposes.
    /// </summary>
    public TravelMode TravelMode { get; set; }
    /// <summary>
    /// Gets or sets a value that indicates what kind of route is calculated.
    /// </summary>
    public RouteOptimization Optimization { get; set; }
    /// <summary>
    /// Gets or sets a value that indicates whether and how traffic affects the route.
    /// </summary>
    public TrafficUsage TrafficUsage { get; set; }

    /// <summary>
    /// Returns a route between two or more map points.
    /// </summary>
    /// <param name="waypoints">The map points to route through.</param>
    public RouteResponse Route(IEnumerable<MapPoint> waypoints)
    {
      // Conversion runs before any client is created, so an unsupported spatial reference throws
      // ArgumentException and nothing is sent.
      return route(CreateWaypoints(waypoints));
    }

    /// <summary>
    /// Returns a route between two or more route waypoints.
    /// </summary>
    /// <param name="waypoints">The waypoints to route through.</param>
    public RouteResponse Route(IEnumerable<Waypoint> waypoints)
    {
      return route(waypoints);
    }

    private RouteResponse route(IEnumerable<Waypoint> waypoints)
    {
      // A new client is made for every call, so requests share no client state.
      var client = createClient();
      return client.CalculateRoute(ConfigureRouteRequest(waypoints));
    }

    /// <summary>
    /// Initiate an async update of the current object.
    /// </summary>
    /// <param name="waypoints">The map points to route through.</param>
    /// <param name="onComplete">The event handler that receives the event.</param>
    public void Route(IEnumerable<MapPoint> waypoints, EventHandler<CalculateRouteCompletedEventArgs> onComplete)
    {
      route(CreateWaypoints(waypoints), onComplete);
    }

    /// <summary>
    /// Initiate an async update of the current object.
    /// </summary>
    /// <param name="waypoints">The waypoints to route through.</param>
    /// <param name="onComplete">The event handler that receives the event.</param>
    public void Route(IEnumerable<Waypoint> waypoints, EventHandler<CalculateRouteCompletedEventArgs> onComplete)
    {
      route(waypoints, onComplete);
    }

    private void route(IEnumerable<Waypoint> waypoints, EventHandler<CalculateRouteCompletedEventArgs> onComplete)
    {
      var client = createClient();
      // Each client is new, so this handler is attached exactly once and fires only for this
      // request.
      client.CalculateRouteCompleted += new EventHandler<CalculateRouteCompletedEventArgs>(routeService_CalculateRouteCompleted);
      // The caller's callback travels as the async user state.
      // routeService_CalculateRouteCompleted reads it back from UserState.
      client.CalculateRouteAsync(ConfigureRouteRequest(waypoints), onComplete);
    }

    private RouteRequest ConfigureRouteRequest(IEnumerable<Waypoint> waypoints)
    {
      var request = new RouteRequest();
      request.Credentials = new Credentials();
      request.Credentials.Token = vetoken;
      // A null Culture sends no culture name instead of throwing.
      request.Culture = Culture == null ? null : Culture.Name;
      // Waypoints are copied in enumeration order, which is the order the route visits them. An
      // empty sequence is not rejected here.
      request.Waypoints = new System.Collections.ObjectModel.ObservableCollection<Waypoint>();
      foreach (var waypoint in waypoints)
      {
        request.Waypoints.Add(waypoint);
      }
      // RoutePathType.Points asks the service to return the path geometry, which callers read from
      // RoutePath.
      request.Options = new RouteOptions() { Mode = TravelMode, Optimization = Optimization, TrafficUsage = TrafficUsage, RoutePathType=RoutePathType.Points};
      return request;
    }

    private RouteServiceClient createClient()
    {
      // An endpoint named "BasicHttpBinding_IRouteService" in the application configuration is
      // tried first. If creating it throws, the binding and address are built in code instead.
      try
      {
        return new RouteServiceClient("BasicHttpBinding_IRouteService");
      }
      catch 
      {
        var binding = new System.ServiceModel.BasicHttpBinding();
        // Both limits are raised to int.MaxValue (2147483647) so long routes with many path points
        // are not rejected by the default 65536-byte receive quota.
        binding.MaxBufferSize = int.MaxValue;
        binding.MaxReceivedMessageSize = 2147483647;
        binding.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.None;

        System.ServiceModel.EndpointAddress address;
        if (this.ServerType == ServerType.Staging)
        {
          address = new System.ServiceModel.EndpointAddress(this.scheme + stagingEndpoint);
        }
        else
        {
          address = new System.ServiceModel.EndpointAddress(this.scheme + productionEndpoint);
        }

        if (this.scheme == "https")
        {
          binding.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
        }
        return new RouteServiceClient(binding, address);
      }
    }

    /// <summary>
    /// Only points in WKID 4326, used as they are, or in Web Mercator 102100, converted to
    /// geographic, are accepted. Any other spatial reference throws ArgumentException for the whole
    /// call, because the list is complete before the request is built.
    /// </summary>
    private static List<Waypoint> CreateWaypoints(IEnumerable<MapPoint> waypoints)
    {
      var coll = new List<Waypoint>();
      foreach (var mappoint in waypoints)
      {
        MapPoint point = null;

        if ((mappoint.SpatialReference != null) && mappoint.SpatialReference.WKID == 4326)
        {
          point = mappoint;
        }
        else if (SpatialReference.AreEqual(mappoint.SpatialReference, new SpatialReference(102100), false))
        {
          point = Transform.WebMercatorToGeographic(mappoint);
        }
        else
        {
          throw new ArgumentException(Properties.Resources.Routing_InvalidSpatialReference, "MapPoint");
        }

        // X is longitude and Y is latitude. A 4326 point with X = -122.3 and Y = 47.6 becomes
        // Longitude -122.3, Latitude 47.6.
        var location = new Location() { Longitude = point.X, Latitude = point.Y };
        coll.Add(new Waypoint() { Location = location });
      }
      return coll;
    }

    /// <summary>
    /// UserState holds the onComplete passed to CalculateRouteAsync. It is invoked with this
    /// Routing as sender. If no callback was given, the result is dropped.
    /// </summary>
    void routeService_CalculateRouteCompleted(object sender, CalculateRouteCompletedEventArgs e)
    {
      EventHandler<CalculateRouteCompletedEventArgs> handler = e.UserState as EventHandler<CalculateRouteCompletedEventArgs>;
      if (handler != null) handler(this, e);
    }
  }
}
