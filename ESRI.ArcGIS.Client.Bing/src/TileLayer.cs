namespace ESRI.ArcGIS.Client.Bing
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Markup;
    using System.Collections.ObjectModel;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Text;
    using System.IO;
    using System.Xml;
    using System.Linq;
    using ESRI.ArcGIS.Client.Bing.ImageryService;
    using ESRI.ArcGIS.Client.Geometry;
    using ESRI.ArcGIS.Client.Bing.Properties;

    /// <summary>
    /// This class defines a Bing layer.
    /// </summary>
    public sealed class TileLayer : TiledMapServiceLayer, IAttribution
    {
        /// <summary>
        /// Specifies the style of the map images from the Bing service.
        /// </summary>
        public enum LayerType
        {
            /// <summary>
            /// Roads layer
            /// </summary>
            Road,
            /// <summary>
            /// Aerial layer
            /// </summary>
            Aerial,
            /// <summary>
            /// Aerial layer with labels overlaid on the imagery
            /// </summary>
            AerialWithLabels
        }

        #region Private Fields

        /// <summary>
        /// Prefix joined to the endpoint suffixes below to form the fallback address; when it is
        /// "https", createClient also switches the binding to transport security.
        /// </summary>
        string scheme = "http";
        const string stagingEndpoint = "://staging.dev.virtualearth.net/webservices"
            + "/v1/imageryservice/imageryservice.svc";
        const string productionEndpoint = "://dev.virtualearth.net/webservices"
            + "/v1/imageryservice/imageryservice.svc";
        /// <summary>
        /// Half the width of the square full extent: FullExtent and the tile origin run from minus
        /// this value to plus this value on both axes.
        /// </summary>
        const double corner = 20037508.3427892;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="TileLayer"/> class.
        /// </summary>
        public TileLayer()
        {
            this.SpatialReference = new SpatialReference(102100);
            this.LayerStyle = LayerType.Road;
            this.Culture = new CultureInfo("en-US");
            // Read only by createClient, and only when no configured endpoint named
            // BasicHttpBinding_IImageryService can be loaded.
            this.ServerType = ServerType.Production;
        }

        /// <summary>
        /// Initializes the layer's properties and raises the
        /// Layer.Initialized event.
        /// </summary>
        /// <remarks>This method begins the initialization process. The
        /// Layer.Initialized event is raised once the process has
        /// completed.</remarks>
        public override void Initialize()
        {
            // The first call only starts the asynchronous request; the completion handler calls
            // base.Initialize later, so Initialized is raised only after the tile scheme exists.
            if (!this.IsInitialized)
            {
                // A null token fails at once; an empty token passes here, but GetTileUrl then
                // returns null for every tile.
                if (this.Token == null)
                {
                    this.InitializationFailure = new ArgumentException(
                        Resources.TileLayer_MissingTokenInitializeFailed, "Token");
                    // Called with InitializationFailure set so the base class reports the failed
                    // initialization.
                    base.Initialize();
                    return;
                }
                RequestImageryMetadata();
            }
            else
                base.Initialize();
        }

        /// <summary>
        /// Gets or sets the culture.
        /// </summary>
        /// <value>
        /// Specifies the culture to use for constructing the request against
        /// the Bing server.
        /// </value>
        public CultureInfo Culture { get; set; }

        /// <summary>
        /// Used for the first initialization and, through OnLayerStylePropertyChanged, to reload
        /// metadata after a style change on an initialized layer.
        /// </summary>
        void RequestImageryMetadata()
        {
            try
            {
                ImageryMetadataRequest request = new ImageryMetadataRequest();
                request.Credentials = new Credentials();
                request.Credentials.Token = this.Token;

                // Any LayerType value outside the three named ones falls through to the road
                // style.
                switch (this.LayerStyle)
                {
                    case LayerType.Aerial:
                        request.Style = MapStyle.Aerial;
                        break;
                    case LayerType.AerialWithLabels:
                        request.Style = MapStyle.AerialWithLabels;
                        break;
                    case LayerType.Road:
                    default:
                        request.Style = MapStyle.Road;
                        break;
                }

                var imageryClient = createClient();

                // The requested scheme follows the client endpoint's scheme, so the image URIs in
                // the metadata use the same scheme as the service call.
                request.Options = new ImageryMetadataOptions
                {
                    ReturnImageryProviders = true,
                    UriScheme = (imageryClient.Endpoint.Address.Uri.Scheme == "https") ?
                        UriScheme.Https : UriScheme.Http
                };

                // A new client and handler are created for each request; the handler does all the
                // remaining work, including base.Initialize or Refresh.
                imageryClient.GetImageryMetadataCompleted += imageryService_GetImageryMetadataCompleted;
                imageryClient.GetImageryMetadataAsync(request);
            }
            catch (Exception ex)
            {
                // Failures while building the request or client are reported at once through
                // base.Initialize, because no completion event will arrive.
                InitializationFailure = ex;
                base.Initialize();
            }
        }

        /// <summary>
        /// Prefers an endpoint named in application configuration; any exception from that
        /// constructor falls through to a binding built in code.
        /// </summary>
        ImageryServiceClient createClient()
        {
            try
            {
                return new ImageryServiceClient("BasicHttpBinding_IImageryService");
            }
            catch { }

            var binding = new BasicHttpBinding();
            // Both limits are raised to int.MaxValue so that large metadata responses are not
            // rejected by the default size limits.
            binding.MaxBufferSize = int.MaxValue;
            binding.MaxReceivedMessageSize = 2147483647;
            binding.Security.Mode = BasicHttpSecurityMode.None;
            EndpointAddress endPointAddress;
            // Staging is used only when ServerType is exactly Staging; every other value gets the
            // production address.
            if (this.ServerType == ESRI.ArcGIS.Client.Bing.ServerType.Staging)
            {
                endPointAddress = new EndpointAddress(scheme + stagingEndpoint);
            }
            else
            {
                endPointAddress = new EndpointAddress(scheme + productionEndpoint);
            }

            if (scheme == "https")
            {
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
            }

            return new ImageryServiceClient(binding, endPointAddress);
        }

        void imageryService_GetImageryMetadataCompleted(object sender, GetImageryMetadataCompletedEventArgs e)
        {
            // On error, any earlier tile scheme and template stay in place, and the handler still
            // reaches the Initialize-or-Refresh step below.
            if (e.Error != null)
            {
                this.InitializationFailure = e.Error;
            }
            else
            {
                ImageryMetadataResponse response = e.Result;
                if (response.Results.Count == 0)
                {
                    // An empty result list counts as a failure because the first result supplies
                    // the whole tile scheme.
                    this.InitializationFailure = new ArgumentException(Resources.TileLayer_NoMetadata, "ImageryMetadataResponse");
                }
                else
                {
                    ImageryMetadataResult result = response.Results[0];
                    int zoomFrom = result.ZoomRange.From; //ex.: 1
                    int zoomTo = result.ZoomRange.To; //for Bing is 19, here we show 20 lods
                    const double corner = 20037508.3427892;

                    // Lods has one more entry than the reported zoom range holds: From = 1 and To
                    // = 19 give 19 - 1 + 2 = 20 levels.
                    this.TileInfo = new TileInfo
                    {
                        SpatialReference = new SpatialReference(102100),
                        Origin = new MapPoint(-20037508.3427892, corner),
                        Width = result.ImageSize.Width,
                        Height = result.ImageSize.Height,
                        Lods = new Lod[zoomTo - zoomFrom + 2]
                    };

                    this.FullExtent = new Envelope(-20037508.3427892, -20037508.3427892, corner, corner) { SpatialReference = this.SpatialReference.Clone() };
                    // Starts at full width divided by zoomFrom and the tile width, then halves
                    // before each store, so each resolution is half the one before. With 256-pixel
                    // tiles and From = 1, the width 40075016.69 gives 156543.03, so Lods[0] =
                    // 78271.52 and Lods[1] = 39135.76.
                    double width = this.FullExtent.Width / zoomFrom / this.TileInfo.Width;
                    for (int i = 0; i < this.TileInfo.Lods.Length; i++)
                    {
                        width = width * 0.5; //2
                        this.TileInfo.Lods[i] = new Lod { Resolution = width };
                    }

                    // GetTileUrl needs both of these and returns null for every tile until they
                    // are set.
                    uriTemplate = result.ImageUri;
                    subDomains = result.ImageUriSubdomains;

                    // Clears a failure left by an earlier attempt, so a successful style reload
                    // replaces a previous error.
                    this.InitializationFailure = null;
                    InitAttributionTemplate(result);
                }
            }

            // The first completion finishes initialization; later ones, after a style change,
            // redraw the tiles with the new template.
            if (!this.IsInitialized)
                base.Initialize();
            else
                this.Refresh();
        }

        string uriTemplate;
        ObservableCollection<string> subDomains;

        /// <summary>
        /// Gets a URL to a map image based on input level, row, and col.
        /// </summary>
        /// <param name="level">Index of the level in the Lods list.</param>
        /// <param name="row">Row number of the tile in which the feature is
        /// located.</param>
        /// <param name="col">Column number of the tile in which the feature
        /// is located.</param>
        /// <returns>
        /// A string.
        /// </returns>
        public override string GetTileUrl(int level, int row, int col)
        {
            // Returns null until metadata has arrived and a non-empty token is present.
            if (string.IsNullOrEmpty(uriTemplate) || subDomains == null || string.IsNullOrEmpty(Token))
            {
                return null;
            }

            // The quadkey gets one digit for each level from the level index down to 0, so index 0
            // gives a single digit. Each digit is the column bit plus twice the row bit at that
            // position. Example: level 2, row 1, col 2 gives 0 for i = 2, then 1 (column bit),
            // then 2 (row bit), so the key is "012".
            StringBuilder builder = new StringBuilder();
            for (int i = level; i >= 0; i--)
            {
                int currentZoomlevel = 1 << i;
                builder.Append(((col & currentZoomlevel) >> i)
                    | ((row & currentZoomlevel) != 0 ? 2 : 0));
            }

            // Spreads tiles across subdomains by the sum of level, column and row; in the example
            // above with four subdomains, (2 + 2 + 1) % 4 = 1 picks the second one.
            string subDomain = subDomains[(level + col + row) % subDomains.Count];
            string url = uriTemplate.Replace("{culture}", this.Culture.ToString());
            url = url.Replace("{token}", Token);
            url = url.Replace("{quadkey}", builder.ToString());

            url = url.Replace("{subdomain}", subDomain);
            return url;
        }

        /// <summary>
        /// Gets or sets the style of the map images retrieved from Bing.
        /// </summary>
        /// <seealso cref="LayerType"/>
        public LayerType LayerStyle
        {
            get { return (LayerType)GetValue(LayerStyleProperty); }
            set { SetValue(LayerStyleProperty, value); }
        }

        /// <summary>
        /// Identifies the Bing TileLayer.LayerStyle dependency property.
        /// </summary>
        public static readonly DependencyProperty LayerStyleProperty =
            DependencyProperty.Register(
            "LayerStyle",
            typeof(LayerType),
            typeof(Layer),
            new PropertyMetadata(
                new PropertyChangedCallback(OnLayerStylePropertyChanged)));

        /// <summary>
        /// Reloads metadata only on an initialized layer; before that, Initialize reads LayerStyle
        /// when it sends the first request.
        /// </summary>
        private static void OnLayerStylePropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            TileLayer bingTileLayer = d as TileLayer;
            if (bingTileLayer.IsInitialized)
                bingTileLayer.RequestImageryMetadata();
        }

        /// <summary>
        /// Gets or sets the token.
        /// </summary>
        /// <value>Specifies a valid Bing token that grants access
        /// to the Bing web services.</value>
        public string Token { get; set; }

        /// <summary>
        /// Gets or sets the type of service to use against the Bing server.
        /// </summary>
        public ServerType ServerType { get; set; }

        /// <summary>
        /// Built once in the static constructor and returned whenever no provider-specific
        /// attribution applies.
        /// </summary>
        static readonly DataTemplate _defaultAttributionTemplate;

        /// <summary>
        /// InitAttributionTemplate fills both from the first metadata result; the getter falls back
        /// to the default template while either is null.
        /// </summary>
        ObservableCollection<ImageryProvider> _imageryProviders;
        RangeOfint _zoomRange;

        /// <summary>
        /// Gets the AttributionTemplate used to display custom Bing copyright
        /// text based on the current extent and resolution of the map.
        /// </summary>
        public DataTemplate AttributionTemplate
        {
            get
            {
                if (Map == null || _imageryProviders == null ||
                    Map.Extent == null || _zoomRange == null ||
                    !SpatialReference.Equals(Map.SpatialReference))
                {
                    return _defaultAttributionTemplate;
                }

                // Converted to geographic coordinates so that X and Y can be compared with the
                // longitude and latitude of the coverage rectangles.
                MapPoint center = Geometry.NormalizeCentralMeridian(
                    Transform.WebMercatorToGeographic(Map.Extent.GetCenter()))
                    as MapPoint;

                if (center == null)
                    return _defaultAttributionTemplate;

                // The nearest Lods index is offset by the service's starting zoom, so index 0 with
                // From = 1 is tested as zoom 1 against each coverage area.
                int level = getLevelByNearestPixelsize(Map.Resolution) + _zoomRange.From;

                // Walks the providers in reverse order, keeps each one that has any coverage area
                // containing the center at this zoom, and joins their attributions with single
                // spaces.
                string attribution = string.Join(" ", _imageryProviders
                    .Reverse().Where(imageryProvider =>
                        imageryProvider.CoverageAreas != null &&
                        imageryProvider.CoverageAreas.Any(area =>
                        IsCovering(center, level, area))).Select(
                            imageryProvider => imageryProvider.Attribution).ToArray());

                if (attribution.Length > 0)
                    return CreateAttributionTemplate(attribution);
                else
                    return _defaultAttributionTemplate;
            }
        }

        /// <summary>
        /// This method is called when the value of the Map property changes.
        /// </summary>
        /// <param name="oldValue">Map that has been replaced in the
        /// Map.Layers property.</param>
        /// <param name="newValue">New Map that has been added to the
        /// Map.Layers property.</param>
        protected override void OnMapChanged(Map oldValue, Map newValue)
        {
            // Moves the extent handler from the old map to the new one, so attribution follows
            // only the current map, then asks bindings to read the template again.
            base.OnMapChanged(oldValue, newValue);
            if (oldValue != null)
                oldValue.ExtentChanged -= Map_ExtentChanged;
            if (newValue != null)
                newValue.ExtentChanged += Map_ExtentChanged;
            OnPropertyChanged("AttributionTemplate");
        }

        void Map_ExtentChanged(object sender, ExtentEventArgs e)
        {
            // Each pan or zoom can change the center and resolution, so bindings re-read the
            // getter, which builds a new template each time.
            OnPropertyChanged("AttributionTemplate");
        }

        static TileLayer()
        {
            _defaultAttributionTemplate = CreateAttributionTemplate(defaultCopyright);
        }

        const string defaultCopyright = "Copyright © 2010 Microsoft and its suppliers. All rights reserved.";
        /// <summary>
        /// Writes a DataTemplate that holds a wrapping TextBlock as a XAML fragment. The text goes
        /// through XmlWriter, so characters that need escaping in an attribute are escaped. The
        /// result is then parsed with XamlReader, and the method returns null if the parsed object
        /// is not a DataTemplate.
        /// </summary>
        static DataTemplate CreateAttributionTemplate(string copyrightText)
        {
            StringBuilder xamlBuilder = new StringBuilder();
            using (XmlWriter xmlWriter = XmlWriter.Create(xamlBuilder, new XmlWriterSettings() { ConformanceLevel = ConformanceLevel.Fragment })) //use fragment instead of document as we just return datatemplate
            {
                xmlWriter.WriteStartElement("DataTemplate", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                xmlWriter.WriteStartElement("TextBlock");
                xmlWriter.WriteAttributeString("Text", copyrightText);
                xmlWriter.WriteAttributeString("TextWrapping", "Wrap");
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndElement();
                xmlWriter.Flush();
            }
            DataTemplate result = null;
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(xamlBuilder.ToString())))
            {
                result = XamlReader.Load(ms) as DataTemplate;
            }
            return result;
        }

        private void InitAttributionTemplate(ImageryMetadataResult result)
        {
            _imageryProviders = result.ImageryProviders;
            _zoomRange = result.ZoomRange;
            OnPropertyChanged("AttributionTemplate");
        }

        /// <summary>
        /// All bounds are inclusive; X is compared with longitude and Y with latitude, so the
        /// center must already be geographic.
        /// </summary>
        private static bool IsCovering(MapPoint center, int level,
            CoverageArea coverageArea)
        {
            Rectangle boundingRectangle = coverageArea.BoundingRectangle;
            return (level >= coverageArea.ZoomRange.From &&
                level <= coverageArea.ZoomRange.To &&
                center.X >= boundingRectangle.Southwest.Longitude &&
                center.X <= boundingRectangle.Northeast.Longitude &&
                center.Y >= boundingRectangle.Southwest.Latitude &&
                center.Y <= boundingRectangle.Northeast.Latitude);
        }

        /// <summary>
        /// Returns the Lods index whose resolution is closest; ties keep the lower index because
        /// only a strictly smaller difference replaces it. Example: with 78271.52 and 39135.76 and
        /// an input of 50000, the differences are 28271.52 and 10864.24, so the result is 1.
        /// </summary>
        internal int getLevelByNearestPixelsize(double resolution)
        {
            int nearstInex = 0;
            for (int i = 1; i < this.TileInfo.Lods.Length; i++)
            {
                if (Math.Abs(this.TileInfo.Lods[i].Resolution - resolution) <
                    Math.Abs(this.TileInfo.Lods[nearstInex].Resolution - resolution))
                {
                    nearstInex = i;
                }
            }
            return nearstInex;
        }
    }
}
