/*
 * Talks to a map or image service over its HTTP interface: it loads the service metadata, builds
 * tile, export and exportImage URLs or downloads, and fetches and arranges legend information.
 * Initialize must finish first, because tile addressing, legend scale snapping and legend grouping
 * all read the deserialized MapServiceInfo it stores. Every request sends the current Token and
 * routes through proxyUrl, and downloads use the Credentials property. Results come back through
 * callbacks that are stored as request user state or captured in lambdas. Failures surface through
 * the Fault event or through null values passed to those callbacks. Initialized and legend
 * callbacks are moved onto the application's UI dispatcher when one exists and the caller is off
 * that thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Utils;
using Windows = System.Windows;

namespace ESRI.ArcGIS.Client.Services
{
  /// <summary>
  /// Establishes a connection to an map service endpoint.
  /// </summary>
  internal class MapService
  {
    /// <summary>
    /// Base service address; the tile, export, exportImage and legend endpoints are all formed by
    /// appending a path segment to it.
    /// </summary>
    private string mapServiceUrl;
    /// <summary>
    /// Null until GetMapServiceInfo deserializes a response; tile URL building dereferences it
    /// without a check, so tile calls need a completed Initialize.
    /// </summary>
    private MapServiceInfo mapServiceInfo;
    /// <summary>
    /// Unix epoch in UTC, the origin that MillisecondsSinceEpoch measures time parameters from.
    /// </summary>
    internal static DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private string proxyUrl;
    /// <summary>
    /// Raised only after metadata has been parsed into a non-null MapServiceInfo; parse and request
    /// failures go to Fault instead.
    /// </summary>
    internal event EventHandler<MapServiceInitalizeArgs> Initialized;

    #region Constructors

    /// <summary>
    /// Passes three arguments, so overload resolution picks the four-parameter constructor with its
    /// credentials default, leaving token, proxy and credentials all null.
    /// </summary>
    public MapService(string mapServiceUrl)
      : this(mapServiceUrl, null, null)
    {
    }

    public MapService(string mapServiceUrl, string token)
      : this(mapServiceUrl, token, null, null)
    {
    }

    /// <summary>
    /// Only stores the values; no request is made until Initialize is called.
    /// </summary>
    public MapService(string mapServiceUrl, string token, string proxyUrl, ICredentials credentials = null)
    {
      this.mapServiceUrl = mapServiceUrl;
      this.Token = token;
      this.proxyUrl = proxyUrl;
      this.Credentials = credentials;
    }
    #endregion

    #region Public properties

    public string MapServiceUrl { get { return this.mapServiceUrl; } }

    /// <summary>
    /// Requests the service description as JSON, and both branches end in GetMapServiceInfo. The
    /// online branch uses the library WebRequest with wr_Completed; the other builds an
    /// HttpWebRequest that completes in DownloadMetadataCompleted.
    /// </summary>
    public void Initialize()
    {
      // When no network interface reports availability, the fallback request below asks for a
      // cached copy instead of failing outright.
      if (NetworkInterface.GetIsNetworkAvailable())
      {
        WebRequest web = new WebRequest();
        web.ProxyUrl = this.proxyUrl;
        web.Url = this.mapServiceUrl;
        web.Parameters = new Dictionary<string, string>();
        // f=json makes the service return its metadata as JSON, not HTML.
        web.Parameters.Add("f", "json");

        if (!string.IsNullOrEmpty(this.Token))
          web.Parameters.Add("token", this.Token);

        web.Completed += wr_Completed;
        web.BeginRequest(this.Credentials);
      }
      else
      {
        // The token is appended to the query by hand here because this path does not use the
        // Parameters dictionary.
        string url = WebRequest.CreateUrl(this.mapServiceUrl, "f=json", null);
        if (!string.IsNullOrEmpty(this.Token))
        {
          url = url + "&token=" + Token;
        }
        HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(WebRequest.ProxyEncodeUrlAsUri(url, this.proxyUrl));
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        // CacheIfAvailable lets a previously cached metadata response satisfy the request while
        // offline.
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable);
        request.Credentials = this.Credentials;
        // The request itself is the async state so DownloadMetadataCompleted can call
        // EndGetResponse on it.
        request.BeginGetResponse(this.DownloadMetadataCompleted, request);
      }
    }

    public MapServiceInfo MapServiceInfo { get { return this.mapServiceInfo; } }

    public ICredentials Credentials { get; internal set; }

    /// <summary>
    /// Set only by the offline path, from the Authorization header of the completed metadata
    /// request.
    /// </summary>
    public string AuthorizationHeader { get; private set; }

    /// <summary>
    /// Completion of the offline metadata request: reads the whole body as text, checks it for a
    /// service error payload, then hands it to GetMapServiceInfo.
    /// </summary>
    private void DownloadMetadataCompleted(IAsyncResult asynchronousResult)
    {
      // Getting reference to the request sent in the BeginGetResponse
      HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
      // Creating the response object and setting it with the response

      HttpWebResponse response = null;
      Exception webEx = null;
      try
      {
        response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
      }
      catch (Exception ex)
      {
        // CheckForException returns true for any non-null exception, so a failed EndGetResponse
        // raises Fault and stops here before response is used.
        if (CheckForException(ex, out webEx))
          return;
      }

      System.IO.Stream stream = response.GetResponseStream();
      System.IO.StreamReader sr = new System.IO.StreamReader(stream);
      string result = sr.ReadToEnd();
      // Captured after the response completes so any header the request carried is read from the
      // request object.
      this.AuthorizationHeader = request.Headers["Authorization"];

      Exception exception;
      // A JSON body describing a service error has already been reported through Fault; parsing it
      // as MapServiceInfo would hide that.
      if (CheckForJsonError(result, out exception))
        return;

      GetMapServiceInfo(result);
    }

    public string Token { get; internal set; }

    #endregion

    /// <summary>
    /// Online metadata completion: cancellation, transport errors and JSON service errors are each
    /// turned into a Fault by CheckForFault before parsing.
    /// </summary>
    void wr_Completed(object sender, WebRequest.RequestEventArgs e)
    {
      Exception webEx;
      if (CheckForFault(e, out webEx))
        return;

      string result = e.Result;
      GetMapServiceInfo(result);
    }

    /// <summary>
    /// Deserializes the JSON text, encoded as UTF-8 bytes, into MapServiceInfo, then either raises
    /// Initialized or reports a Fault.
    /// </summary>
    private void GetMapServiceInfo(string json)
    {
      // Creating the serializer
      DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(MapServiceInfo));

      try
      {
        // Creating a stream where the result are put in
        using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
        {
          // De-serializing the result
          this.mapServiceInfo = serializer.ReadObject(stream) as MapServiceInfo;
        }
      }
      catch (Exception ex)
      {
        // A malformed body raises Fault with the serializer's exception and leaves mapServiceInfo
        // null.
        if (this.Fault != null)
        {
          this.Fault(this, new RestFaultEventArgs { Error = ex });
        }
        return;
      }

      // A cast that yields null is reported as a Fault with an invalid-response message instead of
      // signalling initialization.
      if (this.mapServiceInfo == null)
      {
        if (this.Fault != null)
          this.Fault(this, new RestFaultEventArgs { Error = new Exception("Invalid response from service metadata") });
      }
      else
      {
        // Notify we are initialized
        this.OnInitialized(new MapServiceInitalizeArgs { MapService = this });
      }
    }

    /// <summary>
    /// Delivers Initialized on the UI thread when possible so handlers can touch UI objects.
    /// </summary>
    private void OnInitialized(MapServiceInitalizeArgs args)
    {
      // Notify now we are done
      EventHandler<MapServiceInitalizeArgs> handler = this.Initialized;
      // The handler was copied to a local first so the null check and the call use the same
      // delegate even if subscribers change in between.
      if (handler == null)
        return;

      // Locate the dispatcher for the UI thread.
      Dispatcher dispatcher = null;

      if (Application.Current != null)
        dispatcher = Application.Current.Dispatcher;

      // BeginInvoke queues the call asynchronously on the dispatcher; without a dispatcher, or
      // when already on its thread, the handler runs synchronously.
      if (dispatcher != null && !dispatcher.CheckAccess())
        // Invoke delegate on UI thread ...
        dispatcher.BeginInvoke(new Action(() => handler(this, args)));
      else
        // Invoke delegate directly on current thread ...
        handler(this, args);
    }

    /// <summary>
    /// Returns a tile URL for direct use: with a token it is added as a query string through
    /// CreateUrl, otherwise only the proxy encoding is applied.
    /// </summary>
    internal string GetTileUrl(int level, int row, int col)
    {
      string url = this.GetTileBaseUrl(level, row, col);

      if (!string.IsNullOrEmpty(this.Token))
      {
        return WebRequest.CreateUrl(url, string.Format("token={0}", this.Token), this.proxyUrl);
      }

      return WebRequest.ProxyEncodeUrlAsString(url, this.proxyUrl);
    }

    /// <summary>
    /// Picks a tile server and forms server/tile/level/row/col. With no TileServers list the
    /// service URL itself is the server.
    /// </summary>
    private string GetTileBaseUrl(int level, int row, int col)
    {
        // Building url pointing to the tile.
        // Optimization: balance or tiles between servers, calculate the url by using a rotating index assigned depending on the tile level, the col and row.

        // Load balancing per level
        var numTileServers = this.MapServiceInfo.TileServers == null ? 0 : this.MapServiceInfo.TileServers.Length;

        string server;
        // Example with three tile servers and level 2, row 1, col 2: (2 + 1 + 2) % 3 = 2, so the
        // third server serves that tile, while neighbouring tiles spread across the others.
        switch (numTileServers)
        {
            case 0:
                //Server may be implicit from the mapserviceurl
                server = this.mapServiceUrl;
                break;
            case 1:
                server = this.MapServiceInfo.TileServers[0];
                break;
            default:
                //Round robin between server urls
                int serverIndex = (level + col + row) % numTileServers;
                server = this.MapServiceInfo.TileServers[serverIndex];
                break;
        }

        // Construct url : 
        //  - http://server/rest/services/Map_Service_Cached/MapServer/tile/2/1/2

        string url = string.Format("{0}/tile/{1}/{2}/{3}", server, level, row, col);
        // For level 2, row 1, col 2 the path ends in /tile/2/1/2: level, then row, then column.
        return url;
    }

    /// <summary>
    /// Downloads one tile and reports either its stream or the error (both null on a cancel without
    /// an error) through onComplete.
    /// </summary>
    internal void GetTileStream(int level, int row, int col, Action<Stream, Exception> onComplete)
    {
      var parameters = new Dictionary<string, string>();

      if (!string.IsNullOrEmpty(this.Token))
      {
        parameters.Add("token", this.Token);
      }

      // The token travels in Parameters here, so the plain base URL is used without the query that
      // GetTileUrl would add.
      string url = GetTileBaseUrl(level, row, col);

      WebRequest request = new WebRequest { Url = url, ProxyUrl = this.proxyUrl, Parameters = parameters };
      // Cancellation and errors map to a null stream, so callers only need to test the stream.
      request.Completed += (s, e) => 
      {
          // If request was cancelled or request resulted in error
          if (e.Cancelled || e.Error != null)
              onComplete(null, e.Error);
          else
              onComplete(e.ResultStream, null);
      };
      // onComplete is also passed to BeginDownload alongside the credentials.
      request.BeginDownload(onComplete, this.Credentials);
    }

    /// <summary>
    /// Receives the decoded image (null when decoding fails), the raw stream and any download
    /// error.
    /// </summary>
    internal delegate void ImageCompleteHandler(System.Windows.Media.ImageSource image, System.IO.Stream stream, Exception error);

    /// <summary>
    /// Wraps GetTileStream and tries to decode the stream as a BitmapImage.
    /// </summary>
    internal void GetTileSource(int level, int row, int col, ImageCompleteHandler onComplete)
    {
      this.GetTileStream(level, row, col, (stream, err) =>
        {
          BitmapImage image = null;
          // Is an image?
          if (stream != null)
          {
              // A stream that is not a decodable image only yields a null image; the stream and
              // error are still passed on so the caller can inspect them.
              try
              {
                  image = new BitmapImage();
                  image.BeginInit();
                  image.StreamSource = stream;
                  image.EndInit();
              }
              catch (Exception)
              {
                  // Do nothing but keep null value in image
                  image = null;
              }
          }
          onComplete(image, stream, err);
      });
    }

    /// <summary>
    /// Builds an export URL with all parameters in the query string. A null result means there is
    /// nothing to draw: no requested layers, or no dynamic layer visible at the given scale.
    /// </summary>
    internal string GetImageUrl(Envelope extent, int width, int height, int[] layers, string imageFormat, bool disableClientCaching, System.Collections.ObjectModel.ObservableCollection<LayerDefinition> layerDefinitions, TimeExtent timeInterval, double versionNumber, LayerTimeOptionCollection layerTimeOptions, LayerDrawingOptionsCollection layerDrawingOptions, DynamicLayerInfoCollection dynamicLayerInfos, bool useDynamicLayerRendering, int dpi = 96, double scale = double.NaN)
    {
      var parameters = this.BuildMapServiceExportParameters(extent, width, height, layers, imageFormat, disableClientCaching, layerDefinitions, timeInterval, versionNumber, layerTimeOptions, layerDrawingOptions, dynamicLayerInfos, useDynamicLayerRendering, dpi, scale);
      if (parameters == null)
        return (null);
      // The same parameter set used for the streamed download is URL-encoded here so the returned
      // URL and GetImageStream ask for the same image.
      string args = WebRequest.GetUrlEncodedQueryString(parameters);
      return WebRequest.CreateUrl(string.Format("{0}/export", mapServiceUrl), args, this.proxyUrl);
    }

    /// <summary>
    /// Streams an exported map image to onComplete, which receives null either when there is
    /// nothing to draw or when the download fails.
    /// </summary>
    internal void GetImageStream(Envelope extent, int width, int height, int[] layers, string imageFormat, bool disableClientCaching, System.Collections.ObjectModel.ObservableCollection<LayerDefinition> layerDefinitions, TimeExtent timeInterval, Action<Stream> onComplete, double versionNumber, LayerTimeOptionCollection layerTimeOptions, LayerDrawingOptionsCollection layerDrawingOptions, DynamicLayerInfoCollection dynamicLayerInfos, bool useDynamicLayerRendering, int dpi = 96, double scale = double.NaN)
    {
      var parameters = this.BuildMapServiceExportParameters(extent, width, height, layers, imageFormat, disableClientCaching, layerDefinitions, timeInterval, versionNumber, layerTimeOptions, layerDrawingOptions, dynamicLayerInfos, useDynamicLayerRendering, dpi, scale);
      if (parameters == null)
      {
        // Calls back with null at once instead of requesting an empty image.
        onComplete(null);
        return;
      }

      WebRequest request = new WebRequest { Url = string.Format("{0}/export", mapServiceUrl), ProxyUrl = this.proxyUrl, Parameters = parameters };
      request.Completed += this.exportMap_RequestCompleted;
      // exportMap_RequestCompleted reads onComplete back from the completion's UserState and casts
      // it to Action<Stream>, so the argument must be of that type.
      request.BeginDownload(onComplete, this.Credentials);
    }

    /// <summary>
    /// Assembles export parameters. In dynamic rendering mode, layers, definitions, time options
    /// and drawing options are all folded into one dynamicLayers JSON value. Otherwise they go to
    /// separate layers, layerDefs and layerTimeOptions parameters. An empty layers array returns
    /// null, while a null array leaves layer choice to the service.
    /// </summary>
    private Dictionary<string, string> BuildMapServiceExportParameters(Envelope extent, int width, int height, int[] layers, string imageFormat, bool disableClientCaching, System.Collections.ObjectModel.ObservableCollection<LayerDefinition> layerDefinitions, TimeExtent timeInterval, double versionNumber, LayerTimeOptionCollection layerTimeOptions, LayerDrawingOptionsCollection layerDrawingOptions, DynamicLayerInfoCollection dynamicLayerInfos, bool useDynamicLayerRendering, int dpi = 96, double scale = double.NaN)
    {
      // Quit if there are no layers passed:
      if (layers != null && layers.Length == 0)
        return null;

      var parameters = new Dictionary<string, string>();
      // Invariant culture keeps the decimal point a period, so a value such as 1.5 is never
      // written as 1,5 and the comma-separated list stays parseable.
      parameters.Add("bbox", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}", extent.XMin, extent.YMin, extent.XMax, extent.YMax));
      parameters.Add("size", string.Format("{0},{1}", width, height));
      parameters.Add("dpi", dpi.ToString());
      parameters.Add("format", imageFormat);


      // PNG formats, for example png8 or png24, ask for transparency so the image can be overlaid
      // on other layers.
      if (imageFormat.StartsWith("png"))
        parameters.Add("transparent", "true");

      if (extent.SpatialReference != null)
      {
        // A positive WKID with no vertical WKID is sent as the bare number, for example 102100;
        // otherwise the full spatial reference JSON is sent. The same value is used for the image
        // and for the box.
        var spatialRef = (extent.SpatialReference.WKID > 0 && extent.SpatialReference.VcsWKID < 1) ? extent.SpatialReference.WKID.ToString() : extent.SpatialReference.ToJson();
        parameters.Add("imageSR", spatialRef);
        parameters.Add("bboxSR", spatialRef);
      }

      if(useDynamicLayerRendering)
      {
        // With no layer list, a dynamic layer is kept when its DefaultVisibility is set; with a
        // list, when its ID is in the list, whatever its default visibility.
        var dynamicLayerInfosVisible = dynamicLayerInfos.Where(a => layers == null && a.DefaultVisibility || (layers != null && layers.Contains(a.ID))).ToList();

        var dynamicLayerInfosVisibleInScale = dynamicLayerInfosVisible;
        if (!double.IsNaN(scale))
        {
            // Keeps layers whose scale range contains the map scale, with MinScale 0 meaning no
            // limit. Example: MaxScale 1000 and MinScale 50000 keep the layer at scale 10000 but
            // drop it at 500.
            dynamicLayerInfosVisibleInScale = dynamicLayerInfosVisible.Where(a => a.MaxScale <= scale && (a.MinScale >= scale || a.MinScale == 0)).ToList();
            // If nothing is visible at this scale, null tells callers to skip the request
            // entirely.
            if (dynamicLayerInfosVisibleInScale.Count == 0)
                return null;
        }


        // The already filtered list is passed with the original layer array, which
        // GenerateDynamicLayersParameter applies again as a filter.
        string dynamicLayerDefinition = GenerateDynamicLayersParameter(layerDrawingOptions, dynamicLayerInfosVisibleInScale, layers, layerDefinitions, scale, layerTimeOptions);
        parameters.Add("dynamicLayers", dynamicLayerDefinition);
      }
      else
      {

      // Layers: 
      if (layers != null)
      {
        // Produces "show:" followed by the IDs, for example layers {0, 2, 5} give show:0,2,5.
        var layerList = new StringBuilder("show:");
        for (int i = 0; i < layers.Length; i++)
        {
          if (i > 0) layerList.Append(",");
          layerList.AppendFormat("{0}", layers[i]);
        }
        parameters.Add("layers", layerList.ToString());
      }

      // Layer Defintions:
      if (layerDefinitions != null && layerDefinitions.Count > 0)
      {
        var definitions = new StringBuilder();
        // Services at version 10 or later take a JSON object; older ones take semicolon-separated
        // pairs. For IDs 0 and 1 with definitions a and b: {"0":"a","1":"b"} versus 0:a;1:b;.
        if (versionNumber >= 10)
        {
          definitions.Append("{");
          foreach (var layerDefinition in layerDefinitions)
          {
            // Each definition is run through JsonWriter.EncodeString before it is placed between
            // quotes in the hand-built object.
            definitions.Append(string.Format("\"{0}\":\"{1}\",", layerDefinition.LayerID, JsonWriter.EncodeString(layerDefinition.Definition)));
          }
          // Removes the comma left by the last entry; the Count > 0 check guarantees there is one
          // to remove.
          definitions.Remove(definitions.Length - 1, 1);
          definitions.Append("}");
        }
        else
        {
          foreach (var layerDefinition in layerDefinitions)
          {
            definitions.Append(string.Format("{0}:{1};", layerDefinition.LayerID, layerDefinition.Definition));
          }
        }
        parameters.Add("layerDefs", definitions.ToString());
      }

      // Layer time options
      // JSON Structure: { "3" : { 'useTime': true, 'timeDataCumulative': false, 'timeOffset': 13, 'timeOffsetUnits': 'esriNauticalMiles' } }
      if (layerTimeOptions != null && layerTimeOptions.Count > 0)
      {
        // The first layer ID is written with StartProperty and later ones with
        // StartAppendProperty, matching the WriteProperty and AppendProperty pairs used inside
        // each object.
        bool writeOpeningBracket = true;
        var jw = new JsonWriter(new StringWriter());
        jw.StartObject();
        foreach (var item in layerTimeOptions)
        {
          // An entry without a layer ID throws instead of writing a nameless property.
          if (string.IsNullOrEmpty(item.LayerId))
            throw new ArgumentNullException("LayerTimeOptions", Properties.Resources.IdentifyTask_LayerTimeOptionsNull);
          if (writeOpeningBracket)
          {
            writeOpeningBracket = false;
            jw.StartProperty(item.LayerId);
          }
          else
          {
            jw.StartAppendProperty(item.LayerId);
          }
          jw.StartObject();
          jw.WriteProperty("useTime", item.UseTime);
          jw.AppendProperty("timeDataCumulative", item.TimeDataCumulative, true);
          // Offset and unit are written only for a non-zero offset; the unit is the enum name
          // prefixed with esriTimeUnits.
          if (item.TimeOffset != 0)
          {
            jw.AppendProperty("timeOffset", item.TimeOffset, true);
            // There are no standard enums for this, 
            // but the ArcGIS REST Services expects this format: esriTimeUnitsMilliseconds
            jw.AppendProperty("timeOffsetUnits", string.Format("esriTimeUnits{0}", item.TimeOffsetUnit), true);
          }
          jw.EndObject();
        }
        jw.EndObject();
        parameters.Add("layerTimeOptions", jw.ToString());
      }
      } // end of else of if0

      // time interval:
      // NOTE: Possible Esri bug --- Times must be in milli-seconds and in UTC
      if (timeInterval != null)
      {
        // Equal start and end send a single instant; otherwise start and end in milliseconds
        // separated by a comma.
        if (timeInterval.Start == timeInterval.End)
          // Query time: e.g., 1176494400000
          parameters.Add("time", MillisecondsSinceEpoch(timeInterval.Start).ToString());
        else
          // Query time interval: e.g., 949392000000,1180080000000
          parameters.Add("time", string.Format("{0},{1}",
            MillisecondsSinceEpoch(timeInterval.Start),
            MillisecondsSinceEpoch(timeInterval.End)));
      }

      // Other settings:
      if (!string.IsNullOrEmpty(this.Token))
        parameters.Add("token", this.Token);

      // The current tick count makes each URL unique, so neither the browser nor a proxy can
      // answer from cache.
      if (disableClientCaching)
      {
        parameters.Add("_ts", DateTime.Now.Ticks.ToString());
      }
      // f=image asks the service for the image bytes instead of a JSON description of the image.
      parameters.Add("f", "image");
      return parameters;
    }

    /// <summary>
    /// Converts to UTC first, so a local or unspecified time is shifted by the local offset, then
    /// rounds the span to whole milliseconds. Example: 1970-01-01 00:00:01 UTC gives 1000.
    /// </summary>
    internal static long MillisecondsSinceEpoch(DateTime time)
    {
      return (long)Math.Round((time.ToUniversalTime() - Epoch).TotalMilliseconds);
    }

    /// <summary>
    /// Builds the dynamicLayers JSON array, one object per layer. It left-joins each
    /// DynamicLayerInfo to its drawing options, definition and time options by layer ID, so missing
    /// matches stay null. It returns null when no layer infos are given.
    /// </summary>
    private string GenerateDynamicLayersParameter(LayerDrawingOptionsCollection layerDrawingOptions, IEnumerable<DynamicLayerInfo> dynamicLayerInfos, int[] layers, System.Collections.ObjectModel.ObservableCollection<LayerDefinition> layerDefinitions, double scale, LayerTimeOptionCollection layerTimeOptions)
    {
        if (dynamicLayerInfos != null)
        {
            if (layers != null)
            {
                // When an explicit layer list exists, only those IDs are written, whatever their
                // default visibility.
                dynamicLayerInfos = dynamicLayerInfos.Where(c => layers.Contains(c.ID));
            }

            // An empty collection replaces null so the join below has something to join against
            // and keeps every layer.
            if (layerDrawingOptions == null)
                layerDrawingOptions = new LayerDrawingOptionsCollection();
            var definition = from c in dynamicLayerInfos
                             join p in layerDrawingOptions on c.ID equals p.LayerID into ps
                             from p in ps.DefaultIfEmpty()
                             select new DynamicLayerDefinition { Option = p, Info = c };

            if (layerDefinitions != null)
            {
                // Left join on LayerID. If two definitions share an ID, the SelectMany yields that
                // layer once per match, so it would appear twice in the array.
                definition = definition.GroupJoin(layerDefinitions, c => c.Info.ID, p => p.LayerID, (c, ps) => new { c, ps })
                                        .SelectMany(a => a.ps.DefaultIfEmpty(), (a, p) => new DynamicLayerDefinition { Option = a.c.Option, Info = a.c.Info, Definition = p });
            }

            if (layerTimeOptions != null && layerTimeOptions.Count > 0)
            {
                // Time options are keyed by string LayerId, so the integer ID is converted to a
                // string for the comparison.
                definition = definition.GroupJoin(layerTimeOptions, c => c.Info.ID.ToString(), p => p.LayerId, (c, ps) => new { c, ps })
                                        .SelectMany(a => a.ps.DefaultIfEmpty(), (a, p) => new DynamicLayerDefinition { Option = a.c.Option, Info = a.c.Info, Definition = a.c.Definition, LayerTimeOption = p });
            }


            // The writer fills sb, which is read only after the using block has disposed the
            // writer.
            var sb = new StringBuilder();
            using (var jw = new JsonWriter(new StringWriter(sb)))
            {
                jw.StartArray();
                
                // The query is deferred, so all joins run here, once, while the array is written.
                foreach (var item in definition)
                {
                    // Time options joined above are passed here, so they are written to the JSON.
                    BuildDynamicLayerEntry(jw, item.Info.ID, item.Info.Source, item.Option, item.Definition == null ? null : item.Definition.Definition, item.LayerTimeOption);
                }
                jw.EndArray();
            }
            return sb.ToString();
        }

        // Null here becomes the dynamicLayers value in the export parameters.
        return null;
    }

        /// <summary>
        /// Writes one dynamic layer object: id, then the optional source, drawingInfo and
        /// layerTimeOptions, and last definitionExpression. The first property uses WriteProperty
        /// and each later one uses an append call.
        /// </summary>
        internal static void BuildDynamicLayerEntry(JsonWriter jw, int layerID, LayerSource source, LayerDrawingOptions Option = null, string definitionExpression = null, TimeOption layerTimeOption = null)
        {
            jw.StartObject();
            jw.WriteProperty("id", layerID);
            if (source != null)
            {
                jw.StartAppendProperty("source");
                jw.WriteJsonValue(source.ToJson());
            }

            if (Option != null)
            {
                jw.StartAppendProperty("drawingInfo");
                jw.StartObject();
                // Opacity from 0 to 1 becomes a transparency percentage: opacity 0.75 gives 25,
                // and full opacity gives 0.
                jw.WriteProperty("transparency", ((100 - Option.Opacity * 100)));
                jw.AppendProperty("scaleSymbols", Option.ScaleSymbols, true);
                jw.AppendProperty("showLabels", Option.ShowLabels, true);
                // A renderer is written only when it can serialize itself to JSON; otherwise
                // drawingInfo carries just transparency and the symbol flags.
                if (Option.Renderer != null && Option.Renderer is IJsonSerializable)
                {
                    jw.StartAppendProperty("renderer");
                    string rendererJson = (Option.Renderer as IJsonSerializable).ToJson();
                    // The renderer's own JSON may contain "__type" entries, which this loop
                    // removes before the renderer is embedded.
                    int typeIndex = rendererJson.IndexOf("\"__type\":");
                    while (typeIndex > -1)
                    {
                        // Finds the end of the quoted type value. For {"__type":"X","symbol":…}
                        // the text from "__type" up to and including the quote and comma is
                        // removed, leaving {"symbol":…}.
                        int endTypeIndex = rendererJson.Substring(typeIndex).IndexOf("\",");
                        if (endTypeIndex > -1)
                            rendererJson = rendererJson.Substring(0, typeIndex) + rendererJson.Substring(typeIndex + endTypeIndex + 2);
                        // After a removal the next search restarts at the same index because the
                        // text has shifted; if no closing quote and comma was found, it moves one
                        // character forward so the loop cannot repeat forever.
                        typeIndex = rendererJson.IndexOf("\"__type\":", endTypeIndex > -1 ? typeIndex : typeIndex + 1);
                    }
                    jw.WriteJsonValue(rendererJson);
                }
                jw.EndObject();
            }

            if (layerTimeOption != null)
            {
                jw.StartAppendProperty("layerTimeOptions");
                jw.StartObject();
                jw.WriteProperty("useTime", layerTimeOption.UseTime);
                jw.AppendProperty("timeDataCumulative", layerTimeOption.TimeDataCumulative, true);
                if (layerTimeOption.TimeOffset != 0)
                {
                    jw.AppendProperty("timeOffset", layerTimeOption.TimeOffset, true);
                    // There are no standard enums for this, 
                    // but the ArcGIS REST Services expects this format: esriTimeUnitsMilliseconds
                    jw.AppendProperty("timeOffsetUnits", string.Format("esriTimeUnits{0}", layerTimeOption.TimeOffsetUnit), true);
                }
                jw.EndObject();
            }

            // An empty expression is left out entirely, not written as an empty string.
            if (!string.IsNullOrEmpty(definitionExpression))
            {
                jw.AppendProperty("definitionExpression", definitionExpression, true);
            }

            jw.EndObject();
        }

    internal delegate void UrlCompleteHandler(MapImage mapInfo);
    /// <summary>
    /// Sends the extent, size and format to the service address itself with f=json.
    /// exportGPImage_RequestCompleted then parses the JSON reply into a MapImage for onComplete,
    /// which is also passed to BeginRequest.
    /// </summary>
    internal void GetGPImageUrl(Envelope extent, int width, int height, string imageFormat, bool disableClientCaching, UrlCompleteHandler onComplete)
    {
      var parameters = new Dictionary<string, string>();
      parameters.Add("bbox", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}", extent.XMin, extent.YMin, extent.XMax, extent.YMax));
      parameters.Add("size", string.Format("{0},{1}", width, height));
      parameters.Add("format", imageFormat);

      if (imageFormat.StartsWith("png"))
        parameters.Add("transparent", "true");

      string spatialRef;
      if (extent.SpatialReference != null)
      {
        spatialRef = (extent.SpatialReference.WKID > 0 && extent.SpatialReference.VcsWKID < 1) ? extent.SpatialReference.WKID.ToString() : extent.SpatialReference.ToJson();
        parameters.Add("imageSR", spatialRef);
        parameters.Add("bboxSR", spatialRef);
      }

      if (disableClientCaching)
      {
        parameters.Add("_ts", DateTime.Now.Ticks.ToString());
      }

      // Other settings:
      if (!string.IsNullOrEmpty(this.Token))
        parameters.Add("token", this.Token);
      parameters.Add("f", "json");

      // Unlike the export calls, no path segment is appended to the service URL.
      WebRequest request = new WebRequest { Url = this.mapServiceUrl, Parameters = parameters, ProxyUrl = this.proxyUrl };
      request.Completed += exportGPImage_RequestCompleted;
      request.BeginRequest(onComplete, this.Credentials);
    }

    /// <summary>
    /// Image-service counterpart of GetImageStream; its completion reuses
    /// exportMap_RequestCompleted, so onComplete gets the stream or null on error.
    /// </summary>
    internal void GetImageServerImageStream(Envelope extent, int width, int height, int[] bandIds, ArcGISImageServiceLayer.ImageServiceImageFormat format, string pixelType, ArcGISImageServiceLayer.ImageServiceInterpolation interpolation, int? compressionQuality, double? noData, Color? noDataColor, NoDataInterpretation noDataInterpretation, TimeExtent timeExtent, MosaicRule mosaicRule, RenderingRule renderingRule, bool disableClientCaching, Action<Stream> onComplete)
    {
      WebRequest request = new WebRequest();
      request.Completed += exportMap_RequestCompleted;
      request.Url = string.Format("{0}/exportImage", mapServiceUrl);
      request.ProxyUrl = this.proxyUrl;
      request.Parameters = BuildImageServiceParameters(extent, width, height, bandIds, format, pixelType, interpolation, compressionQuality, noData, noDataColor, noDataInterpretation, timeExtent, mosaicRule, renderingRule, disableClientCaching);
      request.BeginDownload(onComplete, this.Credentials);
    }

    /// <summary>
    /// Returns the exportImage URL with the same parameters that GetImageServerImageStream would
    /// send.
    /// </summary>
    internal string GetImageServerUrl(Envelope extent, int width, int height, int[] bandIds, ArcGISImageServiceLayer.ImageServiceImageFormat format, string pixelType, ArcGISImageServiceLayer.ImageServiceInterpolation interpolation, int? compressionQuality, double? noData, Color? noDataColor, NoDataInterpretation noDataInterpretation, TimeExtent timeExtent, MosaicRule mosaicRule, RenderingRule renderingRule, bool disableClientCaching)
    {
      var parameters = BuildImageServiceParameters(extent, width, height, bandIds, format, pixelType, interpolation, compressionQuality, noData, noDataColor, noDataInterpretation, timeExtent, mosaicRule, renderingRule, disableClientCaching);
      string args = WebRequest.GetUrlEncodedQueryString(parameters);
      return WebRequest.CreateUrl(string.Format("{0}/exportImage", mapServiceUrl), args, this.proxyUrl);
    }

    /// <summary>
    /// Builds exportImage parameters; optional values are added only when set, so the service
    /// applies its own defaults for anything left out.
    /// </summary>
    private Dictionary<string, string> BuildImageServiceParameters(Envelope extent, int width, int height, int[] bandIds, ArcGISImageServiceLayer.ImageServiceImageFormat format, string pixelType, ArcGISImageServiceLayer.ImageServiceInterpolation interpolation, int? compressionQuality, double? noData, Color? noDataColor, NoDataInterpretation noDataInterpretation, TimeExtent timeExtent, MosaicRule mosaicRule, RenderingRule renderingRule, bool disableClientCaching)
    {
      // Clamps quality into 0–100, for example 150 becomes 100 and -5 becomes 0; a null quality is
      // left null and not sent.
      if (compressionQuality < 0 && compressionQuality.HasValue) compressionQuality = 0;
      if (compressionQuality > 100 && compressionQuality.HasValue) compressionQuality = 100;

      var parameters = new Dictionary<string, string>();
      parameters.Add("bbox", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1},{2},{3}", extent.XMin, extent.YMin, extent.XMax, extent.YMax));
      parameters.Add("size", string.Format("{0},{1}", width, height));
      // The Default format sends no format parameter; others send the lower-case enum name.
      if (format != ArcGISImageServiceLayer.ImageServiceImageFormat.Default)
        parameters.Add("format", format.ToString().ToLower());
      if (!string.IsNullOrEmpty(pixelType))
        parameters.Add("pixelType", pixelType.ToUpper());
      // The interpolation enum name is prefixed with RSP_.
      parameters.Add("interpolation", "RSP_" + interpolation.ToString());
      if (compressionQuality.HasValue)
        parameters.Add("compressionQuality", compressionQuality.Value.ToString());
      if (noDataColor.HasValue || noData.HasValue)
      {
        // A color takes precedence over a numeric value and is sent as R,G,B, for example pure red
        // gives 255,0,0.
        parameters.Add("noData", noDataColor.HasValue ? string.Format("{0},{1},{2}", noDataColor.Value.R, noDataColor.Value.G, noDataColor.Value.B) : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", noData.Value));
        // The interpretation is sent only when it differs from EsriNoDataMatchAny, as esriNoData
        // followed by the enum name.
        if (noDataInterpretation != NoDataInterpretation.EsriNoDataMatchAny)
          parameters.Add("noDataInterpretation", string.Format("esriNoData{0}", noDataInterpretation));
      }


      if (extent.SpatialReference != null)
      {
        parameters.Add("imageSR", string.Format("{0}", (extent.SpatialReference.WKID > 0 && extent.SpatialReference.VcsWKID < 1) ? extent.SpatialReference.WKID.ToString() : extent.SpatialReference.ToJson()));
        // The box spatial reference always equals the image one, as in the map export parameters.
        parameters.Add("bboxSR", parameters["imageSR"]);
      }

      // bandIds:
      if (bandIds != null && bandIds.Length > 0)
      {
        // Joins band IDs with commas, for example {0, 2, 1} becomes 0,2,1; a null or empty array
        // sends no bandIds.
        var br = "";
        foreach (int bandid in bandIds)
        {
          if (br.Length > 0)
            br += ",";
          br += string.Format("{0}", bandid);
        }
        parameters.Add("bandIds", br);
      }

      // time interval:
      // NOTE: Possible Esri bug --- Times must be in milli-seconds and in UTC
      if (timeExtent != null)
      {
        if (timeExtent.Start == timeExtent.End)
          parameters.Add("time", string.Format("{0}", MillisecondsSinceEpoch(timeExtent.Start)));
        else
          parameters.Add("time", string.Format("{0},{1}", MillisecondsSinceEpoch(timeExtent.Start), MillisecondsSinceEpoch(timeExtent.End)));
      }

      if (mosaicRule != null)
      {
          // The mosaic rule is serialized with DataContractJsonSerializer, then the stream is
          // rewound so the reader sees the JSON from its start.
          using (var memoryStream = new MemoryStream())
          {
              var serializer = new DataContractJsonSerializer(typeof(MosaicRule));
              serializer.WriteObject(memoryStream, mosaicRule);
              memoryStream.Position = 0;
              StreamReader sr = new StreamReader(memoryStream);
              parameters.Add("mosaicRule", sr.ReadToEnd());
              sr.Dispose();
          }
      }

      if (renderingRule != null)
      {
        parameters.Add("renderingRule", renderingRule.ToJson());
      }

      // Other settings:
      if (!string.IsNullOrEmpty(this.Token))
        parameters.Add("token", this.Token);
      parameters.Add("f", "image");

      if (disableClientCaching)
      {
        parameters.Add("_ts", DateTime.Now.Ticks.ToString());
      }

      return parameters;
    }

    /// <summary>
    /// Shared completion for map and image exports: the stored Action&lt;Stream&gt; gets the result
    /// stream, or null when the request reported an error.
    /// </summary>
    private void exportMap_RequestCompleted(object sender, WebRequest.RequestEventArgs e)
    {
      Action<Stream> callback = (Action<Stream>)e.UserState;
      if (e.Error == null)
      {
        callback(e.ResultStream);
      }
      else
      {
        callback(null);
      }
    }

    /// <summary>
    /// Turns a JSON result reply into a MapImage and always calls the stored callback once,
    /// possibly with null.
    /// </summary>
    private void exportGPImage_RequestCompleted(object sender, WebRequest.RequestEventArgs e)
    {
      UrlCompleteHandler callback = (UrlCompleteHandler)e.UserState;
      MapImage info = null;
      Exception error = null;
      // A cancellation counts as a fault but carries no exception, so in that case the callback
      // receives null, not a MapImage with an error.
      if (!CheckForFault(e, out error))
      {
        try
        {
          string result = e.Result;
          DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(GPResultImageResponse));
          // The text is turned into UTF-16 bytes before deserialization; parse failures and a
          // missing value are swallowed by the empty catch, leaving info null.
          System.IO.MemoryStream ms = new System.IO.MemoryStream(Encoding.Unicode.GetBytes(result));
          GPResultImageResponse imageInfo = ser.ReadObject(ms) as GPResultImageResponse;
          info = imageInfo.value.mapImage;
        }
        catch
        {
        }
      }
      else if (error != null)
      {
        // The error is wrapped in a MapImage so the caller can distinguish failure from an empty
        // result.
        info = new MapImage { Error = error };
      }
      callback(info);
    }

    /// <summary>
    /// Legend tree from the first successful legend query, reused by later queries that do not use
    /// dynamic layer rendering.
    /// </summary>
    LayerLegendInfo _layerLegendInfo;
    /// <summary>
    /// Fetches legend JSON for the service and turns it into one root LayerLegendInfo whose
    /// children follow the service's layer and group structure. Failures and cancellations go to
    /// errorCallback; success goes to callback, on the UI thread when one exists.
    /// </summary>
    internal void QueryLegendInfos(Action<LayerLegendInfo> callback, Action<Exception> errorCallback, ESRI.ArcGIS.Client.Layer layer)
    {
      ArcGISDynamicMapServiceLayer dynamicMapServiceLayer = layer as ArcGISDynamicMapServiceLayer;

      // Dynamic rendering bypasses the cache because drawing options can change the legend between
      // calls.
      bool useDynamicLayerRendering = UseDynamicLayerRendering(layer);

      bool disableClientCaching = dynamicMapServiceLayer != null ? dynamicMapServiceLayer.DisableClientCaching : false;
      // Remembering on the MapService because there may be multiple layers off a single service.
      // The first requested layer will result in the legend being downloaded, all subsiquent layers will be able to just use the cached info.
      if (_layerLegendInfo != null && !useDynamicLayerRendering)
      {
        // The cached tree is returned synchronously, before any request is made.
        callback(_layerLegendInfo);
        return;
      }

      string url;
      var parameters = new Dictionary<string, string>();

      if (useDynamicLayerRendering && dynamicMapServiceLayer != null)
      {
          // Without explicit dynamic layer infos, they are created from the layer's own layer
          // infos so every sub-layer is still described.
          var dynamicLayerInfos = dynamicMapServiceLayer.DynamicLayerInfos ?? dynamicMapServiceLayer.CreateDynamicLayerInfosFromLayerInfos();
          string dynamicLayerDefinition = GenerateDynamicLayersParameter(dynamicMapServiceLayer.LayerDrawingOptions, dynamicLayerInfos, null, null, double.NaN, null);
          parameters.Add("dynamicLayers", dynamicLayerDefinition);
      }

      // Services newer than version 10 have their own legend endpoint; otherwise, or when metadata
      // was never loaded, an external legend tool is called with the service URL as an argument.
      if (mapServiceInfo != null && mapServiceInfo.CurrentVersion > 10)
      {
        // Metadata from services load from a map or image service directory.
        url = string.Format("{0}/legend", mapServiceUrl);
      }
      else
      {
        // When using old Esri services or metadata could not be loaded make a call to the image extractor service.
        url = string.Format("http://www.arcgis.com/sharing/tools/legend?soapUrl={0}&returnbytes=true", mapServiceUrl);
        // Responses from the external tool are never taken from a cache.
        disableClientCaching = true;
      }
            
      parameters.Add("f", "json");
      if (disableClientCaching)
      {
        parameters.Add("_ts", DateTime.Now.Ticks.ToString());
      }
      if (!string.IsNullOrEmpty(Token))
      {
        parameters.Add("token", Token);
      }

      WebRequest request = new WebRequest
      {
        Url = url,
        Parameters = parameters,
      };
      // Runs when the legend request completes; all parsing and tree building happens here.
      request.Completed += (object s, WebRequest.RequestEventArgs e) =>
      {
        if (e.Error != null)
        {
          if (errorCallback != null)
            errorCallback(e.Error);
        }
        else
        {
          // The root's child list is filled in place below, so the root already references the
          // final list.
          var layerLegendInfos = new List<LayerLegendInfo>();
          var rootLayerLegend = new LayerLegendInfo { LayerLegendInfos = layerLegendInfos };

          if (mapServiceInfo != null)
          {
            rootLayerLegend.LayerDescription = mapServiceInfo.Description;
            // Takes the second-to-last path segment; for a URL ending …/services/Roads/MapServer
            // the name is Roads.
            rootLayerLegend.LayerName = mapServiceUrl.Split('/').Reverse().Skip(1).FirstOrDefault();
          }

          // Cancellation is reported as an error, and the result is neither parsed nor cached.
          if (e.Cancelled)
          {
            if (errorCallback != null)
              errorCallback(new Exception(ESRI.ArcGIS.Client.Properties.Resources.WebRequest_Canceled));
            return;
          }

          var result = e.Result;
          var jss = new ESRI.ArcGIS.Client.Utils.JavaScriptSerializer();
          // The legend JSON is parsed into dictionaries; only a "layers" array contributes
          // entries.
          IDictionary<string, object> jsonResult = jss.DeserializeObject(result) as IDictionary<string, object>;
          if (jsonResult.ContainsKey("layers"))
          {
            System.Collections.IEnumerable layerInfos = jsonResult["layers"] as System.Collections.IEnumerable;
            if (layerInfos != null)
            {
              foreach (System.Collections.Generic.IDictionary<string, object> layerInfoJson in layerInfos)
              {
                LayerLegendInfo layerLegendInfo = LayerLegendInfo.FromDictionary(layerInfoJson, mapServiceUrl);
                if (layerLegendInfo != null)
                {
                  // Each parsed entry has its scale range snapped to the cache levels before it is
                  // added.
                  AdjustScaleToLODs(layerLegendInfo, layer);
                  layerLegendInfos.Add(layerLegendInfo);
                }
              }
            }
          }

          // Missing entries must be added before the hierarchy is built, because the grouping step
          // looks up every group layer's own legend and uses it without a null check.
          if (useDynamicLayerRendering)
          {
            AddMissingDynamicLayerLegends(layerLegendInfos, dynamicMapServiceLayer);
            InitLegendHierarchyFromDynamicInfos(layerLegendInfos, dynamicMapServiceLayer);
          }
          else
          {
            // Sometimes the legends don't come back for all sublayers.
            AddMissingLayerLegends(layerLegendInfos, layer);
            // Groups are built from the service metadata, moving sub-layer legends under their
            // group entries.
            InitLegendHierarchy(layerLegendInfos);
          }
          // Remember legend
          _layerLegendInfo = rootLayerLegend;

          // The callback is marshalled to the UI thread in the same way as OnInitialized.
          var dispatcher = Application.Current == null ? null : Application.Current.Dispatcher;
          if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(new Action(() => callback(rootLayerLegend)));
          else
            callback(rootLayerLegend);
        }
      };
      // The proxy is set before BeginRequest; the object initializer above set only the URL and
      // parameters.
      request.ProxyUrl = proxyUrl;
      request.BeginRequest(this.Credentials);
    }

    /// <summary>
    /// Adds a placeholder legend for each service layer the legend response left out, so every
    /// layer in the metadata has an entry.
    /// </summary>
    private void AddMissingLayerLegends(IList<LayerLegendInfo> layerLegendInfos, ESRI.ArcGIS.Client.Layer layer)
    {
      if (mapServiceInfo != null && mapServiceInfo.Layers != null)
      {
        // index follows the metadata order, so a missing layer is inserted where it belongs.
        // Example: metadata layers 0, 1, 2 and returned legends [0, 2]: layer 1 is inserted at
        // index 1, giving [0, 1, 2].
        int index = 0;
        foreach (var layerInfo in mapServiceInfo.Layers)
        {
          // Searches the whole tree, though the list is still flat when this runs.
          LayerLegendInfo llInfo = FindLayerLegendByID(layerLegendInfos, layerInfo.ID);
          if (llInfo == null)
          {
            llInfo = new LayerLegendInfo { SubLayerID = layerInfo.ID, MaximumScale = layerInfo.MaxScale, MinimumScale = layerInfo.MinScale, LayerName = layerInfo.Name };
            AdjustScaleToLODs(llInfo, layer);
            layerLegendInfos.Insert(index, llInfo);
          }
          index++;
        }
      }
    }

    /// <summary>
    /// Dynamic-mode version: uses DynamicLayerInfos when present, otherwise the layer's Layers, and
    /// also overwrites scales and non-empty names of existing entries with the layer's own values.
    /// </summary>
    private static void AddMissingDynamicLayerLegends(IList<LayerLegendInfo> layerLegendInfos, ArcGISDynamicMapServiceLayer dynLayer)
    {
      if (dynLayer.DynamicLayerInfos != null || dynLayer.Layers != null)
      {
        int index = 0;
        // DynamicLayerInfos is cast to LayerInfo so both sources go through the same loop.
        IEnumerable<LayerInfo> layerInfos = dynLayer.DynamicLayerInfos == null ? dynLayer.Layers : dynLayer.DynamicLayerInfos.Cast<LayerInfo>();
        foreach (var layerInfo in layerInfos)
        {
          var llInfo = FindLayerLegendByID(layerLegendInfos, layerInfo.ID);
          if (llInfo == null)
          {
            llInfo = new LayerLegendInfo { SubLayerID = layerInfo.ID, MaximumScale = layerInfo.MaxScale, MinimumScale = layerInfo.MinScale, LayerName = layerInfo.Name };
            layerLegendInfos.Insert(index, llInfo);
          }
          else
          {
            // Use values from layerInfo
            llInfo.MaximumScale = layerInfo.MaxScale;
            // The layer's scale range replaces the one from the legend response, since it is the
            // range actually drawn.
            llInfo.MinimumScale = layerInfo.MinScale;
            if (!string.IsNullOrEmpty(layerInfo.Name))
              llInfo.LayerName = layerInfo.Name;
          }

          index++;
        }
      }
    }

    /// <summary>
    /// Snaps a legend entry's scale limits to the cache levels, and only for a single fused cache
    /// that has levels; dynamic rendering is left unchanged.
    /// </summary>
    private void AdjustScaleToLODs(LayerLegendInfo layerLegendInfo, ESRI.ArcGIS.Client.Layer layer)
    {
      if (UseDynamicLayerRendering(layer))
        return;

      bool dynLayer = layer is ArcGISDynamicMapServiceLayer;
      // Dynamic map layers snap to the nearest cache level at or above the limit; tiled layers use
      // the midpoint between neighbouring levels.
      if (mapServiceInfo != null && mapServiceInfo.SingleFusedMapCache && mapServiceInfo.TileInfo != null && mapServiceInfo.TileInfo.LODs != null && mapServiceInfo.TileInfo.LODs.Length > 0)
      {
        layerLegendInfo.MaximumScale = dynLayer ? AdjustDynamicLayerScaleToLODs(layerLegendInfo.MaximumScale) : AdjustTiledLayerScaleToLODs(layerLegendInfo.MaximumScale);
        layerLegendInfo.MinimumScale = dynLayer ? AdjustDynamicLayerScaleToLODs(layerLegendInfo.MinimumScale) : AdjustTiledLayerScaleToLODs(layerLegendInfo.MinimumScale);
      }
    }

    /// <summary>
    /// Zero means no limit and is kept, as is any scale from a service older than 10.01. Otherwise
    /// it returns the last LOD scale that is at or above the input.
    /// </summary>
    private double AdjustDynamicLayerScaleToLODs(double scale)
    {
      // With levels 100000, 50000, 25000 and scale 40000, the levels at or above it are 100000 and
      // 50000, so 50000 is returned; if no level is at or above the input, the result is 0.
      if (scale == 0 || mapServiceInfo.CurrentVersion < 10.01)
        return scale;

      // snap scale to a LOD level using slightly larger scale (ie min scale).
      return mapServiceInfo.TileInfo.LODs.Where(lod => lod.Scale >= scale).Select(lod => lod.Scale).LastOrDefault();
    }

    /// <summary>
    /// Returns the midpoint between the last level at or above the scale and the first level below
    /// it, or 0, meaning no limit, when either neighbour is missing.
    /// </summary>
    private double AdjustTiledLayerScaleToLODs(double scale)
    {
      if (scale == 0)
        return 0;

      // With levels 100000, 50000, 25000 and scale 40000, high is 50000 and low is 25000, so the
      // result is 37500.
      double scaleHigh = mapServiceInfo.TileInfo.LODs.Where(lod => lod.Scale >= scale).Select(lod => lod.Scale).LastOrDefault();
      double scaleLow = mapServiceInfo.TileInfo.LODs.Where(lod => lod.Scale < scale).Select(lod => lod.Scale).FirstOrDefault();

      // A scale above every level or at or below the smallest level has no neighbour on one side
      // and becomes 0.
      if (scaleHigh == 0 || scaleLow == 0)
        return 0;

      // If lod's not found, calc a new scale that results in a the same tile resolution
      return (scaleHigh + scaleLow) / 2;
    }

    /// <summary>
    /// For each group layer in the metadata, gives its legend a new child list, marks it as a
    /// group, and moves the legends of its sub-layers from the root list into that list.
    /// </summary>
    private void InitLegendHierarchy(IList<LayerLegendInfo> rootLayerLegends)
    {
      if (mapServiceInfo != null && mapServiceInfo.Layers != null)
      {
        foreach (var layerInfo in mapServiceInfo.Layers)
        {
          if (layerInfo.SubLayerIds != null)
          {
            // Find this legend
            LayerLegendInfo groupLayer = FindLayerLegendByID(rootLayerLegends, layerInfo.ID);
            // Create list if it doesn't exists
            var legendInfos = new System.Collections.Generic.List<LayerLegendInfo>();
            // Any children the group legend already had are replaced, not merged.
            groupLayer.LayerLegendInfos = legendInfos;
            groupLayer.LayerType = "Group Layer";

            // Move the legend and their children to this group layer
            foreach (int subId in layerInfo.SubLayerIds)
            {
              // Sub-layers are found anywhere in the tree, but Remove below only takes them out of
              // the root list.
              LayerLegendInfo subLayerLegend = FindLayerLegendByID(rootLayerLegends, subId);
              if (subLayerLegend != null)
              {
                legendInfos.Add(subLayerLegend);
                rootLayerLegends.Remove(subLayerLegend);
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// Same grouping as InitLegendHierarchy, driven by the layer's dynamic infos or its Layers
    /// instead of the service metadata.
    /// </summary>
    private static void InitLegendHierarchyFromDynamicInfos(IList<LayerLegendInfo> rootLayerLegends, ArcGISDynamicMapServiceLayer dynLayer)
    {
      if (dynLayer.DynamicLayerInfos != null || dynLayer.Layers != null)
      {
        // The layer source is chosen the same way as in AddMissingDynamicLayerLegends, so every
        // group ID looked up here was given a legend there.
        IEnumerable<LayerInfo> layerInfos = dynLayer.DynamicLayerInfos == null ? dynLayer.Layers : dynLayer.DynamicLayerInfos.Cast<LayerInfo>();
        foreach (var layerInfo in layerInfos)
        {
          if (layerInfo.SubLayerIds != null)
          {
            // Find this legend
            LayerLegendInfo groupLayer = FindLayerLegendByID(rootLayerLegends, layerInfo.ID);
            // Create list if it doesn't exists
            var legendInfos = new System.Collections.Generic.List<LayerLegendInfo>();
            groupLayer.LayerLegendInfos = legendInfos;
            groupLayer.LayerType = "Group Layer";

            // Move the legend and their children to this group layer
            foreach (int subId in layerInfo.SubLayerIds)
            {
              LayerLegendInfo subLayerLegend = FindLayerLegendByID(rootLayerLegends, subId);
              if (subLayerLegend != null)
              {
                legendInfos.Add(subLayerLegend);
                rootLayerLegends.Remove(subLayerLegend);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Lazy depth-first, pre-order walk: each entry is yielded before its children, so a parent is
    /// found before any descendant.
    /// </summary>
    private static IEnumerable<LayerLegendInfo> Descendants(IEnumerable<LayerLegendInfo> layerLegendInfos)
    {
      foreach (LayerLegendInfo layerLegendInfo in layerLegendInfos)
      {
        yield return layerLegendInfo;
        if (layerLegendInfo.LayerLegendInfos != null)
        {
          foreach (var legend in Descendants(layerLegendInfo.LayerLegendInfos))
          {
            yield return legend;
          }
        }
      }
    }

    /// <summary>
    /// Returns the first entry with the sub-layer ID in that walk order, or null when none matches.
    /// </summary>
    private static LayerLegendInfo FindLayerLegendByID(IEnumerable<LayerLegendInfo> layerLegendInfos, int layerID)
    {
      return Descendants(layerLegendInfos).FirstOrDefault(item => item.SubLayerID == layerID);
    }

    /// <summary>
    /// Checks if the layer the DynamicLayerRendering feature.
    /// DynamicRendering was an early, experimental, feature so this feature is only to be enabled if the user specifically request it.
    /// </summary>
    /// <param name="layer">The layer to check for experimental dynamic layer rendering.</param>
    private static bool UseDynamicLayerRendering(ESRI.ArcGIS.Client.Layer layer)
    {
      // The layer must be a dynamic map layer that supports dynamic layers and has either dynamic
      // layer infos or drawing options set.
      ArcGISDynamicMapServiceLayer dynLayer = layer as ArcGISDynamicMapServiceLayer;
      return dynLayer != null && dynLayer.SupportsDynamicLayers && (dynLayer.DynamicLayerInfos != null || dynLayer.LayerDrawingOptions != null);
    }

    internal delegate void RestFaultEventHandler(object sender, RestFaultEventArgs args);
    /// <summary>
    /// Carries either a cancellation flag or an error.
    /// </summary>
    internal class RestFaultEventArgs
    {
      public Boolean Cancelled { get; internal set; }
      public Exception Error { get; internal set; }
    }
    /// <summary>
    /// Raised on whichever thread detected the failure; unlike Initialized, it is not marshalled to
    /// the UI dispatcher.
    /// </summary>
    internal event RestFaultEventHandler Fault;

    internal class MapServiceInitalizeArgs : EventArgs
    {
      public MapService MapService { get; set; }
    }

    /// <summary>
    /// Returns true when the completion should not be processed. It checks, in order, cancellation,
    /// a transport error, and then a JSON error body read from the result text; each case raises
    /// Fault.
    /// </summary>
    private Boolean CheckForFault(AsyncCompletedEventArgs e, out Exception ex)
    {
      // Check for cancel
      if (e.Cancelled)
      {
        // On cancellation Fault carries only the Cancelled flag, and ex stays null.
        if (this.Fault != null)
          this.Fault(this, new RestFaultEventArgs { Cancelled = true });

        ex = null;
        return true;
      }

      if (CheckForException(e.Error, out ex))
        return true;

      // Check for Json Error
      string result = null;
      // The result text is read only from the two known argument types; other types give null,
      // which CheckForJsonError treats as no error.
      if (e is WebRequest.RequestEventArgs)
        result = (e as WebRequest.RequestEventArgs).Result;
      else if (e is System.Net.DownloadStringCompletedEventArgs)
        result = (e as System.Net.DownloadStringCompletedEventArgs).Result;

      return CheckForJsonError(result, out ex);
    }

    /// <summary>
    /// Returns true for any non-null exception, raising Fault first when there are subscribers.
    /// </summary>
    private Boolean CheckForException(Exception e, out Exception ex)
    {
      // Check for asycompleted error
      if (e != null)
      {
        if (this.Fault != null)
        {
          // A security exception is wrapped with a resource message, and the wrapped one is also
          // returned in ex; without subscribers the original is returned.
          if (e is System.Security.SecurityException)
            e = new System.Security.SecurityException(ESRI.ArcGIS.Client.Properties.Resources.MapService_SecurityException, e);
          this.Fault(this, new RestFaultEventArgs { Error = e });
        }

        ex = e;
        return true;
      }
      ex = null;
      return false;
    }

    /// <summary>
    /// Treats a non-null result from ServiceError.CreateFromJSON as a service error, reports it
    /// through Fault and returns it; null or empty text is never an error.
    /// </summary>
    private Boolean CheckForJsonError(string result, out Exception ex)
    {
      // Check for Json Error
      if (!string.IsNullOrEmpty(result))
      {
        var serviceError = ServiceError.CreateFromJSON(result);
        if (serviceError != null)
        {
          if (this.Fault != null)
            this.Fault(this, new RestFaultEventArgs { Error = serviceError });
          ex = serviceError;
          return true;
        }
      }
      ex = null;
      return false;
    }

    /// <summary>
    /// One row of the dynamic layer joins: the layer info plus its drawing option, definition and
    /// time option, each null when no match was found.
    /// </summary>
    private struct DynamicLayerDefinition
    {
        public DynamicLayerInfo Info;
        public LayerDrawingOptions Option;
        public LayerDefinition Definition;
        public TimeOption LayerTimeOption;
    }
  }
}
