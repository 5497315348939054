using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Utils;
using Resources = ESRI.ArcGIS.Client.Properties.Resources;

namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// The <see cref="Locator">Locator</see> task uses a composite <see cref="Address"/> as input for the <see cref="Locator.AddressToLocations"/> operation,
  /// and does the same for the result of <see cref="Locator.LocationToAddress"/>.
  /// </summary>
  /// <remarks>
  /// An Address can contain several components, this class supports the most common such as City, Street, Zip, Country.
  /// </remarks>
  /// <example>
  /// <code lang="CS">
  /// void Image_ImageOpened(object sender, RoutedEventArgs e)
  /// {
  ///     // Create an address to search for.
  ///     Address address = new Address();
  ///     
  ///     // Add the fields to search for, such as "Street", "City", "State" and "Zip",
  ///     // or "SingleLine" for an address held in a single field.
  ///     address.Add("SingleLine", singleLineAddress);
  ///
  ///     // Create an AddressToLocationsParameters.
  ///     AddressToLocationsParameters parameters = new AddressToLocationsParameters();
  ///
  ///     // Assign the Address to the parameters.
  ///     parameters.Address = address;
  ///
  ///     // Create and initialize a Locator with the URL of a geocode service.
  ///     Locator _locator = new Locator(geocodeServiceUrl);
  ///
  ///     // Attach event handlers for the Locator.
  ///     _locator.AddressToLocationsCompleted += _locator_AddressToLocationsCompleted;
  ///     _locator.LocationToAddressCompleted += _locator_LocationToAddressCompleted;
  ///     
  ///     Debug.WriteLine("Geocoding for: " + address);
  ///     
  ///     // Perform the search asynchronously.
  ///     _locator.AddressToLocationsAsync(parameters);
  /// }
  ///
  /// void _locator_LocationToAddressCompleted(object sender, AddressEventArgs e)
  /// {
  ///     Debug.WriteLine("Reverse geocoding found: " + e.Address);
  /// }
  ///
  /// void _locator_AddressToLocationsCompleted(object sender, AddressToLocationsEventArgs e)
  /// {
  ///     if (e.Addresses.Count > 0)
  ///     {
  ///         foreach (AddressCandidate candidate in e.Addresses)
  ///         {
  ///             Debug.WriteLine(candidate.Address + "(" + candidate.Location + ")");
  ///         }
  ///     }
  /// }
  ///
  /// void Locator_OnFault(object sender, TaskFailedEventArgs e)
  /// {
  ///     Debug.WriteLine("Locator OnFault " + e.Error);
  /// }
  /// </code>
  /// </example>
  /// <seealso cref="Locator"/>
  public sealed class Locator : TaskBase
  {
    /// <summary>
    /// Backing field for AddressToLocationsLastResult. It stays null until the first
    /// address-to-locations result arrives, whether that comes from the synchronous or the
    /// asynchronous path.
    /// </summary>
    private List<AddressCandidate> addressToLocationsLastResult;

    /// <summary>
    /// Initializes a new instance of the <see cref="Locator"/> class.
    /// </summary>
    public Locator()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Locator"/> class with the URL of a geocode service.
    /// </summary>
    /// <param name="URL">The URL of the geocode service.</param>
    public Locator(string URL) : base(URL)
    {
    }

    /// <summary>
    /// This property will hold the last address to locations result geocoded using this instance of a Locator class.
    /// It also notifies the property changed event 
    /// </summary>
    public List<AddressCandidate> AddressToLocationsLastResult
    {
      get { return addressToLocationsLastResult; }
      // The setter is private so that only a completed geocode can replace the list. Every
      // replacement raises PropertyChanged, which lets bound views refresh.
      private set
      {
        addressToLocationsLastResult = value;
        OnPropertyChanged("AddressToLocationsLastResult");
      }
    }

    /// <summary>
    /// Performs an AddressToLocations based on the input address using the web geocoding service returns the result as <see cref="AddressCandidate"/>
    /// </summary>
    /// <param name="parameters">An AddressToLocationsParameters object containing the parameters required to 
    /// geocode an address.</param>
    /// <exception cref="System.InvalidOperationException"><c>Url</c> is <c>null</c> or empty.</exception>
    /// <exception cref="System.ArgumentNullException"><c>parameters</c> is <c>null</c>.</exception>
    /// <exception cref="System.ArgumentException">The parameters specified do not contain any address. <c>AddressToLocationsParameters.Address</c></exception>
    /// <returns>An <c>AddressCandidate</c> object containing the result of a AddressToLocations operation.</returns>
    public List<AddressCandidate> AddressToLocations(AddressToLocationsParameters parameters)
    {
      // These checks run before any request is built. A null Url or null parameters therefore
      // never reaches GetParameters or the web request.
      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Resources.Generic_UrlNotSet);
      if (parameters == null)
        throw new ArgumentNullException("parameters", Resources.Generic_RequiredParameterIsNullOrEmpty);
      // An address with zero fields is rejected here, because the service would have nothing to
      // match. A null Address collection is not caught by this check and would throw a
      // NullReferenceException.
      if (parameters.Address.Count == 0)
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "AddressToLocationsParameters.Address");

      // Assigning through the property rather than the field raises PropertyChanged for
      // synchronous calls too.
      AddressToLocationsLastResult = deserializeToLocation(Request(Url + "/findAddressCandidates", GetParameters(parameters), false));
      return AddressToLocationsLastResult;
    }

    /// <summary>
    /// This method calls an Asynchronous request to the web to perform a AddressToLocations on the input address
    /// </summary>
    /// <param name="parameters">An <see cref="AddressToLocationsParameters"/> object containing the parameters required to 
    /// geocode an address.</param>
    /// <param name="userToken">The saved state for a <see cref="TaskBase.CancelAsync"/> operation. <c>null</c> is allowed.</param>
    /// <exception cref="System.InvalidOperationException"><c>Url</c> is <c>null</c> or empty.</exception>
    /// <exception cref="System.ArgumentNullException"><c>parameters</c> is <c>null</c>.</exception>
    /// <exception cref="System.ArgumentException">The parameters specified do not contain any address. <c>AddressToLocationsParameters.Address</c></exception>
    public void AddressToLocationsAsync(AddressToLocationsParameters parameters, object userToken = null)
    {
      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Resources.Generic_UrlNotSet);
      if (parameters == null)
        throw new ArgumentNullException("parameters", Resources.Generic_RequiredParameterIsNullOrEmpty);
      if (parameters.Address.Count == 0)
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "AddressToLocationsParameters.Address");

      // The completion handler runs when the request finishes. It updates
      // AddressToLocationsLastResult and raises AddressToLocationsCompleted, or raises TaskFailed
      // on error.
      SubmitRequest(Url + "/findAddressCandidates", GetParameters(parameters), addressToLocationsCompleted, userToken);
    }

    /// <summary>
    /// Builds the findAddressCandidates query. Each address field is copied under its own key, and
    /// the optional outSR, outFields and searchExtent keys are added after them.
    /// </summary>
    private Dictionary<string, string> GetParameters(AddressToLocationsParameters parameters)
    {
      Dictionary<string, string> result = new Dictionary<string, string>();
      foreach (KeyValuePair<string, string> field in parameters.Address)
      {
        // Dictionary.Add throws on a duplicate key. An address field named "outSR", "outFields" or
        // "searchExtent" would therefore collide with the option added below it.
        result.Add(field.Key, field.Value);
      }
      if (parameters.OutSpatialReference != null)
        result.Add("outSR", parameters.OutSpatialReference.ToJson());
      // outFields is sent only when at least one field is listed. An empty list leaves the choice
      // of fields to the service.
      if (parameters.OutFields.Count > 0)
        result.Add("outFields", parameters.OutFields.Join());
      if (parameters.SearchExtent != null)
      {
        // normalize envelope
        Geometry.Geometry geom = parameters.SearchExtent;
        // With AutoNormalize, an extent that crosses the dateline is normalized first. If
        // normalization turns it into a Polygon, FixWrap is applied to the original extent using
        // its spatial reference's dateline.
        if (AutoNormalize)
        {
          geom = Geometry.Geometry.NormalizeCentralMeridian(parameters.SearchExtent);
          if (geom is Polygon)
          {
            geom = Geometry.SpatialReference.FixWrap(parameters.SearchExtent, parameters.SearchExtent.SpatialReference.Dateline);
          }
        }

        // The cast requires that geom is an Envelope by this point. Any other geometry type would
        // throw InvalidCastException here.
        result.Add("searchExtent", ArcGISJsonWriter.EnvelopeToJson((Envelope)geom));
      }
      return result;
    }

    private void addressToLocationsCompleted(object sender, WebRequest.RequestEventArgs e)
    {
      // Transport errors and service errors both end with TaskFailed. In both cases the last
      // result and the completed event are left untouched.
      if (e.Error != null)
      {
        OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
        return;
      }
      if (CheckForServiceError(e, e.UserState))
        return;

      AddressToLocationsLastResult = deserializeToLocation(e.Result);
      AddressToLocationsEventArgs resultArgs = new AddressToLocationsEventArgs(AddressToLocationsLastResult, e.UserState);
      OnAddressToLocationsCompleted(resultArgs);
    }

    /// <summary>
    /// Reads findAddressCandidates JSON into a candidate list. A response that is not a JSON object
    /// gives an empty list rather than null.
    /// </summary>
    private List<AddressCandidate> deserializeToLocation(string result)
    {
      List<AddressCandidate> candidates = new List<AddressCandidate>();
      ESRI.ArcGIS.Client.Utils.JavaScriptSerializer serializer = new ESRI.ArcGIS.Client.Utils.JavaScriptSerializer();
      var obj = serializer.DeserializeObject(result) as IDictionary<string, object>;
      if (obj != null)
      {
        SpatialReference wkid = null;
        if (obj.ContainsKey("spatialReference"))
        {
          // The response-level spatial reference applies to every candidate location. A wkid takes
          // precedence over wkt, and if neither is present the locations get no spatial reference.
          var sr = obj["spatialReference"] as Dictionary<string, object>;
          if (sr.ContainsKey("wkid") && sr["wkid"] is int)
          {
            wkid = new SpatialReference((int)sr["wkid"]);
          }
          else if (sr.ContainsKey("wkt") && sr["wkt"] is string)
          {
            wkid = new SpatialReference((string)sr["wkt"]);
          }
        }
        if (obj.ContainsKey("candidates"))
        {
          var addresses = obj["candidates"] as IEnumerable<object>;
          // Each candidate must carry "address", "score" and "location" keys. A candidate missing
          // any of them throws KeyNotFoundException.
          foreach (IDictionary<string, object> address in addresses)
          {
            string Address = address["address"] as string;
            int Score = System.Convert.ToInt32(address["score"]);

            MapPoint location = (MapPoint)ArcGISJsonReader.GetGeometry(address["location"] as Dictionary<string, object>, GeometryType.Point, wkid);

            Dictionary<string, object> attributes = null;
            // Attributes stay null when the key is absent, but become an empty dictionary when the
            // key is present with a non-object value.
            if (address.ContainsKey("attributes"))
            {
              attributes = new Dictionary<string, object>();
              var dictionary = address["attributes"] as IDictionary<string, object>;
              if (dictionary != null)
              {
                foreach (var key in dictionary.Keys)
                {
                  attributes.Add(key, dictionary[key]);
                }
              }
            }
            candidates.Add(new AddressCandidate(Address, location, Score, attributes));
          }
        }
      }
      return candidates;
    }

    /// <summary>
    /// Occurs when a get addresses for location operation is completed
    /// </summary>
    public event EventHandler<AddressToLocationsEventArgs> AddressToLocationsCompleted;
    /// <summary>
    /// Raises AddressToLocationsCompleted only when there are subscribers.
    /// </summary>
    void OnAddressToLocationsCompleted(AddressToLocationsEventArgs args)
    {
      if (AddressToLocationsCompleted != null)
        AddressToLocationsCompleted(this, args);
    }

    /// <summary>
    /// Backing field for LocationToAddressLastResult. It holds the most recent reverse-geocode
    /// result.
    /// </summary>
    private Address locationToAddressLastResult;

    /// <summary>
    /// This property will hold the last location to address result geocoded using this instance of a Locator class.
    /// It also notifies the property changed event 
    /// </summary>
    public Address LocationToAddressLastResult
    {
      get { return locationToAddressLastResult; }
      private set
      {
        locationToAddressLastResult = value;
        OnPropertyChanged("LocationToAddressLastResult");
      }
    }

    /// <summary>
    /// Performs a LocationToAddress based on the input address using the web geocoding service returns the result as an <see cref="Address"/>
    /// </summary>
    /// <param name="location">MapPoint at which to locate the address.</param>
    /// <param name="distance">The Reference Distance, the distance to a reference (similar to Relative Distance)</param>
    /// <exception cref="System.InvalidOperationException"><c>Url</c> is <c>null</c> or empty.</exception>
    /// <exception cref="System.ArgumentNullException"><c>location</c> is <c>null</c>.</exception>
    /// <returns>An <c>Address</c> object with all of the results of a LocationToAdrress operation.</returns>
    /// <seealso cref="Address"/>
    public Address LocationToAddress(MapPoint location, double distance)
    {
      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Resources.Generic_UrlNotSet);
      if (location == null)
        throw new ArgumentNullException("location", Resources.Generic_RequiredParameterIsNullOrEmpty);
              
     // This assigns the field directly, so the synchronous path does not raise PropertyChanged,
     // unlike the asynchronous path.
     locationToAddressLastResult = deserializeToAddress(Request(Url + "/reverseGeocode", GetParameters(location, distance), false));
      return locationToAddressLastResult;
    }

    /// <summary>
    /// This method calls an Asynchronous request to the web to perform a LocationToAddress on the input location
    /// </summary>
    /// <param name="location">MapPoint at which to locate the address.</param>
    /// <param name="distance">The Reference Distance, the distance to a reference (similar to Relative Distance)</param>
    /// <exception cref="System.InvalidOperationException"><c>Url</c> is <c>null</c> or empty.</exception>
    /// <exception cref="System.ArgumentNullException"><c>location</c> is <c>null</c>.</exception>
    public void LocationToAddressAsync(MapPoint location, double distance)
    {
      LocationToAddressAsync(location, distance, null);
    }

    /// <summary>
    /// This method calls an Asynchronous request to the web to perform a LocationToAddress on the input location
    /// </summary>
    /// <param name="location">MapPoint at which to locate the address.</param>
    /// <param name="distance">The Reference Distance, the distance to a reference (similar to Relative Distance)</param>
    /// <param name="userToken">The saved state for a <see cref="TaskBase.CancelAsync"/> operation. <c>null</c> is allowed.</param>
    /// <exception cref="System.InvalidOperationException"><c>Url</c> is <c>null</c> or empty.</exception>
    /// <exception cref="System.ArgumentNullException"><c>location</c> is <c>null</c>.</exception>
    public void LocationToAddressAsync(MapPoint location, double distance, object userToken)
    {
      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Resources.Generic_UrlNotSet);
      if (location == null)
        throw new ArgumentNullException("location", Resources.Generic_RequiredParameterIsNullOrEmpty);
      

      SubmitRequest(Url + "/reverseGeocode", GetParameters(location, distance), locationToAddressCompleted, userToken);
    }

    /// <summary>
    /// Builds the reverseGeocode query. A point with no spatial reference is sent as plain
    /// invariant-culture "x,y", for example "-117.19,34.05", and no outSR is added. Otherwise the
    /// point goes as JSON and outSR is set to its own spatial reference.
    /// </summary>
    private Dictionary<string,string> GetParameters(MapPoint location, double distance)
    {
      Dictionary<string, string> result = new Dictionary<string, string>();

      if (location.SpatialReference == null)
      {
        result.Add("location", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}", location.X, location.Y));
      }
      else
      {
        if (AutoNormalize)
        {
          // If the result of normalization is not a MapPoint, location becomes null and the next
          // line throws.
          location = Geometry.Geometry.NormalizeCentralMeridian(location) as MapPoint;
        }

        result.Add("location", ArcGISJsonWriter.PointToJson(location));
        result.Add("outSR", location.SpatialReference.ToJson());
      }
      
      // A distance of zero is omitted, so the service applies its own default distance.
      if (distance != 0)
        result.Add("distance", distance.ToString(System.Globalization.CultureInfo.InvariantCulture));

      return result;
    }

    private void locationToAddressCompleted(object sender, WebRequest.RequestEventArgs e)
    {
      if (e.Error != null)
      {
        OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
        return;
      }
      if (CheckForServiceError(e, e.UserState))
        return;

      LocationToAddressLastResult = deserializeToAddress(e.Result);
      OnLocationToAddressCompleted(new AddressEventArgs(LocationToAddressLastResult, e.UserState));
    }

    /// <summary>
    /// Returns null when the response is not a JSON object. Otherwise it always returns an Address,
    /// even if both the location and the fields are missing.
    /// </summary>
    private Address deserializeToAddress(string response)
    {
      Address result = null;
      ESRI.ArcGIS.Client.Utils.JavaScriptSerializer serializer = new ESRI.ArcGIS.Client.Utils.JavaScriptSerializer();
      var obj = serializer.DeserializeObject(response) as IDictionary<string, object>;
      if (obj != null)
      {
        MapPoint location = null;
        Dictionary<string, object> fields = null;
        if (obj.ContainsKey("address"))
        {
          var addressDict = obj["address"] as IDictionary<string, object>;
          if (addressDict != null)
          {
            fields = new Dictionary<string, object>();
            foreach (var key in addressDict.Keys)
            {
              fields.Add(key, addressDict[key]);
            }
          }
        }
        if (obj.ContainsKey("location"))
        {
          // No spatial reference is passed here, so the returned point has no spatial reference.
          location = ArcGISJsonReader.GetGeometry(obj["location"] as Dictionary<string, object>, GeometryType.Point, null) as MapPoint;
        }

        result = new Address(location, fields);
      }
      return result;
    }

    /// <summary>
    /// Occurs when a LocationToAddress (reverse geocoding) operation is completed
    /// </summary>
    public event EventHandler<AddressEventArgs> LocationToAddressCompleted;
    void OnLocationToAddressCompleted(AddressEventArgs address)
    {
      if (LocationToAddressCompleted != null)
        LocationToAddressCompleted(this, address);
    }

    /// <summary>
    /// Performs a FindAddresses (batch geocoding). It takes an array with the (multiple) composite
    /// Addresses as input, returns a FindAddressesResult from the search results
    /// </summary>
    /// <param name="Addresses">an array containing multiple composite Addresses as input</param>
    /// <param name="OutSpatialReference">The spatial reference of the geometry. This is optional.
    /// <remarks>If outSR is not specified, the geometry will be returned in the spatial reference of the input points</remarks></param>
    /// <exception cref="System.InvalidOperationException"><c>Url</c> is <c>null</c> or empty.</exception>
    /// <exception cref="System.ArgumentNullException"><c>Addresses</c> is <c>null</c> or has 0 elements.</exception>
    /// <returns>A <c>FindAddressesResult</c> object containing the result of a FindAddresses operation.</returns>
    /// <seealso cref="FindAddressesResult"/>
    public FindAddressesResult FindAddresses(IList<IDictionary<string, string>> Addresses, SpatialReference OutSpatialReference)
    {
      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Resources.Generic_UrlNotSet);
      if (Addresses == null || Addresses.Count == 0)
        throw new ArgumentNullException("Addresses", Resources.Generic_RequiredParameterIsNullOrEmpty);

      string response = Request(Url + "/geocodeAddresses", GetFindAddressesParameters(Addresses, OutSpatialReference), false);
      return deserializeFindAddresses(response);
    }

    /// <summary>
    /// Performs an asynchronous request to the web to perform a FindAddresses operation.
    /// It takes an array with the (multiple, composite) Addresses as input.
    /// </summary>
    /// <param name="Addresses">an array containing multiple composite Addresses as input</param>
    /// <param name="OutSpatialReference">The spatial reference of the geometry. This parameter is optional.</param>
    /// <param name="UserToken">The saved state for a <see cref="TaskBase.CancelAsync"/> operation. <c>null</c> is allowed.</param>
    /// <exception cref="System.InvalidOperationException"><c>Url</c> is <c>null</c> or empty.</exception>
    /// <exception cref="System.ArgumentNullException"><c>Addresses</c> is <c>null</c> or has 0 elements.</exception>
    public void FindAddressesAsync(IList<IDictionary<string, string>> Addresses, SpatialReference OutSpatialReference, object UserToken = null)
    {
      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Resources.Generic_UrlNotSet);
      if (Addresses == null || Addresses.Count == 0)
        throw new ArgumentNullException("Addresses", Resources.Generic_RequiredParameterIsNullOrEmpty);

      SubmitRequest(Url + "/geocodeAddresses", GetFindAddressesParameters(Addresses, OutSpatialReference), findAddressesCompleted, UserToken);
    }

    /// <summary>
    /// Serializes the batch into a single "addresses" parameter of the form
    /// {"records":[{"attributes":{...}}, ...]}. Each record's attributes are the key/value pairs of
    /// one address dictionary.
    /// </summary>
    private Dictionary<string,string> GetFindAddressesParameters(IList<IDictionary<string, string>> Addresses, SpatialReference OutSR)
    {
      Dictionary<string, string> result = new Dictionary<string, string>();

      JsonWriter writer = new JsonWriter(new System.IO.StringWriter());
      writer.StartObject();
      writer.StartProperty("records");
      writer.StartArray();
      foreach (IDictionary<string,string> address in Addresses)
      {
        writer.StartObject();
        writer.StartProperty("attributes");
        writer.StartObject();
        
        foreach(string key in address.Keys)
        { 
          writer.WriteProperty(key, address[key]);
        }

        writer.EndObject();
        // Two closes are needed: the first ends the attributes object and the second ends the
        // record.
        writer.EndObject();
      }
      writer.EndArray();
      writer.EndObject();

      result.Add("addresses", writer.ToString());

      if (OutSR != null)
        result.Add("outSR", OutSR.ToJson());

      return result;
    }

    private void findAddressesCompleted(object sender, WebRequest.RequestEventArgs e)
    {
      if (e.Error != null)
      {
        OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
        return;
      }
      if (CheckForServiceError(e, e.UserState))
        return;

      FindAddressesResult res = deserializeFindAddresses(e.Result);

      // This handler does not store a last result; the batch result reaches callers only through
      // this event.
      if (FindAddressesCompleted != null)
        FindAddressesCompleted(this, new FindAddressesEventArgs() { Result = res, UserState = e.UserState });

    }

    /// <summary>
    /// AddressCandidates stays null unless the response contains a "locations" array. An empty
    /// array also leaves it null.
    /// </summary>
    private FindAddressesResult deserializeFindAddresses(string json)
    {
      FindAddressesResult result = new FindAddressesResult();
      ESRI.ArcGIS.Client.Utils.JavaScriptSerializer serializer = new ESRI.ArcGIS.Client.Utils.JavaScriptSerializer();
      var obj = serializer.DeserializeObject(json) as IDictionary<string, object>;
      if (obj != null)
      {
        SpatialReference wkid = null;
        if (obj.ContainsKey("spatialReference"))
        {
          wkid = ArcGISJsonReader.GetJsonSpatialReference(obj["spatialReference"]);
        }
        if (obj.ContainsKey("locations"))
        {
          var addresses = obj["locations"] as IList<object>;
          if (addresses != null)
          {
            foreach (IDictionary<string, object> address in addresses)
            {
              if (result.AddressCandidates == null)
                result.AddressCandidates = new List<AddressCandidate>();

              // Defaults apply when a key is absent: an empty address string, a null location, a
              // score of 0 and null attributes.
              AddressCandidate addrCandidate = new AddressCandidate("", null, 0, null);

              if (address.ContainsKey("address") )
              {
                addrCandidate.Address = (string)address["address"];
              }

              if (address.ContainsKey("location") )
              {
                var locationdict = address["location"] as Dictionary<string, object>;
                // A location is built only when both x and y are present. A partial location
                // leaves the candidate's Location null.
                if (locationdict != null && locationdict.ContainsKey("x") && locationdict.ContainsKey("y"))
                {
                  // double.Parse here uses the current culture, unlike the invariant culture used
                  // when building requests.
                  addrCandidate.Location = new MapPoint(double.Parse(locationdict["x"].ToString()), double.Parse(locationdict["y"].ToString()), wkid);
                }
              }

              if (address.ContainsKey("score"))
              {
                addrCandidate.Score = Convert.ToInt32(address["score"], System.Globalization.CultureInfo.InvariantCulture);
              }

              if (address.ContainsKey("attributes"))
              {
                addrCandidate.Attributes = address["attributes"] as Dictionary<string, object>;
              }

              result.AddressCandidates.Add(addrCandidate);
            }
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Occurs when a FindAddresses (batch geocoding) operation is complete.
    /// </summary>
    public event EventHandler<FindAddressesEventArgs> FindAddressesCompleted;
  }
}
