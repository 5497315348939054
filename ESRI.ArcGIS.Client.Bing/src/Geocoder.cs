using System;
using System.Globalization;
using System.ServiceModel.Channels;
using ESRI.ArcGIS.Client.Bing.GeocodeService;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Bing
{
  /// <summary>
  /// Client for Microsoft Bing Geocoding Service.
  /// </summary>
  /// <example>
  /// <para>This example demonstrates how to geocode a point [both overloads].</para>
  /// <code>
  /// // Declare a Geocoder object
  ///  var geocoder = new Geocoder(BingKey);
  /// <para></para>
  ///  // Address is a string holding the address to find.
  ///  GeocodeResponse geocodeResult = geocoder.Geocode(Address);
  /// <para></para>
  ///  // Access geocoded results
  ///  var result = geocodeResult.Results.First();
  /// <para></para>
  ///  // Retrieve lat/lon from geocode result
  ///  var point = (MapPoint)result.GetLocationPoint();
  ///  var matchcode = result.MatchCodes.FirstOrDefault() ?? MatchCode.Good;
  /// <para></para>
  ///  //Convert Lat/Lon of the geocoded address into a map coordinate system
  ///  point = Transform.GeographicToWebMercator(point);
  /// <para></para>
  ///  //Grab the map's graphics layer
  /// GraphicsLayer gl = Map.Layers["theLayer"] as GraphicsLayer;
  /// <para></para>
  ///  //Add a graphic with our geocoded lat/lon
  ///  gl.Add(new Graphic
  ///  { Geometry = point, Symbol = markerSymbol, Attributes = { { "match", matchcode } } });
  /// <para></para>
  /// <para></para>
  ///  //Pan the map to the geocoded location
  ///  Map.PanTo(point, Map.ZoomLevel, null);
  /// <para></para>
  /// <para> // Alternatively, you can declare a callback function and use the async method to make the request:</para>
  ///  geocoder.Geocode(address, (s, e) => DoWork(e.Result, e));
  ///  geocoder.Geocode(address2, DoWork);
  /// <para></para>
  ///  void DoWork(object s, EventArgs e)
  ///  {
  ///  if(e == null || s == null) throw new Exception();
  ///  var geocodeResult = (s  as GeocodeResponse) ??
  ///                                  ( (GeocodeCompletedEventArgs)e).Result;
  /// <para></para>
  ///  geocodeResult.Results.ToList().ForEach( ( result) => {
  /// <para></para>
  ///  // Retrieve lat/lon from geocode result
  /// <para></para>
  ///   var point = (MapPoint) result.GetLocationPoint();
  ///   var matchcode = result.MatchCodes == null ? MatchCode.Good :
  ///                                   result.MatchCodes.First();
  /// <para></para>
  ///   //Convert Lat/Lon of the geocoded address into a map coordinate system
  ///   point = Transform.GeographicToWebMercator(point);
  /// <para></para>
  ///   // Add a graphic with our geocoded lat/lon
  ///  var graphic = new Graphic {
  ///   Geometry = point,
  ///   Symbol = MarkerSymbol,
  ///   Attributes = { {"Address", result.DisplayName}, {"match", matchcode } }
  ///  };
  /// <para></para>
  ///  // Grab the map graphics' layer and add the graphic
  ///  GraphicsLayer gl = Map.Layers["Search"] as GraphicsLayer;
  ///  gl.Add(graphic);
  ///  // Zoom to the geocoded location
  ///  Map.PanTo(point, Map.ZoomLevel, null);
  ///  });
  /// <para></para>
  /// }
  /// </code>
  /// <para></para>
  /// <para>This example demonstrates how to reverse geocode a point [both overloads].</para>
  /// <code>
  ///  // Bing geocoding is in WGS 1984 [wkid:4326] - lat/lons
  ///  mp = new MapPoint(-8408799.3050372042, 4773519.0325900652,
  ///                         new SpatialReference(102100)) as MapPoint;
  /// <para></para>
  ///  // Attempt to reverse geocode
  /// var geocoder = new Geocoder(BingKey);
  /// <para></para>
  ///  // 1. Simplest way - use the blocking method:
  ///  var geocodeResult = geocoder.ReverseGeocode(mp);
  ///     var result = geocodeResult.Results.First(); // There may be more than one.
  ///     string address = result.DisplayName; // Get the address of the address.
  ///     //Create a graphic on the graphics layer
  ///     GraphicsLayer gl = Map.Layers["Search"] as GraphicsLayer;
  ///     Graphic graphic = new Graphic {
  ///     Geometry = mp,
  ///     Symbol = Map.Resources["Marker"] as ISymbol,
  ///     Attributes = { {"Address", address} }
  ///     };
  ///     gl.Add(graphic);
  ///     // Zoom to the geocoded address
  ///     Map.PanTo((MapPoint)graphic.Geometry);
  ///  // 2. Alternatively, you can use the async method to make the request:
  ///  geocoder.ReverseGeocode(mp, (s, e) => DoWork(e.Result, e));
  ///  geocoder.ReverseGeocode(mp, DoWork, -9000);
  /// <para></para>
  ///  void DoWork(object s, EventArgs e)
  ///  {
  ///    if(e == null || s == null) throw new Exception();
  ///    var geocodeResult = (s as GeocodeResponse) ??
  ///                                     ( (ReverseGeocodeCompletedEventArgs)e).Result;
  ///    geocodeResult.Results.ToList().ForEach( ( result) => {
  ///     string address = result.DisplayName; // Get the address of the address.
  ///     // Create a graphic on the graphics layer
  ///     GraphicsLayer gl = Map.Layers["Search"] as GraphicsLayer;
  ///     Graphic graphic = new Graphic {
  ///     Geometry = mp,
  ///     Symbol = MarkerSymbol,
  ///     Attributes = { {"Address", address} }
  ///     };
  ///     gl.Add(graphic);
  ///     // Zoom to the geocoded address
  ///     Map.PanTo((MapPoint)graphic.Geometry);
  ///   });
  /// }
  /// </code>
  /// </example>
  public class Geocoder
  {
    /// <summary>
    /// Prefixed to the endpoint constants in createClient. "https" also switches the fallback
    /// binding to transport security.
    /// </summary>
    string scheme = "http";
    const string stagingEndpoint = "://staging.dev.virtualearth.net/webservices/v1/geocodeservice/GeocodeService.svc";
    const string productionEndpoint = "://dev.virtualearth.net/webservices/v1/geocodeservice/GeocodeService.svc";
    string vetoken = null;

    /// <summary>
    /// Initializes a new instance of the Geocoder class.
    /// </summary>
    /// <param name="token">Key to Bing Maps.</param>
    /// <param name="servertype">Indicates production or staging mode.</param>
    public Geocoder(string token, ServerType servertype)
    {
      // Defaults are production, en-US and High minimum confidence, so lower-confidence matches
      // are filtered out unless MinimumConfidence is lowered.
      vetoken = token;
      ServerType = servertype;
      Culture = new CultureInfo("en-US");
      MinimumConfidence = Confidence.High;
    }

    /// <summary>
    /// Initializes a new instance of the Geocoder class.
    /// </summary>
    /// <param name="token">Key to Bing Maps.</param>
    public Geocoder(string token)
      : this(token, ServerType.Production)
    {
    }


    #region Properties

    /// <summary>
    /// Gets or sets an enumeration value that indicates whether to use the production endpoint or the staging endpoint.
    /// </summary>
    public ServerType ServerType { get; set; }
    /// <summary>
    /// Gets or sets the culture of the request that indicates the preferred language.
    /// </summary>
    public CultureInfo Culture { get; set; }
    /// <summary>
    /// Gets or sets a value that indicates the minimum confidence level for locations returned by the Microsoft Bing geocodeing service.
    /// </summary>
    public Confidence MinimumConfidence { get; set; }

    #endregion


    /// <summary>
    /// Returns locations that match a specified address.
    /// </summary>
    /// <param name="address">A string containing all relevant address information. </param>
    public GeocodeResponse Geocode(string address)
    {
      GeocodeRequest geocodeRequest;
      GeocodeServiceClient geocodeService;
      // Each call builds a new request and a new client, and it blocks until the service answers.
      ConfigureGeocodeRequest(address, out geocodeRequest, out geocodeService);
      return geocodeService.Geocode(geocodeRequest);
    }

    /// <summary>
    /// Returns address information for a specified geographic location.
    /// </summary>
    /// <param name="point">A MapPoint that identifies a geographic location. </param>
    public GeocodeResponse ReverseGeocode(MapPoint point)
    {
      ReverseGeocodeRequest geocodeRequest;
      GeocodeServiceClient geocodeService;
      ConfigureReverseGecodeRequest(point, out geocodeRequest, out geocodeService);
      return geocodeService.ReverseGeocode(geocodeRequest);
    }


    /// <summary>
    /// Returns locations that match a specified address.
    /// </summary>
    /// <param name="address">A string containing all relevant address information. </param>
    /// <param name="onComplete">The event handler that receives the event.</param>
    public void Geocode(string address, EventHandler<GeocodeCompletedEventArgs> onComplete)
    {
      // A null user state is passed on. The completed handler still receives the packed array, so
      // unpacking works either way.
      Geocode(address, onComplete, null);
    }
    /// <summary>
    /// Initiate an async update of the current object.
    /// </summary>
    /// <param name="address"> A string containing all relevant address information. </param>
    /// <param name="onComplete">The event handler that receives the event.</param>
    /// <param name="userState">A user-defined object that will be passed to the GeocodeCompleted event handler delegate when the network request returns. </param>
    public void Geocode(string address, EventHandler<GeocodeCompletedEventArgs> onComplete, object userState)
    {
      GeocodeRequest geocodeRequest;
      GeocodeServiceClient geocodeService;
      ConfigureGeocodeRequest(address, out geocodeRequest, out geocodeService);
      // The client is new, so this handler is attached once and fires only for this request.
      geocodeService.GeocodeCompleted += new EventHandler<GeocodeCompletedEventArgs>(geocodeService_GeocodeCompleted);
      // The state is a two-element array: index 0 holds the callback and index 1 the caller's
      // userState. geocodeService_GeocodeCompleted reads these positions, so the order must not
      // change.
      geocodeService.GeocodeAsync(geocodeRequest, new object[] { onComplete, userState });
    }

    private void ConfigureGeocodeRequest(string address, out GeocodeRequest geocodeRequest, out GeocodeServiceClient geocodeService)
    {
      geocodeRequest = new GeocodeRequest();
      geocodeRequest.Credentials = new Credentials();
      geocodeRequest.Credentials.Token = vetoken;
      geocodeRequest.Query = address;
      // A null Culture sends no culture name instead of throwing.
      geocodeRequest.Culture = Culture == null ? null : Culture.Name;

      //Distinguish between address Search or find address building.
      var filters = new System.Collections.ObjectModel.ObservableCollection<FilterBase>();
      // The confidence filter is always sent, so the service drops locations below
      // MinimumConfidence.
      var confilter = new ConfidenceFilter();
      confilter.MinimumConfidence = MinimumConfidence;
      filters.Add(confilter);
      var options = new GeocodeOptions();
      options.Filters = filters;

      geocodeRequest.Options = options;

      // The client is created last, once the request is complete. Blocking and async callers share
      // this setup.
      geocodeService = createClient();
    }

    private GeocodeServiceClient createClient()
    {
      try
      {
        // The configured endpoint "BasicHttpBinding_IGeocodeService" is tried first. Any exception
        // while creating it falls back to a binding and address built in code.
        return new GeocodeServiceClient("BasicHttpBinding_IGeocodeService");
      }
      catch
      {
        var binding = new System.ServiceModel.BasicHttpBinding();
        // Raised to int.MaxValue (2147483647) so large responses are not rejected by the default
        // 65536-byte receive quota.
        binding.MaxBufferSize = int.MaxValue;
        binding.MaxReceivedMessageSize = 2147483647;
        // No security by default, which matches the http scheme. https needs Transport, which is
        // set below.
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
        return new GeocodeServiceClient(binding, address);
      }
    }

    /// <summary>
    /// The event is rewrapped so the callback sees this Geocoder as sender and its own userState in
    /// UserState, not the internal array.
    /// </summary>
    void geocodeService_GeocodeCompleted(object sender, GeocodeCompletedEventArgs e)
    {
      // UserState is always the array built in Geocode, because this handler is attached only
      // there.
      var doWork = (object[])e.UserState;
      EventHandler<GeocodeCompletedEventArgs> onComplete = doWork[0] as EventHandler<GeocodeCompletedEventArgs>;
      if (onComplete != null)
      {
        // On error the original Result is not read. The new args carry a one-element array holding
        // null, and the failure reaches the callback through Error.
        if (e.Error == null)
        {
          onComplete(this, new GeocodeCompletedEventArgs(new object[] { e.Result }, e.Error, e.Cancelled, doWork[1]));
        }
        else
        {
          onComplete(this, new GeocodeCompletedEventArgs(new object[1], e.Error, e.Cancelled, doWork[1]));
        }
      }
    }


    /// <summary>
    /// Returns address information for a specified geographic location.
    /// </summary>
    /// <param name="point">A MapPoint that identifies a geographic location. </param>
    /// <param name="onComplete">The event handler that receives the event.</param>
    public void ReverseGeocode(MapPoint point, EventHandler<ReverseGeocodeCompletedEventArgs> onComplete)
    {
      // A null user state is passed on, and it still travels inside the packed array.
      ReverseGeocode(point, onComplete, null);
    }


    /// <summary>
    /// Initiate an async update of the current object.
    /// </summary>
    /// <param name="point">A MapPoint that identifies a geographic location. </param>
    /// <param name="onComplete">The event handler that receives the event.</param>
    /// <param name="userState">A user-defined object that will be passed to the ReverseGeocodeCompleted event handler delegate when the network request returns. </param>
    public void ReverseGeocode(MapPoint point, EventHandler<ReverseGeocodeCompletedEventArgs> onComplete, object userState)
    {
      ReverseGeocodeRequest geocodeRequest;
      GeocodeServiceClient geocodeService;
      ConfigureReverseGecodeRequest(point, out geocodeRequest, out geocodeService);
      geocodeService.ReverseGeocodeCompleted += new EventHandler<ReverseGeocodeCompletedEventArgs>(geocodeService_ReverseGeocodeCompleted);
      // Same two-element state as Geocode: the callback at index 0 and the caller's userState at
      // index 1.
      geocodeService.ReverseGeocodeAsync(geocodeRequest, new object[] { onComplete, userState });
    }

    /// <summary>
    /// Only WKID 4326 is used as it is. Web Mercator 102100 is converted to geographic, and any
    /// other spatial reference throws ArgumentException before a client is created.
    /// </summary>
    private void ConfigureReverseGecodeRequest(MapPoint point, out ReverseGeocodeRequest geocodeRequest, out GeocodeServiceClient geocodeService)
    {
      if ((point.SpatialReference == null) || point.SpatialReference.WKID != 4326)
      {
        if (SpatialReference.AreEqual(point.SpatialReference, new SpatialReference(102100), false))
        {
          point = Transform.WebMercatorToGeographic(point);
        }
        else
        {
          throw new ArgumentException(Properties.Resources.Geocoder_InvalidSpatialReference, "MapPoint");
        }
      }

      // Unlike ConfigureGeocodeRequest, this request is given no culture and no confidence filter.
      geocodeRequest = new ReverseGeocodeRequest();
      geocodeRequest.Credentials = new Credentials();
      geocodeRequest.Credentials.Token = vetoken;
      // After any conversion, Y is latitude and X is longitude. A 4326 point with X = 2.35 and Y =
      // 48.86 becomes Latitude 48.86, Longitude 2.35.
      geocodeRequest.Location = new Location() { Latitude = point.Y, Longitude = point.X };
      geocodeService = createClient();
    }

    void geocodeService_ReverseGeocodeCompleted(object sender, ReverseGeocodeCompletedEventArgs e)
    {
      // Same unpacking as geocodeService_GeocodeCompleted: the callback at index 0 and the
      // caller's userState at index 1.
      var doWork = (object[])e.UserState;
      EventHandler<ReverseGeocodeCompletedEventArgs> onComplete = doWork[0] as EventHandler<ReverseGeocodeCompletedEventArgs>;
      if (onComplete != null)
      {
        // The callback receives this Geocoder as sender and the caller's own userState; on error
        // the original Result is not read, as in geocodeService_GeocodeCompleted.
        onComplete(this, new ReverseGeocodeCompletedEventArgs(e.Error == null ? new object[] { e.Result } : new object[1], e.Error, e.Cancelled, doWork[1]));
      }
    }
  }
}
