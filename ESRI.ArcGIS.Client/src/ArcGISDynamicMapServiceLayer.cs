using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// ArcGISDynamicMapServiceLayer is a layer that draws the map images exported by an ArcGIS
    /// map service (MapServer), with the sub-layers, layer definitions, time options and drawing
    /// options set on it.
    /// </summary>
    public class ArcGISDynamicMapServiceLayer : DynamicMapServiceLayer, ILegendSupport, ISublayerVisibilitySupport, ITimeAwareLayer, IAttribution
    {
        private const string template = @"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
			<TextBlock Text=""{Binding CopyrightText}"" TextWrapping=""Wrap""/></DataTemplate>";

        /// <summary>
        /// Identifies the Token dependency property.
        /// </summary>
        public static readonly DependencyProperty TokenProperty = DependencyProperty.Register("Token", typeof(string), typeof(ArcGISDynamicMapServiceLayer), new PropertyMetadata(null, OnTokenPropertyChanged));

        internal static readonly DependencyProperty TimeIntervalProperty =
           DependencyProperty.Register("TimeInterval", typeof(TimeExtent), typeof(ArcGISDynamicMapServiceLayer), new PropertyMetadata(OnTimeIntervalPropertyChanged));

        private static DataTemplate _attributionTemplate;

        private ESRI.ArcGIS.Client.Services.MapService mds;
        private string url;
        private bool initializing;
        private LayerInfo[] layers;
        private int[] visibleLayers;
        private LayerTree _layerTree;
        private string copyrightText;
        private double version;
        private TimeExtent timeExtent;
        private bool supportsDynamicLayers;
        private int maxImageWidth;
        private int maxImageHeight;
        private DynamicLayerInfoCollection dynamicLayerInfos;
        private LayerDrawingOptionsCollection layerDrawingOptions;
        private ObservableCollection<LayerDefinition> layerDefinitions;
        private LayerTimeOptionCollection layerTimeOptions;

        /// <summary>
        /// The image formats the map service can export.
        /// </summary>
        public enum RestImageFormat { PNG24, PNG32, PNG8, JPG, GIF }

        /// <summary>
        /// Initializes a new instance of the ArcGISDynamicMapServiceLayer class.
        /// </summary>
        public ArcGISDynamicMapServiceLayer()
            : base()
        {
            ImageFormat = RestImageFormat.PNG24;
        }

        static ArcGISDynamicMapServiceLayer()
        {
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(template)))
            {
                _attributionTemplate = XamlReader.Load(ms) as DataTemplate;
            }
        }

        /// <summary>
        /// Shrinks a requested image size to the service's largest image, keeping the aspect
        /// ratio; a maximum of 0 or less means the service sets no limit on that side.
        /// For example, 3000 x 1000 with a maximum of 2048 x 2048 gives 2048 x 683.
        /// </summary>
        internal static void MaxSizeConstraint(ref int width, ref int height, int maxWidth, int maxHeight)
        {
            if (maxWidth > 0 && width > maxWidth)
            {
                height = (int)Math.Round((double)height * maxWidth / width);
                width = maxWidth;
            }
            if (maxHeight > 0 && height > maxHeight)
            {
                width = (int)Math.Round((double)width * maxHeight / height);
                height = maxHeight;
            }
        }

        #region Initialization
        /// <summary>
        /// Initializes the layer by requesting the map service metadata, then raises Initialized.
        /// </summary>
        public override void Initialize()
        {
            // Same rules as the tiled layer: one request at a time, and the Url and Token setters
            // clear both flags to force a reload.
            if (initializing || IsInitialized)
                return;

            if (this.Url == null)
            {
                InitializationFailure = new ArgumentNullException("Url", Properties.Resources.Generic_UrlNotSet);
                base.Initialize();
                return;
            }
            initializing = true;
            if (mds != null)
            {
                mds.Initialized -= MapServiceInfoInitialized;
                mds.Fault -= MapServiceInfoInitFailed;
            }
            mds = new ESRI.ArcGIS.Client.Services.MapService(this.Url.Trim(), this.Token, this.ProxyURL, this.Credentials);
            mds.Initialized += MapServiceInfoInitialized;
            mds.Fault += MapServiceInfoInitFailed;
            mds.Initialize();
        }

        private void MapServiceInfoInitFailed(object sender, ESRI.ArcGIS.Client.Services.MapService.RestFaultEventArgs args)
        {
            if (this.Dispatcher != null)
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (sender != mds)
                        return;
                    initializing = false;
                    InitializationFailure = args.Error;
                    base.Initialize();
                }));
        }

        private void MapServiceInfoInitialized(object sender, ESRI.ArcGIS.Client.Services.MapService.MapServiceInitalizeArgs args)
        {
            if (this.Dispatcher != null)
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // A late reply from a service replaced by a Url or Token change is dropped.
                    if (args.MapService != mds)
                        return;
                    initializing = false;
                    var info = mds.MapServiceInfo;
                    SpatialReference sref = info.SpatialReference;
                    if (info.FullExtent != null)
                        FullExtent = new Envelope
                        {
                            XMin = info.FullExtent.XMin,
                            YMin = info.FullExtent.YMin,
                            XMax = info.FullExtent.XMax,
                            YMax = info.FullExtent.YMax,
                            SpatialReference = sref != null ? sref.Clone() : info.FullExtent.SpatialReference
                        };
                    SpatialReference = sref != null ? sref.Clone() : (FullExtent != null ? FullExtent.SpatialReference : null);

                    CopyrightText = info.CopyrightText;
                    if (info.Layers != null)
                        Layers = info.Layers.Select(layer => new LayerInfo(layer.ID, layer.Name,
                            layer.DefaultVisibility, layer.SubLayerIds, layer.MinScale, layer.MaxScale)).ToArray();
                    // The sub-layer tree is rebuilt from the new layers on its next use.
                    _layerTree = null;

                    // A CurrentVersion of 0 is inferred as in the tiled layer: capabilities or
                    // tables give 10.0, image formats alone 9.31, otherwise 9.3.
                    var currentVersion = info.CurrentVersion;
                    if (currentVersion == 0)
                    {
                        if (info.Capabilities != null || info.Tables != null)
                            currentVersion = 10.0;
                        else if (info.SupportedImageFormatTypes != null)
                            currentVersion = 9.31;
                        else
                            currentVersion = 9.3;
                    }
                    Version = currentVersion;
                    SupportsDynamicLayers = info.SupportsDynamicLayers;
                    maxImageWidth = info.MaxImageWidth;
                    maxImageHeight = info.MaxImageHeight;
                    if (info.TimeInfo != null)
                        TimeExtent = info.TimeInfo.AsInterval();

                    // Initialized is raised last, when every property above is set.
                    base.Initialize();
                }));
        }
        #endregion

        #region Image export
        /// <summary>
        /// Gets the url of the exported map image for an extent and size.
        /// </summary>
        /// <param name="extent">The extent of the view.</param>
        /// <param name="width">The width of the view.</param>
        /// <param name="height">The height of the view.</param>
        /// <param name="onComplete">The handler called with the url, the image size and its extent.</param>
        public override void GetUrl(Envelope extent, int width, int height, OnUrlComplete onComplete)
        {
            Envelope newExtent = PrepareExport(extent, ref width, ref height);
            bool useDynamicLayers = UseDynamicLayerRendering;
            string imageUrl = mds.GetImageUrl(newExtent, width, height, VisibleLayers, ImageFormat.ToString().ToLower(), DisableClientCaching,
                LayerDefinitions, (this as ITimeAwareLayer).TimeInterval, Version, LayerTimeOptions, LayerDrawingOptions,
                ExportDynamicLayerInfos(useDynamicLayers), useDynamicLayers, scale: MapScale);
            // The map's own extent is reported back, so the image is placed in map coordinates
            // (also when the dateline correction changed the requested one).
            onComplete(imageUrl, width, height, extent);
        }

        internal override void GetImageStream(Envelope extent, int width, int height, OnImageDataReceived onImageDataReceived)
        {
            // The image is downloaded through the map service, so the token, proxy and credentials
            // go with the request.
            Envelope newExtent = PrepareExport(extent, ref width, ref height);
            bool useDynamicLayers = UseDynamicLayerRendering;
            mds.GetImageStream(newExtent, width, height, VisibleLayers, ImageFormat.ToString().ToLower(), DisableClientCaching,
                LayerDefinitions, (this as ITimeAwareLayer).TimeInterval,
                (stream) => onImageDataReceived(stream, stream == null ? -1 : width, stream == null ? -1 : height, stream == null ? null : extent),
                Version, LayerTimeOptions, LayerDrawingOptions, ExportDynamicLayerInfos(useDynamicLayers), useDynamicLayers, scale: MapScale);
        }

        /// <summary>
        /// Applies the dateline correction (services from version 10 on) and the service's largest
        /// image size to an export request.
        /// </summary>
        private Envelope PrepareExport(Envelope extent, ref int width, ref int height)
        {
            MaxSizeConstraint(ref width, ref height, maxImageWidth, maxImageHeight);
            return Version >= 10 ? SpatialReference.FixWrap(extent, Dateline) : extent;
        }

        private double MapScale
        {
            get { return Map != null ? Map.Scale : double.NaN; }
        }

        /// <summary>
        /// Dynamic layer rendering is used only when the service supports it and the layer sets
        /// dynamic layer infos or drawing options.
        /// </summary>
        private bool UseDynamicLayerRendering
        {
            get { return SupportsDynamicLayers && (DynamicLayerInfos != null || LayerDrawingOptions != null); }
        }

        private DynamicLayerInfoCollection ExportDynamicLayerInfos(bool useDynamicLayers)
        {
            if (!useDynamicLayers)
                return DynamicLayerInfos;
            return DynamicLayerInfos ?? CreateDynamicLayerInfosFromLayerInfos();
        }

        /// <summary>
        /// Creates a dynamic layer info for each layer of the service, each drawing its own map
        /// layer; the result can be changed and set as DynamicLayerInfos.
        /// </summary>
        public DynamicLayerInfoCollection CreateDynamicLayerInfosFromLayerInfos()
        {
            var infos = new DynamicLayerInfoCollection();
            if (Layers != null)
            {
                foreach (LayerInfo layerInfo in Layers)
                    infos.Add(new DynamicLayerInfo(layerInfo) { Source = new LayerMapSource { MapLayerID = layerInfo.ID } });
            }
            return infos;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the url of the map service.
        /// </summary>
        public string Url
        {
            get { return url; }
            set
            {
                if (url != value)
                {
                    url = value;
                    // A layer that is loading or loaded reloads from the new service.
                    if (IsInitialized || initializing)
                    {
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
        /// Gets or sets the url of the proxy page the requests go through.
        /// </summary>
        public string ProxyURL { get; set; }

        /// <summary>
        /// Gets or sets the token used for authenticating requests against the server.
        /// </summary>
        public string Token
        {
            get { return (string)GetValue(TokenProperty); }
            set { SetValue(TokenProperty, value); }
        }

        private static void OnTokenPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var layer = (ArcGISDynamicMapServiceLayer)d;
            // A new token reloads a layer that is loading or failed; a loaded layer sends it with
            // its next requests.
            if (layer.initializing || (layer.IsInitialized && layer.InitializationFailure != null))
            {
                layer.IsInitialized = false;
                layer.initializing = false;
                layer.InitializationFailure = null;
                layer.Initialize();
                return;
            }
            if (layer.mds != null)
                layer.mds.Token = e.NewValue as string;
        }

        /// <summary>
        /// When true, each request carries a timestamp so no cached image is returned.
        /// </summary>
        public bool DisableClientCaching { get; set; }

        /// <summary>
        /// Gets or sets the format of the exported images.
        /// </summary>
        public RestImageFormat ImageFormat { get; set; }

        /// <summary>
        /// Gets or sets the IDs of the sub-layers drawn; null draws the layers visible by default.
        /// </summary>
        [TypeConverter(typeof(StringToInt32ArrayConverter))]
        public int[] VisibleLayers
        {
            get { return visibleLayers; }
            set
            {
                visibleLayers = value;
                if (_layerTree != null)
                    _layerTree.SetVisibleLayers(value);
                OnVisibilityChanged();
            }
        }

        /// <summary>
        /// Gets the layers of the map service (set once the layer is initialized).
        /// </summary>
        public LayerInfo[] Layers
        {
            get { return layers; }
            private set
            {
                if (layers != value)
                {
                    layers = value;
                    OnPropertyChanged("Layers");
                }
            }
        }

        /// <summary>
        /// Gets or sets the definition expressions that filter the features of sub-layers.
        /// </summary>
        public ObservableCollection<LayerDefinition> LayerDefinitions
        {
            get { return layerDefinitions; }
            set { SetCollection(ref layerDefinitions, value, "LayerDefinitions", false); }
        }

        /// <summary>
        /// Gets or sets the drawing options (renderer, transparency, labels) of sub-layers; used
        /// when the service supports dynamic layers.
        /// </summary>
        public LayerDrawingOptionsCollection LayerDrawingOptions
        {
            get { return layerDrawingOptions; }
            set { SetCollection(ref layerDrawingOptions, value, "LayerDrawingOptions", true); }
        }

        /// <summary>
        /// Gets or sets the dynamic layers drawn in place of the service's layers; used when the
        /// service supports dynamic layers.
        /// </summary>
        public DynamicLayerInfoCollection DynamicLayerInfos
        {
            get { return dynamicLayerInfos; }
            set
            {
                // The sub-layer tree follows the dynamic layers when they are set.
                _layerTree = null;
                SetCollection(ref dynamicLayerInfos, value, "DynamicLayerInfos", true);
            }
        }

        /// <summary>
        /// Gets or sets the time options of sub-layers.
        /// </summary>
        public LayerTimeOptionCollection LayerTimeOptions
        {
            get { return layerTimeOptions; }
            set
            {
                layerTimeOptions = value;
                OnPropertyChanged("LayerTimeOptions");
                OnLayerChanged();
            }
        }

        /// <summary>
        /// Sets one of the collection properties: the layer is redrawn when the collection is
        /// replaced or changed, and the legend is renewed when it affects the legend.
        /// </summary>
        private void SetCollection<T>(ref T field, T value, string propertyName, bool changesLegend) where T : class, INotifyCollectionChanged
        {
            if (field == value)
                return;
            NotifyCollectionChangedEventHandler handler = changesLegend ? (NotifyCollectionChangedEventHandler)OnLegendCollectionChanged : OnCollectionChanged;
            if (field != null)
                field.CollectionChanged -= handler;
            field = value;
            if (field != null)
                field.CollectionChanged += handler;
            OnPropertyChanged(propertyName);
            if (changesLegend)
                OnLegendCollectionChanged(this, null);
            else
                OnLayerChanged();
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnLayerChanged();
        }

        private void OnLegendCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnLayerChanged();
            EventHandler<EventArgs> legendChanged = LegendChanged;
            if (legendChanged != null)
                legendChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets whether the service draws dynamic layers (drawing options and dynamic layer infos).
        /// </summary>
        public bool SupportsDynamicLayers
        {
            get { return supportsDynamicLayers; }
            private set
            {
                if (supportsDynamicLayers != value)
                {
                    supportsDynamicLayers = value;
                    OnPropertyChanged("SupportsDynamicLayers");
                }
            }
        }

        /// <summary>
        /// Gets the copyright text of the map service, shown as the attribution.
        /// </summary>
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

        /// <summary>
        /// Gets the version of the map service.
        /// </summary>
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

        /// <summary>
        /// Gets the time extent of the map service; null when the service has no time info.
        /// </summary>
        public TimeExtent TimeExtent
        {
            get { return timeExtent; }
            private set
            {
                if (timeExtent != value)
                {
                    timeExtent = value;
                    OnPropertyChanged("TimeExtent");
                }
            }
        }
        #endregion

        #region ITimeAwareLayer
        TimeExtent ITimeAwareLayer.TimeInterval
        {
            get { return (TimeExtent)GetValue(TimeIntervalProperty); }
            set { SetValue(TimeIntervalProperty, value); }
        }

        private static void OnTimeIntervalPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var layer = (ArcGISDynamicMapServiceLayer)d;
            // Only a time-aware service draws differently for another interval.
            if (layer.TimeExtent != null)
                layer.OnLayerChanged();
        }
        #endregion

        #region ISublayerVisibilitySupport
        /// <summary>
        /// Gets the visibility of the sub-layer with the given ID.
        /// </summary>
        public bool GetLayerVisibility(int layerID)
        {
            InitLayerTree();
            return _layerTree != null && _layerTree.GetLayerVisibility(layerID);
        }

        /// <summary>
        /// Shows or hides the sub-layer with the given ID and redraws the layer.
        /// </summary>
        public void SetLayerVisibility(int layerID, bool visible)
        {
            InitLayerTree();
            if (_layerTree != null && _layerTree.SetLayerVisibility(layerID, visible))
            {
                visibleLayers = _layerTree.GetVisibleLayers().ToArray();
                OnVisibilityChanged();
            }
        }

        /// <summary>
        /// Raised when the visible sub-layers change.
        /// </summary>
        public event EventHandler<EventArgs> VisibilityChanged;

        private void OnVisibilityChanged()
        {
            OnPropertyChanged("VisibleLayers");
            OnLayerChanged();
            EventHandler<EventArgs> handler = VisibilityChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds the sub-layer tree from the dynamic layers or the service layers, starting from
        /// VisibleLayers when it is set.
        /// </summary>
        private void InitLayerTree()
        {
            if (_layerTree != null)
                return;
            LayerInfo[] infos = DynamicLayerInfos != null ? DynamicLayerInfos.Cast<LayerInfo>().ToArray() : Layers;
            if (infos == null)
                return;
            _layerTree = new LayerTree(infos);
            _layerTree.SetVisibleLayers(visibleLayers);
        }
        #endregion

        #region ILegendSupport
        /// <summary>
        /// Queries the legend of the map service.
        /// </summary>
        /// <param name="callback">Called with the legend when the query succeeds.</param>
        /// <param name="errorCallback">Called when the query fails.</param>
        public void QueryLegendInfos(Action<LayerLegendInfo> callback, Action<Exception> errorCallback)
        {
            if (callback == null)
                return;
            if (mds == null || InitializationFailure != null)
            {
                if (errorCallback != null)
                    errorCallback(InitializationFailure);
                return;
            }
            if (!IsInitialized)
            {
                if (errorCallback != null)
                    errorCallback(new Exception(Properties.Resources.Layer_NotInitialized));
                return;
            }
            mds.QueryLegendInfos(callback, errorCallback, this);
        }

        /// <summary>
        /// Raised when the drawing options or dynamic layers change, so the legend changes.
        /// </summary>
        public event EventHandler<EventArgs> LegendChanged;
        #endregion

        #region IAttribution
        /// <summary>
        /// Gets the template that shows the copyright text of the service.
        /// </summary>
        public DataTemplate AttributionTemplate
        {
            get { return _attributionTemplate; }
        }
        #endregion
    }
}
