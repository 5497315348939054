/*
 * Wraps a REST map service whose tiles are pre-cached, turning its service description into layer
 * state and serving tile URLs and images through it. Initialize builds a MapService from Url,
 * Token, ProxyURL and Credentials and subscribes to its Initialized and Fault events. The handlers
 * run on the Dispatcher and copy extents, tile levels, metadata, sub-layers, version and
 * capabilities before calling base.Initialize. Changing Url or Token while a request is pending,
 * or Token after a failure, clears the flags and starts again. Tile, legend and authorization
 * requests go through the same MapService instance and rely on Initialize having created it, while
 * sub-layer visibility uses a LayerTree built from Layers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO; 
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Services;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
	/// ArcGISTiledMapServiceLayer is a layer that connects to a map service that exposes a cached map.
    /// </summary>
    public class ArcGISTiledMapServiceLayer : TiledMapServiceLayer, ILegendSupport, ISublayerVisibilitySupport, IAttribution, ICredentialsLayer
    {
        private const string template = @"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
			<TextBlock Text=""{Binding CopyrightText}"" TextWrapping=""Wrap""/></DataTemplate>";

        /// <summary>
        /// Service proxy created by Initialize and replaced on every restart; the old instance's
        /// handlers are removed first so its late events no longer reach this layer.
        /// </summary>
        private ESRI.ArcGIS.Client.Services.MapService rms;
        private string url;
        /// <summary>
        /// True from the start of a request until one of the two handlers runs; it keeps Initialize
        /// from issuing a second request and tells the Url and Token setters that a request is in
        /// flight.
        /// </summary>
        private bool initializing;
        private LayerInfo[] layers;
        /// <summary>
        /// Identifies the ArcGISTiledMapServiceLayer Credentials dependency property.
        /// </summary>
        public static readonly DependencyProperty CredentialsProperty = DependencyProperty.Register(
           "Credentials", typeof(ICredentials), typeof(ArcGISTiledMapServiceLayer), null);

        /// <summary>
        /// identifier used by the Token dependency property.
        /// </summary>
        public static readonly DependencyProperty TokenProperty = DependencyProperty.Register("Token", typeof(string), typeof(ArcGISTiledMapServiceLayer), new PropertyMetadata(null, OnTokenPropertyChanged));
        /// <summary>
        /// Backing fields for the read-only service metadata below; each private setter raises
        /// PropertyChanged only when != reports a change, so assigning the same value again stays
        /// silent.
        /// </summary>
        private Envelope initialExtent;
        private string units;
        private string mapName;
        private string description;
        private string serviceDescription;
        private string copyrightText;
        private double version;
        private IEnumerable<string> capabilities;
        private Table[] tables;
        private int maxRecordCount;

        /// <summary>
        /// Initializes a new instance of the ArcGISTiledMapServiceLayer class.
        /// </summary>
        public ArcGISTiledMapServiceLayer()
            : base()
        {
        }

        /// <summary>
        /// Builds the attribution template once for the type, so every layer instance returns the
        /// same DataTemplate object.
        /// </summary>
        static ArcGISTiledMapServiceLayer()
        {
            CreateAttributionTemplate();
        }

        /// <summary>
        /// Gets information about a specific layer or table within a service.
        /// </summary>
        /// <param name="id">Id of the layer/table</param>
        /// <param name="onCompleted">The callback method invoked when the request has completed.</param>
        public void GetDetails(int id, Action<ESRI.ArcGIS.Client.FeatureService.FeatureLayerInfo, Exception> onCompleted)
        {
            // Delegates to FeatureLayerInfo with this layer's Url, ProxyURL, Token and
            // Credentials; it does not touch rms, so it does not depend on Initialize having run.
            ESRI.ArcGIS.Client.FeatureService.FeatureLayerInfo.GetDetails(Url, ProxyURL, Token, id, onCompleted, this.Credentials);
        }

        /// <summary>
        /// Gets the information about all layers and tables within a service.
        /// </summary>
        /// <param name="onCompleted">The callback method invoked when the request has completed.</param>
        public void GetAllDetails(Action<IDictionary<int, ESRI.ArcGIS.Client.FeatureService.FeatureLayerInfo>, Exception> onCompleted)
        {
            // Same inputs as GetDetails, but the callback receives one dictionary covering every
            // layer and table of the service.
            ESRI.ArcGIS.Client.FeatureService.FeatureLayerInfo.GetAllDetails(Url, ProxyURL, Token, onCompleted, this.Credentials);
        }

        /// <summary>
        /// Initializes the layer asynchronously and raises the Initialized event.
        /// </summary>
        public override void Initialize()
        {
            // Repeat calls during a pending request or after initialization are ignored; the Url
            // and Token setters clear these flags to force a new attempt.
            if (initializing || IsInitialized)
                return;

            // With no Url the layer fails at once: the failure is recorded and base.Initialize
            // finishes initialization without any request being sent.
            if (this.Url == null)
            {
                InitializationFailure = new ArgumentNullException(
                    "Url", Client.Properties.Resources.Generic_UrlNotSet);
                base.Initialize();
                return;
            }
            initializing = true;
            // Detaching from the previous proxy keeps a response to an abandoned request from also
            // running the handlers.
            if (rms != null)
            {
                rms.Initialized -= MapServiceInfoInitialized;
                rms.Fault -= MapServiceInfoInitFailed;
            }
            // Url is trimmed here and the success handler compares against the same trimmed form,
            // so a Url with trailing spaces still matches its own response.
            rms = new ESRI.ArcGIS.Client.Services.MapService(this.Url.Trim(), this.Token, this.ProxyURL, this.Credentials);
            rms.Initialized += MapServiceInfoInitialized;
            rms.Fault += MapServiceInfoInitFailed;
            // The result arrives later through MapServiceInfoInitialized or
            // MapServiceInfoInitFailed.
            rms.Initialize(); 
        }
        /// <summary>
        /// Fault handler: on the Dispatcher, clears the pending flag, stores the service error as
        /// InitializationFailure and finishes initialization with it.
        /// </summary>
        private void MapServiceInfoInitFailed(object sender, ESRI.ArcGIS.Client.Services.MapService.RestFaultEventArgs args)
        {
            // Both handlers marshal onto the Dispatcher because the layer is a DependencyObject
            // whose properties are set here; with no Dispatcher the result is dropped.
            if (this.Dispatcher != null)
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    initializing = false;
                    InitializationFailure = args.Error;
                    base.Initialize();
                }));
        }
        /// <summary>
        /// Success handler: confirms the service has a single fused cache with tile info, then
        /// copies the service description into this layer's properties, ending with
        /// base.Initialize.
        /// </summary>
        private void MapServiceInfoInitialized(object sender, ESRI.ArcGIS.Client.Services.MapService.MapServiceInitalizeArgs args)
        {
            if (this.Dispatcher != null)
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Discards a response for a URL other than the current trimmed Url, such as
                    // one queued on the Dispatcher before Url changed; initializing stays set
                    // because the newer request is still pending.
                    if (args.MapService.MapServiceUrl != this.Url.Trim())
                        return;
                    initializing = false;
                    // Two checks reject non-tiled services: a cache that is not single fused gives
                    // NotSupportedException, and missing TileInfo gives ArgumentException; the
                    // first check wins if both apply.
                    if (!rms.MapServiceInfo.SingleFusedMapCache)
                        InitializationFailure = new NotSupportedException(Client.Properties.Resources.ArcGISTiledMapServiceLayer_MultiLayerCacheNotSupported);
                    else if (rms.MapServiceInfo.TileInfo == null)
                        InitializationFailure = new ArgumentException(Client.Properties.Resources.ArcGISTiledMapServiceLayer_ServiceIsNotACachedMapService);

                    if (InitializationFailure != null)
                    {
                        base.Initialize();
                        return;
                    }

                    // Extents are copied into new Envelope objects carrying a clone of the service
                    // spatial reference, so edits to the layer's extents do not reach the service
                    // info; a missing extent leaves the property unchanged.
                    if (rms.MapServiceInfo.FullExtent != null)
                    {
                        FullExtent = new ESRI.ArcGIS.Client.Geometry.Envelope
                        {
                            XMin = rms.MapServiceInfo.FullExtent.XMin,
                            YMin = rms.MapServiceInfo.FullExtent.YMin,
                            XMax = rms.MapServiceInfo.FullExtent.XMax,
                            YMax = rms.MapServiceInfo.FullExtent.YMax,
                            SpatialReference = rms.MapServiceInfo.SpatialReference != null ? rms.MapServiceInfo.SpatialReference.Clone() : null
                        };
                    }
                    if (rms.MapServiceInfo.InitialExtent != null)
                    {
                        InitialExtent = new ESRI.ArcGIS.Client.Geometry.Envelope
                        {
                            XMin = rms.MapServiceInfo.InitialExtent.XMin,
                            YMin = rms.MapServiceInfo.InitialExtent.YMin,
                            XMax = rms.MapServiceInfo.InitialExtent.XMax,
                            YMax = rms.MapServiceInfo.InitialExtent.YMax,
                            SpatialReference = rms.MapServiceInfo.SpatialReference != null ? rms.MapServiceInfo.SpatialReference.Clone() : null
                        };
                    }

                    // Builds the layer's TileInfo from the service's origin, its tile size (Cols
                    // as Width, Rows as Height) and one Lod per service level; only each level's
                    // resolution is carried over.
                    this.TileInfo = new TileInfo()
                    {
                        Origin = rms.MapServiceInfo.TileInfo.Origin,
                        Lods = new Lod[rms.MapServiceInfo.TileInfo.LODs.Length],
                        Width = rms.MapServiceInfo.TileInfo.Cols,
                        Height = rms.MapServiceInfo.TileInfo.Rows,
                        SpatialReference = rms.MapServiceInfo.SpatialReference != null ? rms.MapServiceInfo.SpatialReference.Clone() : null
                    };
                    // The layer adopts the tiling scheme's spatial reference, which is null when
                    // the service reports none.
                    SpatialReference = this.TileInfo.SpatialReference;
                    // The Lods array keeps the service's level order, so index i here is the same
                    // position as in the service's LODs array.
                    for (int i = 0; i < rms.MapServiceInfo.TileInfo.LODs.Length; i++)
                    {
                        var lod = rms.MapServiceInfo.TileInfo.LODs[i];
                        this.TileInfo.Lods[i] = new Lod()
                        {
                            Resolution = lod.Resolution
                        };
                    }

                    Units = rms.MapServiceInfo.Units;
                    MapName = rms.MapServiceInfo.MapName;
                    Description = rms.MapServiceInfo.Description;
                    ServiceDescription = rms.MapServiceInfo.ServiceDescription;
                    CopyrightText = rms.MapServiceInfo.CopyrightText;

                    // Layers is replaced only when the service lists some; assigning a new array
                    // also discards the cached visibility tree through the Layers setter.
                    if (rms.MapServiceInfo.Layers != null)
                    {
                        List<LayerInfo> layers = new List<LayerInfo>();
                        foreach (ESRI.ArcGIS.Client.Services.Layer layer in rms.MapServiceInfo.Layers)
                        {
                            layers.Add(new LayerInfo(layer.ID, layer.Name,
                                layer.DefaultVisibility, layer.SubLayerIds, layer.MinScale, layer.MaxScale));
                        }
                        this.Layers = layers.ToArray();
                    }

                    // A reported version of 0 is inferred from which fields the service returned:
                    // Capabilities or Tables gives 10.0, otherwise SupportedImageFormatTypes gives
                    // 9.31, otherwise 9.3.
                    var version = rms.MapServiceInfo.CurrentVersion;
                    if (version == 0)
                    {
                        if (rms.MapServiceInfo.Capabilities != null || rms.MapServiceInfo.Tables != null)
                            version = 10.0;
                        else if (rms.MapServiceInfo.SupportedImageFormatTypes != null)
                            version = 9.31;
                        else
                            version = 9.3;
                    }
                    Version = version;

                    // Capabilities is a comma-separated list; "Map,,Query" yields two entries,
                    // entries are not trimmed, and a null value yields an empty collection rather
                    // than null.
                    Capabilities = new ReadOnlyCollection<string>((rms.MapServiceInfo.Capabilities ?? "")
                        .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        );

                    // An empty Tables array is treated like a missing one and leaves Tables
                    // unchanged.
                    if (rms.MapServiceInfo.Tables != null && rms.MapServiceInfo.Tables.Length > 0)
                        Tables = rms.MapServiceInfo.Tables;

                    MaxRecordCount = rms.MapServiceInfo.MaxRecordCount;

                    // Completing initialization last means handlers of the layer's Initialized
                    // event can read every property set above.
                    base.Initialize();
                }));
        }


        #region GetTile methods
        /// <summary>
        /// Retrieves the URL of a tile.
        /// </summary>
        /// <param name="level">Level of detail of the tile.</param>
        /// <param name="row">Row of the tile.</param>
        /// <param name="col">Column of the tile.</param>
        /// <returns>The URL used to access the tile.</returns>
        public override string GetTileUrl(int level, int row, int col)
        {
            // Relies on rms, so it can only be used after Initialize has created the proxy.
            return rms.GetTileUrl(level, row, col);
        }

        /// <summary>
        /// Asynchronously retrieves a tile image.
        /// </summary>
        /// <param name="level">Level of detail of the tile</param>
        /// <param name="row">Row of the tile</param>
        /// <param name="col">Column of the tile</param>
        /// <param name="onComplete">onComplete callback method</param>
        protected sealed override void GetTileSource(int level, int row, int col, Action<ImageSource> onComplete)
        {
            // Raises TileLoading before the request; when an image arrives, RaiseTileLoaded's
            // return value replaces the image handed to onComplete, while a null image skips that
            // step and onComplete receives null.
            RaiseTileLoading(level, row, col, null);
            rms.GetTileSource(level, row, col, (image, stream, error) =>
            {
                if (image != null)
                    image = RaiseTileLoaded(level, row, col, image, stream, error);
                onComplete(image);
            });
        }
        #endregion GetTile methods

        /// <summary>
        /// Gets or sets the url to the map service. 
        /// </summary>
        public string Url {
            get { return url; }
            set
            {
                // Setting the same string does nothing; a new Url restarts the layer only if it
                // was initialized or initializing, otherwise it is just stored for the first
                // Initialize.
                if (url != value)
                {
                    url = value;
                    if (IsInitialized || initializing)
                    {
                        // Clearing both flags and the failure lets the new Initialize get past its
                        // guard; Refresh runs before the new request starts.
                        IsInitialized = false;
                        initializing = false;
                        InitializationFailure = null;
                        Refresh();
                        Initialize();
                    }
                }
            }
        }

        /// <summary>
        /// Read only when a request or proxy is built, so a change affects the next Initialize or
        /// details request, not the proxy already in use.
        /// </summary>
        public string ProxyURL
        {
            get;
            set;
        }

        public LayerInfo[] Layers
        {
            get { return layers; }
            // Resetting _layerTree makes InitLayerTree rebuild the visibility state from the new
            // array on next use.
            private set
            {
                if (layers != value)
                {
                    layers = value;
                    _layerTree = null;
                    OnPropertyChanged("Layers");
                }
            }
        } 
        public ICredentials Credentials
        {
            get { return (ICredentials)GetValue(ArcGISTiledMapServiceLayer.CredentialsProperty); }
            set { SetValue(ArcGISTiledMapServiceLayer.CredentialsProperty, value); }
        }

        public string Token
        {
            get
            {
                return (string)GetValue(ArcGISTiledMapServiceLayer.TokenProperty);
            }
            set
            {
                SetValue(ArcGISTiledMapServiceLayer.TokenProperty, value);
            }
        }

        /// <summary>
        /// Static callback registered with TokenProperty; it forwards the new token to the instance
        /// overload.
        /// </summary>
        private static void OnTokenPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ArcGISTiledMapServiceLayer).OnTokenPropertyChanged(e.NewValue as string);
        }

        private void OnTokenPropertyChanged(string newValue)
        {
            // A pending request or a failed initialization is restarted so the new token is used
            // from the first request; a layer that initialized successfully keeps its proxy and
            // only updates the proxy's Token for later requests.
            if (initializing || (IsInitialized && InitializationFailure != null))
            {
                IsInitialized = false;
                initializing = false;
                InitializationFailure = null;
                Initialize();
                return;
            }
            if (this.rms != null)
                this.rms.Token = newValue;  
        }

        public Envelope InitialExtent
        {
            get { return initialExtent; }
            private set
            {
                if (initialExtent != value)
                {
                    initialExtent = value;
                    OnPropertyChanged("InitialExtent");
                }
            }
        }
        public string Units
        {
            get { return units; }
            private set
            {
                if (units != value)
                {
                    units = value;
                    OnPropertyChanged("Units");
                }
            }
        }
        public string MapName
        {
            get { return mapName; }
            private set
            {
                if (mapName != value)
                {
                    mapName = value;
                    OnPropertyChanged("MapName");
                }
            }
        }
        public string Description
        {
            get { return description; }
            private set
            {
                if (description != value)
                {
                    description = value;
                    OnPropertyChanged("Description");
                }
            }
        }
        public string ServiceDescription
        {
            get { return serviceDescription; }
            private set
            {
                if (serviceDescription != value)
                {
                    serviceDescription = value;
                    OnPropertyChanged("ServiceDescription");
                }
            }
        }
        public string CopyrightText
        {
            get { return copyrightText; }
            private set
            {
                if (copyrightText != value)
                {
                    copyrightText = value;
                    OnPropertyChanged("CopyrightText");
                }
            }
        }

        public double Version
        {
            get { return version; }
            private set
            {
                if (version != value)
                {
                    version = value;
                    OnPropertyChanged("Version");
                }
            }
        }

        public IEnumerable<string> Capabilities
        {
            get { return capabilities; }
            private set
            {
                if (capabilities != value)
                {
                    capabilities = value;
                    OnPropertyChanged("Capabilities");
                }
            }
        }
        public Table[] Tables
        {
            get { return tables; }
            private set
            {
                if (tables != value)
                {

                    tables = value;
                    OnPropertyChanged("Tables");
                }
            }
        }
        public int MaxRecordCount
        {
            get
            {
                return maxRecordCount;
            }
            // The setter is internal, unlike the other metadata setters, so other code in the
            // assembly can change this value.
            internal set
            {
                if (maxRecordCount != value)
                {
                    maxRecordCount = value;
                    OnPropertyChanged("MaxRecordCount");
                }
            }
        }

        #region ICredentialsLayer Members

        ICredentials ICredentialsLayer.Credentials
        {
            get { return this.Credentials; }
        }

        /// <summary>
        /// Reads from rms, so it needs Initialize to have created the proxy.
        /// </summary>
        string ICredentialsLayer.AuthorizationHeader
        {
            get { return rms.AuthorizationHeader; }
            
        }

        #endregion


        #region ILegendSupport
        /// <summary>
        /// Queries the legend info.
        /// </summary>
        /// <param name="callback">Callback called upon successful response of the query.</param> 
        /// <param name="errorCallback">Callback called when a fault occurred with the query.</param>
        public void QueryLegendInfos(Action<LayerLegendInfo> callback, Action<Exception> errorCallback)
        {
            // Without a success callback nothing is queried, and errorCallback is not called
            // either.
            if (callback == null)
                return;
            // A missing proxy or a recorded failure is reported through errorCallback with
            // InitializationFailure as the argument.
            if (rms == null || InitializationFailure != null)
            {
                if (errorCallback != null)
                {
                    errorCallback(InitializationFailure);
                }
                return;
            }

            // A proxy that exists but whose request is still pending yields a not-initialized
            // error instead of a query.
            if (!IsInitialized)
            {
                if (errorCallback != null)
                {
                    errorCallback(new Exception(Properties.Resources.Layer_NotInitialized));
                }
                return;
            }

            rms.QueryLegendInfos(callback, errorCallback,this);
        }

        public event EventHandler<EventArgs> LegendChanged;
        #endregion ILegendSupport

        #region ISublayerVisibilityProvider
        /// <summary>
        /// Gets the visibility of the layer with the specified layer ID.
        /// </summary>
        /// <param name="layerID"></param> 
        public bool GetLayerVisibility(int layerID)
        {
            // The tree is built lazily on first use, and again after Layers change.
            InitLayerTree();
            if (_layerTree == null)
                return false;
            return _layerTree.GetLayerVisibility(layerID);
        } 

        /// <summary>
        /// Sets the visibility of the layer with the specified layer ID.
        /// </summary>
        /// <param name="layerID"></param>
        /// <param name="visible"></param>
        public void SetLayerVisibility(int layerID, bool visible)
        {
            // The cached tiles keep drawing every sub-layer; only the visibility state that
            // GetLayerVisibility reports changes.
            InitLayerTree();
            // VisibilityChanged fires only when the tree's SetLayerVisibility returns true and
            // someone is subscribed.
            if (_layerTree != null && _layerTree.SetLayerVisibility(layerID, visible) && VisibilityChanged != null)
                VisibilityChanged(this, EventArgs.Empty);
        }

        private void InitLayerTree()
        {
            // The tree is built only once the layer is initialized and has Layers; before that
            // GetLayerVisibility returns false for every id and SetLayerVisibility does nothing.
            if (_layerTree == null && IsInitialized && Layers != null)
                _layerTree = new LayerTree(Layers);
        } 
        #endregion ISublayerVisibilityProvider

        #region IAttribution
        public event EventHandler<EventArgs> VisibilityChanged;

        private LayerTree _layerTree;
        private static DataTemplate _attributionTemplate;
        private static void CreateAttributionTemplate()
        {
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(template)))
            {
                // Parses the UTF-8 bytes of the template; because the cast uses as, a root element
                // that is not a DataTemplate would leave AttributionTemplate null.
                _attributionTemplate = System.Windows.Markup.XamlReader.Load(ms) as DataTemplate;
            }
        }
        public DataTemplate AttributionTemplate
        {
            get { return _attributionTemplate; }
        } 
        #endregion
    }
}
