using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using ESRI.ArcGIS.Client.FeatureService;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Services;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// The ArcGISImageServiceLayer type is a dynamic layer that is based on the ImageServer resource of the ArcGIS REST API
    /// </summary>
    public sealed class ArcGISImageServiceLayer : DynamicMapServiceLayer, ITimeAwareLayer, IAttribution
    {

        /// <summary>
        /// DataTemplate used for the attribution
        /// </summary>
        private const string template = @"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
			<TextBlock Text=""{Binding CopyrightText}"" TextWrapping=""Wrap""/></DataTemplate>";

        internal static readonly DependencyProperty TimeIntervalProperty =
           DependencyProperty.Register("TimeInterval", typeof(TimeExtent), typeof(ArcGISImageServiceLayer), new PropertyMetadata(OnTimeIntervalPropertyChanged));

        private ESRI.ArcGIS.Client.Services.MapService mds;

        private ImageServiceMetadataTask metadataTask;

        /// <summary>
        /// Url of the image service
        /// </summary>
        private string url;

        /// <summary>
        /// Determines if the service is still being initialized
        /// </summary>
        private bool initializing;

        /// <summary>
        /// Description of the service
        /// </summary>
        private string description;

        /// <summary>
        /// A string value providing additional information about the ImageServer resource of the service.
        /// </summary>
        private string serviceDescription;

        /// <summary>
        /// CopyrightText of the service
        /// </summary>
        private string copyrightText;

        /// <summary>
        /// TimeExtent of layer
        /// </summary>
        private TimeExtent timeExtent;

        /// <summary>
        /// Band count, which is equal to the number of bands in the overall mosaicked dataset, but is not equal to the band count of a single raster dataset inside the mosaic.
        /// </summary>
        private int bandCount;

        /// <summary>
        /// A String value used for authenticating requests against the server
        /// </summary>
        public static readonly DependencyProperty TokenProperty =
            DependencyProperty.Register("Token", typeof(string), typeof(ArcGISImageServiceLayer), new PropertyMetadata(null, OnTokenPropertyChanged));

        /// <summary>
        /// Service name
        /// </summary>
        private string name;

        /// <summary>
        /// Size of a pixel in the map's x unit (meters)
        /// </summary>
        private double pixelSizeX;

        /// <summary>
        /// Size of a pixel in the map's y unit (meters)
        /// </summary>
        private double pixelSizeY;

        /// <summary>
        /// Service data type
        /// </summary>
        private string serviceDataType;

        /// <summary>
        /// Minimum values statistics array (bands order is respected). Array size equals the number of bands.
        /// </summary>
        private double[] minValues;

        /// <summary>
        /// Maximum values statistics array (bands order is respected). Array size equals the number of bands.
        /// </summary>
        private double[] maxValues;

        /// <summary>
        /// Mean values statistics array (bands order is respected). Array size equals the number of bands.
        /// </summary>
        private double[] meanValues;

        /// <summary>
        /// Standard Deviation values statistics array (bands order is respected). Array size equals the number of bands.
        /// </summary>
        private double[] stdvValues;

        /// <summary>
        /// Value indicating the array of field definitions in the associated attribute table of the ImageServer resource
        /// </summary>
        private System.Collections.Generic.List<Field> fields;

        /// <summary>
        /// Object ID field name
        /// </summary>
        private string objectIdField;

        /// <summary>
        /// Service current version
        /// </summary>
        private double version;

        /// <summary>
        /// Service initial extent
        /// </summary>
        private Envelope initialExtent;

        /// <summary>
        /// Set of capabilities supported by this ImageServer resource. Applications can request these capabilities from the service.
        /// </summary>
        private System.Collections.Generic.IEnumerable<string> capabilities;

        /// <summary>
        /// Default Mosaic Method for the image service as a string enum. For more information consult the REST API Overview.
        /// </summary>
        private string defaultMosaicMethod;

        /// <summary>
        /// List of mosaic methods allowed on this image service. For more information consult the REST API Overview.
        /// </summary>
        private System.Collections.Generic.IEnumerable<string> allowedMosaicMethods;

        /// <summary>
        /// Field name used for sorting when mosaic method is set to attribute. Can be an empty string.
        /// </summary>
        private string sortField;

        /// <summary>
        /// Ascending or descending for use when mosaic method is set to attribute. Can be an empty string.
        /// </summary>
        private object sortValue;

        /// <summary>
        /// If OVERLAY, then enabled. If NONE, then disabled. The mosaic operator defines how the overlaping tiles will be processed. This is useful for dynamic and custom mosaic. If undefined or null, overlay operator will be applied.
        /// </summary>
        private string mosaicOperator;

        /// <summary>
        /// Default compression quality
        /// </summary>
        private string defaultCompressionQuality;

        /// <summary>
        /// Default resampling method
        /// </summary>
        private string defaultResamplingMethod;

        /// <summary>
        /// Property indicate the maximum record count a query should return. When no record count is indicated, default max record count is assumed
        /// </summary>
        private int maxRecordCount;

        /// <summary>
        /// Max image height that can be requested
        /// </summary>
        private int maxImageHeight;

        /// <summary>
        /// Max image width that can be requested
        /// </summary>
        private int maxImageWidth;

        /// <summary>
        /// Maximum image count that can be requested
        /// </summary>
        private int maxDownloadImageCount;

        /// <summary>
        /// Maximum mosaic image count
        /// </summary>
        private int maxMosaicImageCount;

        /// <summary>
        /// Single Fused Map Cache property
        /// </summary>
        private bool singleFusedMapCache;

        /// <summary>
        /// Can raster function be requested
        /// </summary>
        private bool allowRasterFunction;

        /// <summary>
        /// List of raster function infos in service
        /// </summary>
        private System.Collections.Generic.IEnumerable<RasterFunctionInfo> rasterFunctionInfos;

        /// <summary>
        /// List of raster type infos in service
        /// </summary>
        private System.Collections.Generic.IEnumerable<RasterTypeInfo> rasterTypeInfos;

        /// <summary>
        /// List of mensuration capabilities in service
        /// </summary>
        private System.Collections.Generic.IEnumerable<string> mensurationCapabilities;

        /// <summary>
        /// Does service has histograms
        /// </summary>
        private bool hasHistograms;

        /// <summary>
        /// Does service has color map
        /// </summary>
        private bool hasColormap;

        /// <summary>
        /// Does service has RAT
        /// </summary>
        private bool hasRasterAttributeTable;

        /// <summary>
        /// Field level editing cabalility information. Only displays if there is at least one field that is not editable.
        /// </summary>
        private EditFieldsInfo editFieldsInfo;

        /// <summary>
        ///  Ownership based access control for rasters info of the service. Only displays if ownership based access control has been enabled.
        /// </summary>
        private OwnershipBasedAccessControl ownershipBasedAccessControl;

        /// <summary>
        /// DataTemplate used to display the attribution.
        /// </summary>
        private static DataTemplate _attributionTemplate;

        #region Edit functions
        /// <summary>
        /// Passes the Add Rasters edits the client has been collecting since the last time edits were submitted to the server
        /// </summary>
        /// <param name="addParameters">Add Parameters</param>
        /// <param name="onCompleted">Action to perform when the asynchronous call returns, passing in the ImageServiceEditResult or Exception</param>
        public void AddRasters(ImageServiceAddParameters addParameters, Action<ImageServiceEditResults, Exception> onCompleted)
        {
            // Edits are refused up front for a read-only layer; the exception is thrown to the
            // caller synchronously and not through onCompleted.
            if (IsReadOnly)
                throw new Exception(ESRI.ArcGIS.Client.Properties.Resources.ImageServiceLayer_EditNotSupported);

            // Each edit call uses a new task built from the current Url, credentials, proxy and
            // token, so changes made after the call begin do not affect it.
            var editTask = new ImageServiceEditTask(Url) { Credentials = Credentials, ProxyURL = ProxyURL, Token = Token };

            // onCompleted receives either results or an error, never both, and may be null, in
            // which case the outcome is discarded.
            editTask.Failed += (s, e) =>
            {
                if (onCompleted != null)
                    onCompleted(null, e.Error);
            };

            editTask.AddRastersCompleted += (s, e) =>
            {
                if (onCompleted != null)
                    onCompleted(e.Results, null);
            };

            editTask.AddRastersAsync(addParameters, null);
        }

        /// <summary>
        /// Passes the Update Rasters edits the client has been collecting since the last time edits were submitted to the server
        /// </summary>
        /// <param name="updateParameters">Update Parameters</param>
        /// <param name="onCompleted">Action to perform when the asynchronous call returns, passing in the ImageServiceEditResult or Exception</param>
        public void UpdateRaster(ImageServiceUpdateParameters updateParameters, Action<ImageServiceEditResults, Exception> onCompleted)
        {
            if (IsReadOnly)
                throw new Exception(ESRI.ArcGIS.Client.Properties.Resources.ImageServiceLayer_EditNotSupported);

            var editTask = new ImageServiceEditTask(Url) { Credentials = Credentials, ProxyURL = ProxyURL, Token = Token };

            editTask.Failed += (s, e) =>
            {
                if (onCompleted != null)
                    onCompleted(null, e.Error);
            };

            editTask.UpdateRasterCompleted += (s, e) =>
            {
                if (onCompleted != null)
                    onCompleted(e.Results, null);
            };

            editTask.UpdateRasterAsync(updateParameters, null);
        }

        /// <summary>
        /// Passes the Delete Rasters edits the client has been collecting since the last time edits were submitted to the server
        /// </summary>
        /// <param name="rasterIDs">Array of RasterIDs</param>
        /// <param name="onCompleted">Action to perform when the asynchronous call returns, passing in the ImageServiceEditResult or Exception</param>
        public void DeleteRasters(System.Collections.Generic.IEnumerable<int> rasterIDs, Action<ImageServiceEditResults, Exception> onCompleted)
        {
            if (IsReadOnly)
                throw new Exception(ESRI.ArcGIS.Client.Properties.Resources.ImageServiceLayer_EditNotSupported);

            var editTask = new ImageServiceEditTask(Url) { Credentials = Credentials, ProxyURL = ProxyURL, Token = Token };

            editTask.Failed += (s, e) =>
            {
                if (onCompleted != null)
                    onCompleted(null, e.Error);
            };

            editTask.DeleteRastersCompleted += (s, e) =>
            {
                if (onCompleted != null)
                    onCompleted(e.Results, null);
            };

            editTask.DeleteRastersAsync(rasterIDs, null);
        }

        /// <summary>
        /// Perform "Find" operations to return attributes of all rasters satisfying a given filter.
        /// </summary>
        /// <param name="query">The filter query.</param>
        /// <param name="onCompleted">Action to perform when the asynchronous call returns, passing in the FeatureSet or Exception</param>
        public void GetRasterCatalogItems(ESRI.ArcGIS.Client.Tasks.Query query, Action<FeatureSet, Exception> onCompleted)
        {
            // Queries run against the layer's Url with the same credentials, proxy and token as
            // the edits.
            var queryTask = new QueryTask(Url) { Credentials = Credentials, ProxyURL = ProxyURL, Token = Token };

            queryTask.Failed += (s, e) =>
            {
                if (onCompleted != null)
                    onCompleted(null, e.Error);
            };

            queryTask.ExecuteCompleted += (s, e) =>
            {
                if (onCompleted != null)
                    onCompleted(e.FeatureSet, null);
            };

            queryTask.ExecuteAsync(query);
        }

        #endregion
        /// <summary>
        /// Constructor for ArcGISImageServiceLayer
        /// </summary>
        public ArcGISImageServiceLayer()
            : base()
        {
            // JPG and nearest-neighbour are the defaults until the caller sets other values.
            ImageFormat = ImageServiceImageFormat.JPG;
            Interpolation = ImageServiceInterpolation.NearestNeighbor;

            InitializeMetaDataTask();
        }

        /// <summary>
        /// Creates the shared attribution template
        /// </summary>
        static ArcGISImageServiceLayer()
        {
            CreateAttributionTemplate();
        }


        /// <summary>
        /// Initializes the layer by requesting the metadata of the image service.
        /// If no Url is set, the layer is marked initialized with an initialization failure.
        /// </summary>
        public override void Initialize()
        {
            // Repeated calls are ignored while a request is pending or after it finished; the Url
            // and Token setters clear both flags first when a new load is needed.
            if (initializing || IsInitialized)
                return;

            if (Url != null)
            {
                initializing = true;
                // The previous service object is detached before it is replaced, so its late
                // events cannot reach this layer's handlers.
                if (mds != null)
                {
                    mds.Initialized -= MapServiceInfoInitialized;
                    mds.Fault -= MapServiceInfoInitFailed;
                }
                // The Url is trimmed because surrounding whitespace would go into every request
                // path built from it.
                mds = new Services.MapService(Url.Trim(), Token, ProxyURL, Credentials);
                mds.Initialized += MapServiceInfoInitialized;
                mds.Fault += MapServiceInfoInitFailed;
                mds.Initialize();
            }
            else
            {
                // With no Url the layer still completes initialization, carrying an
                // ArgumentNullException as its failure so callers can tell why nothing draws.
                InitializationFailure = new ArgumentNullException("Url", ESRI.ArcGIS.Client.Properties.Resources.Generic_UrlNotSet);
                base.Initialize();
            }
        }

        /// <summary>
        /// Called when an error occurs while initializing layer properties
        /// from the image service.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void MapServiceInfoInitFailed(object sender, Services.MapService.RestFaultEventArgs args)
        {
            if (this.Dispatcher != null)
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    InitializationFailure = args.Error;
                    initializing = false;

                    (sender as Services.MapService).Fault -= MapServiceInfoInitFailed;
                    // Base initialization still runs on failure, so the layer ends up initialized
                    // with InitializationFailure set instead of staying stuck in the initializing
                    // state.
                    base.Initialize();
                }));
        }

        /// <summary>
        /// Called when layer properties from the image service are
        /// successfully initialized.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void MapServiceInfoInitialized(object sender, EventArgs args)
        {
            if (this.Dispatcher != null)
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Only the service object created by the latest Initialize call may apply its
                    // result; a late reply from a service replaced by a Url or Token change is
                    // dropped here, so it cannot overwrite newer settings.
                    if (sender != mds)
                        return;

                    initializing = false;
                    mds.Fault -= MapServiceInfoInitFailed;
                    mds.Initialized -= MapServiceInfoInitialized;

                    Description = mds.MapServiceInfo.Description;
                    ServiceDescription = mds.MapServiceInfo.ServiceDescription;
                    CopyrightText = mds.MapServiceInfo.CopyrightText;
                    BandCount = mds.MapServiceInfo.BandCount;

                    // The full extent falls back to the plain Extent when none is given; that
                    // fallback expects Extent to be present. The envelope is copied field by field
                    // so the layer does not share the service's instance.
                    if (mds.MapServiceInfo.FullExtent != null)
                    {
                        FullExtent = new Envelope()
                            {
                                XMin = mds.MapServiceInfo.FullExtent.XMin,
                                YMin = mds.MapServiceInfo.FullExtent.YMin,
                                XMax = mds.MapServiceInfo.FullExtent.XMax,
                                YMax = mds.MapServiceInfo.FullExtent.YMax,
                                SpatialReference = mds.MapServiceInfo.FullExtent.SpatialReference
                            };
                    }
                    else
                    {
                        FullExtent = new Envelope()
                            {
                                XMin = mds.MapServiceInfo.Extent.XMin,
                                YMin = mds.MapServiceInfo.Extent.YMin,
                                XMax = mds.MapServiceInfo.Extent.XMax,
                                YMax = mds.MapServiceInfo.Extent.YMax,
                                SpatialReference = mds.MapServiceInfo.Extent.SpatialReference
                            };
                    }

                    if (mds.MapServiceInfo.InitialExtent != null)
                    {
                        InitialExtent = new Envelope()
                            {
                                XMin = mds.MapServiceInfo.InitialExtent.XMin,
                                YMin = mds.MapServiceInfo.InitialExtent.YMin,
                                XMax = mds.MapServiceInfo.InitialExtent.XMax,
                                YMax = mds.MapServiceInfo.InitialExtent.YMax,
                                SpatialReference = mds.MapServiceInfo.InitialExtent.SpatialReference
                            };
                    }

                    // The layer's spatial reference follows the full extent and is cloned, so
                    // later changes to one do not change the other.
                    if (FullExtent != null && FullExtent.SpatialReference != null)
                        SpatialReference = FullExtent.SpatialReference.Clone();

                    Name = mds.MapServiceInfo.Name;
                    // A missing pixel size is stored as 0, so 0 means unknown rather than a real
                    // size.
                    PixelSizeX = mds.MapServiceInfo.PixelSizeX.HasValue ? mds.MapServiceInfo.PixelSizeX.Value : 0;
                    PixelSizeY = mds.MapServiceInfo.PixelSizeY.HasValue ? mds.MapServiceInfo.PixelSizeY.Value : 0;
                    ServiceDataType = mds.MapServiceInfo.ServiceDataType;
                    MinValues = mds.MapServiceInfo.MinValues;
                    MaxValues = mds.MapServiceInfo.MaxValues;
                    MeanValues = mds.MapServiceInfo.MeanValues;
                    StdvValues = mds.MapServiceInfo.StdvValues;

                    ObjectIdField = mds.MapServiceInfo.ObjectIdField;
                    // Fields is always a new list, empty when the service gives no fields, so
                    // callers never see null after a successful load.
                    Fields = new System.Collections.Generic.List<Field>();

                    if (mds.MapServiceInfo.Fields != null)
                    {
                        for (int i = 0; i < mds.MapServiceInfo.Fields.Length; i++)
                        {
                            Fields.Add(mds.MapServiceInfo.Fields[i].ToField());
                        }
                    }

                    // TimeExtent stays null when the service has no time info;
                    // OnTimeIntervalPropertyChanged then skips redraws for time changes.
                    if (mds.MapServiceInfo.TimeInfo != null)
                        TimeExtent = mds.MapServiceInfo.TimeInfo.AsInterval();

                    double currentVersion = mds.MapServiceInfo.CurrentVersion;
                    // A reported version of 0 is inferred from which fields exist: any of Fields,
                    // ObjectIdField or TimeInfo means 10, otherwise 9.3. Later checks depend on
                    // it, for example NoDataColor being dropped below 10 and the thumbnail path
                    // changing at 10.1.
                    if (currentVersion == 0)
                    {
                        if (mds.MapServiceInfo.Fields != null || mds.MapServiceInfo.ObjectIdField != null || mds.MapServiceInfo.TimeInfo != null)
                        {
                            currentVersion = 10;
                        }
                        else
                        {
                            currentVersion = 9.3;
                        }
                    }
                    Version = currentVersion;

                    // A null capability list becomes an empty string, so Capabilities is never
                    // null and holds an empty list; the empty-entry option drops blanks from
                    // inputs such as "Query,,Edit".
                    Capabilities = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                        (mds.MapServiceInfo.Capabilities ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                    DefaultMosaicMethod = mds.MapServiceInfo.DefaultMosaicMethod;
                    // Same split as Capabilities: never null, and blank entries are dropped.
                    AllowedMosaicMethods = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                        (mds.MapServiceInfo.AllowMosaicMethods ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                    SortField = mds.MapServiceInfo.SortField;
                    SortValue = mds.MapServiceInfo.SortValue;
                    MosaicOperator = mds.MapServiceInfo.MosaicOperator;
                    DefaultCompressionQuality = mds.MapServiceInfo.DefaultCompressionQuality;
                    DefaultResamplingMethod = mds.MapServiceInfo.DefaultResamplingMethod;
                    MaxRecordCount = mds.MapServiceInfo.MaxRecordCount;
                    MaxImageHeight = mds.MapServiceInfo.MaxImageHeight;
                    MaxImageWidth = mds.MapServiceInfo.MaxImageWidth;
                    MaxDownloadImageCount = mds.MapServiceInfo.MaxDownloadImageCount;
                    MaxMosaicImageCount = mds.MapServiceInfo.MaxMosaicImageCount;
                    SingleFusedMapCache = mds.MapServiceInfo.SingleFusedMapCache;
                    // allow_raster_function doesn't exist in 10.0
                    AllowRasterFunction = (currentVersion < 10) ? false : (mds.MapServiceInfo.AllowRasterFunction.HasValue ? mds.MapServiceInfo.AllowRasterFunction.Value : true);
                    // When the service omits them, these lists keep their earlier values, which is
                    // null on a first load.
                    if (mds.MapServiceInfo.RasterFunctionInfos != null)
                        RasterFunctionInfos = new System.Collections.ObjectModel.ReadOnlyCollection<RasterFunctionInfo>(mds.MapServiceInfo.RasterFunctionInfos);
                    if (mds.MapServiceInfo.RasterTypeInfos != null)
                        RasterTypeInfos = new System.Collections.ObjectModel.ReadOnlyCollection<RasterTypeInfo>(mds.MapServiceInfo.RasterTypeInfos);

                    // A missing scale limit is stored as 0.
                    MinimumScale = mds.MapServiceInfo.MinScale.HasValue ? mds.MapServiceInfo.MinScale.Value : 0;
                    MaximumScale = mds.MapServiceInfo.MaxScale.HasValue ? mds.MapServiceInfo.MaxScale.Value : 0;

                    // Same split as Capabilities: never null, and blank entries are dropped.
                    MensurationCapabilities = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
                          (mds.MapServiceInfo.MensurationCapabilities ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                    HasHistograms = mds.MapServiceInfo.HasHistograms;
                    HasColormap = mds.MapServiceInfo.HasColormap;
                    HasRasterAttributeTable = mds.MapServiceInfo.HasRasterAttributeTable;
                 
                    EditFieldsInfo = mds.MapServiceInfo.EditFieldsInfo;
                    OwnershipBasedAccessControl = mds.MapServiceInfo.OwnershipBasedAccessControl;

                    // Base initialization runs last so IsInitialized becomes true only after every
                    // service property above is filled; listeners reacting to initialization then
                    // see complete metadata.
                    base.Initialize();

                }));
        }

        /// <summary>
        /// Gets the Raster Attribute Table for this Image Service
        /// </summary>
        /// <param name="onCompleted">Action to perform when the asynchronous call returns, passing in the FeatureSet as result or Exception</param>
        public void GetRasterAttributeTable(Action<FeatureSet, Exception> onCompleted)
        {
            // This request uses the url field directly and not the Url property. The token is
            // added only when it is not empty.
            var req = new WebRequest()
            {
                ProxyUrl = ProxyURL,
                Url = string.Format("{0}/rasterattributetable", url)
            };

            req.Parameters = new System.Collections.Generic.Dictionary<string, string>();
            req.Parameters.Add("f", "json");

            if (!string.IsNullOrEmpty(Token))
            {
                req.Parameters.Add("token", Token);
            }

            // A reply that parses as a service error goes to onCompleted as the exception; a parse
            // failure inside the handler is also passed to onCompleted and not thrown.
            req.Completed += (s, e) =>
            {
                if (e.Error == null)
                {
                    try
                    {
                        if (onCompleted != null)
                        {
                            ServiceException se = ServiceException.CreateFromJSON(e.Result);
                            if (se != null)
                            {
                                onCompleted(null, se);
                            }
                            else
                            {
                                onCompleted(FeatureSet.FromJson(e.Result), null);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (onCompleted != null)
                            onCompleted(null, ex);
                    }
                }
                else
                {
                    if (onCompleted != null)
                        onCompleted(null, e.Error);
                }
            };
            req.BeginRequest(Credentials);
        }

        /// <summary>
        /// Returns a Uri that points to a thumbnail image of a raster in an image service
        /// </summary>
        /// <param name="rasterID">A valid rasterID of a raster in the image service</param>
        /// <returns></returns>
        public Uri GetRasterThumbnailUri(int rasterID)
        {
            // The thumbnail path depends on the version: below 10.1 it is "{url}/{id}/thumbnail",
            // otherwise "{url}/{id}/info/thumbnail". For example, raster 5 on a 10.1 service gives
            // ".../5/info/thumbnail".
            var endPoint = string.Format("{0}/{1}/{2}", Url, rasterID, (Version < 10.1 ? "thumbnail" : "info/thumbnail"));
            var token = Token;
            // When the layer has no token, one stored for this Url by the identity manager is
            // used. The URI has to carry the token itself because it is loaded outside these
            // request helpers.
            if (string.IsNullOrEmpty(token))
            {
                IdentityManager.Credential credential = IdentityManager.Current.FindCredential(Url);
                if (credential != null)
                    token = credential.Token;
            }
            if (!string.IsNullOrEmpty(token))
            {
                return new Uri(WebRequest.CreateUrl(endPoint, string.Format("token={0}", token), ProxyURL));
            }
            else
            {
                return new Uri(WebRequest.ProxyEncodeUrlAsString(endPoint, ProxyURL));
            }
        }

        /// <summary>
        /// Gets Raster Key Properties
        /// </summary>
        /// <param name="rasterID">Raster ID</param>
        /// <param name="onCompleted">Action to perform when the asynchronous call returns, passing in the key properties or Exception</param>
        public void GetRasterKeyProperties(int rasterID, Action<System.Collections.Generic.IDictionary<string,object>, Exception> onCompleted)
        {
            GetKeyProperties(onCompleted, rasterID);
        }

        /// <summary>
        /// Gets Service Key Properties
        /// </summary>
        /// <param name="onCompleted">Action to perform when the asynchronous call returns, passing in the key properties or Exception</param>
        public void GetServiceKeyProperties(Action<System.Collections.Generic.IDictionary<string, object>, Exception> onCompleted)
        {
            GetKeyProperties(onCompleted);
        }

        /// <summary>
        /// Gets Key Properties
        /// </summary>
        /// <param name="onCompleted">Action to perform when the asynchronous call returns, passing in the key properties or Exception</param>
        /// <param name="rasterID">Raster ID</param>
        private void GetKeyProperties(Action<System.Collections.Generic.IDictionary<string, object>, Exception> onCompleted, int? rasterID = null)
        {
            // A raster ID selects "{url}/{id}/info/keyProperties"; with no ID the service-wide
            // "{url}/keyProperties" is requested. "f=json" is added here, as in the other info
            // requests.
            var req = new WebRequest()
            {
                ProxyUrl = ProxyURL,
                Url = rasterID.HasValue ? string.Format("{0}/{1}/info/keyProperties", url, rasterID.Value) : string.Format("{0}/keyProperties", url)
            };

            req.Parameters = new System.Collections.Generic.Dictionary<string, string>();
            req.Parameters.Add("f", "json");

            if (!string.IsNullOrEmpty(Token))
            {
                req.Parameters.Add("token", Token);
            }
            
            req.Completed += (s, e) =>
            {
                if (e.Error == null)
                {
                    try
                    {
                        if (onCompleted != null)
                        {
                            ServiceException se = ServiceException.CreateFromJSON(e.Result);
                            if (se != null)
                            {
                                onCompleted(null, se);
                            }
                            else
                            {
                                ESRI.ArcGIS.Client.Utils.JavaScriptSerializer serializer = new ESRI.ArcGIS.Client.Utils.JavaScriptSerializer();
                                // A reply that is not a JSON object gives null key properties,
                                // with no error passed.
                                System.Collections.Generic.IDictionary<string, object> KeyProperties = serializer.DeserializeObject(e.Result) as System.Collections.Generic.IDictionary<string, object>;
                                onCompleted(KeyProperties, null);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (onCompleted != null)
                            onCompleted(null, ex);
                    }
                }
                else
                {
                    if (onCompleted != null)
                        onCompleted(null, e.Error);
                }
            };
            req.BeginRequest(Credentials);
        }

        /// <summary>
        /// Gets Raster Metadata
        /// </summary>
        /// <param name="rasterID">Raster ID</param>
        /// <param name="onCompleted">Action to perform when the asynchronous call returns, passing in raster metadata or Exception</param>
        public void GetRasterMetadata(int rasterID, Action<string, Exception> onCompleted)
        {
            var req = new WebRequest()
            {
                ProxyUrl = ProxyURL,
                Url = string.Format("{0}/{1}/info/metadata", url, rasterID)
            };

            req.Parameters = new System.Collections.Generic.Dictionary<string, string>();
            req.Parameters.Add("f", "json");

            if (!string.IsNullOrEmpty(Token))
            {
                req.Parameters.Add("token", Token);
            }
            req.Completed += (s, e) =>
            {
                if (e.Error == null)
                {
                    try
                    {
                        if (onCompleted != null && onCompleted != null)
                        {
                            ServiceException se = ServiceException.CreateFromJSON(e.Result);
                            if (se != null)
                            {
                                onCompleted(null, se);
                            }
                            else
                            {
                                // check if result a valid xml string
                                bool isXml = false;
                                // A reply counts as XML metadata only when its first node is the
                                // XML declaration. Other replies produce an XmlException, and
                                // unparsable text throws into the catch, which also passes the
                                // error to onCompleted.
                                using (StringReader s1 = new StringReader(e.Result))
                                {
                                    using (XmlReader reader = XmlReader.Create(s1))
                                    {
                                        if (reader.Read())
                                            if (reader.Name == "xml")
                                                isXml = true;
                                    }
                                }

                                if (isXml)
                                {
                                    onCompleted(e.Result, null);
                                }
                                else
                                {
                                    onCompleted(null, new XmlException(ESRI.ArcGIS.Client.Properties.Resources.ImageService_InvalidXml));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (onCompleted != null)
                            onCompleted(null, ex);
                    }
                }
                else
                {
                    if (onCompleted != null)
                        onCompleted(null, e.Error);
                }
            };
            req.BeginRequest(Credentials);
        }

        /// <summary>
        /// Gets Raster Info
        /// </summary>
        /// <param name="rasterID">Raster ID</param>
        /// <param name="onCompleted">Action to perform when the asynchronous call returns, passing in RasterInfo or Exception</param>
        public void GetRasterInfo(int rasterID, Action<RasterInfo, Exception> onCompleted)
        {
            var req = new WebRequest()
            {
                ProxyUrl = ProxyURL,
                Url = string.Format("{0}/{1}/info", url, rasterID)
            };

            req.Parameters = new System.Collections.Generic.Dictionary<string, string>();
            req.Parameters.Add("f", "json");

            if (!string.IsNullOrEmpty(Token))
            {
                req.Parameters.Add("token", Token);
            }

            req.Completed += (s, e) =>
            {
                if (e.Error == null)
                {
                    try
                    {
                        if (onCompleted != null)
                        {
                            ServiceException se = ServiceException.CreateFromJSON(e.Result);
                            if (se != null)
                            {
                                onCompleted(null, se);
                            }
                            else
                            {
                                // Initialize the serializer.
                                DataContractJsonSerializer jsonSer = new DataContractJsonSerializer(typeof(RasterInfo));
                                // Call ReadObject and cast the result to the correct object.
                                RasterInfo rasterInfo = jsonSer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(e.Result))) as RasterInfo;
                                onCompleted(rasterInfo, null);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (onCompleted != null)
                            onCompleted(null, ex);
                    }
                }
                else
                {
                    if (onCompleted != null)
                        onCompleted(null, e.Error);
                }
            };
            req.BeginRequest(Credentials);
        }

        /// <summary>
        /// Description of the service
        /// </summary>
        public string Description
        {
            get
            {
                return description;
            }
            private set
            {
                if (description != value)
                {
                    description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        /// <summary>
        /// A string value providing additional information about the ImageServer resource of the service.
        /// </summary>
        public string ServiceDescription
        {
            get
            {
                return serviceDescription;
            }
            private set
            {
                if (serviceDescription != value)
                {
                    serviceDescription = value;
                    OnPropertyChanged("ServiceDescription");
                }
            }
        }

        /// <summary>
        /// CopyrightText of the service
        /// </summary>
        public string CopyrightText
        {
            get
            {
                return copyrightText;
            }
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
        /// Gets or sets the Url to the ArcGIS server REST image service resource.
        /// </summary>
        public string Url
        {
            get { return url; }
            set
            {
                if (url != value)
                {
                    url = value;

                    // A new Url forces a full reload only when loading has started or finished;
                    // before that the next Initialize call simply picks up the new value.
                    if (IsInitialized || initializing)
                    {
                        IsInitialized = false;
                        initializing = false;
                        InitializationFailure = null;

                        // Refresh runs before Initialize because the flags were just cleared, so
                        // Initialize does not return early and builds a new service object.
                        Refresh();
                        Initialize();
                    }
                }
            }
        }

        /// <summary>
        /// TimeExtent of layer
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

        TimeExtent ITimeAwareLayer.TimeInterval
        {
            get { return (TimeExtent)GetValue(TimeIntervalProperty); }
            set { SetValue(TimeIntervalProperty, value); }
        }

        private static void OnTimeIntervalPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var o = (d as ArcGISImageServiceLayer);
            TimeExtent newTimeInterval = e.NewValue as TimeExtent;
            // Only a time-aware service, one with a TimeExtent, redraws when the time interval
            // changes; otherwise the interval has no effect on the image.
            if (o.TimeExtent != null)
                o.OnLayerChanged();
        }

        /// <summary>
        /// A mosaic rule that determines how overlapping mosaicded rasters are sorted and the request location
        /// </summary>
        public MosaicRule MosaicRule
        {
            get;
            set;
        }

        /// <summary>
        /// Rendering rule which is used for returning invidual rasters
        /// </summary>
        public RenderingRule RenderingRule
        {
            get;
            set;
        }

        /// <summary>
        /// When true clients should request map service resources using the no-cache flag to avoid the client using a cached response that might contain incorrect tokens
        /// </summary>
        public bool DisableClientCaching
        {
            get;
            set;
        }

        /// <summary>
        /// The URL of the proxy page
        /// </summary>
        /// <remarks>
        /// If proxy is set, then all the requests to the map service will proxed via the proxy page.
        /// </remarks>
        public string ProxyURL
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the image format to use when rendering the image service layer.
        /// </summary>
        public ImageServiceImageFormat ImageFormat
        {
            get;
            set;
        }

        private static void getImageComplete(ImageSource image, Envelope extent, int width, int height,
            OnImageComplete onComplete)
        {
            if (image == null)
            {
                // A missing image is reported with -1 for width and height and a null extent, and
                // the failure is logged.
                onComplete(null, -1, -1, null);
                Log.Write(Properties.Resources.DynamicLayer_GetImageFailed);
                return;
            }
            onComplete(image, width, height, extent);
        }

        /// <summary>
        /// Band count, which is equal to the number of bands in the overall mosaicked dataset, but is not equal to the band count of a single raster dataset inside the mosaic.
        /// </summary>
        public int BandCount
        {
            get
            {
                return bandCount;
            }
            private set
            {
                if (bandCount != value)
                {
                    bandCount = value;
                    OnPropertyChanged("BandCount");
                }
            }
        }

        /// <summary>
        /// Gets or sets the image interpolation setting (used in GetSource)
        /// </summary>
        public ImageServiceInterpolation Interpolation
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the image rendering url.
        /// </summary>
        /// <param name="extent">The fullExtent of the map.</param>
        /// <param name="width">The width of the map to render.</param>
        /// <param name="height">The height of the map to render.</param>
        /// <param name="onComplete">An Action to perform when the URL is retrieved. (string url, int width, int height, Envelope extent)</param>
        public override void GetUrl(Envelope extent, int width, int height, OnUrlComplete onComplete)
        {
            // NoDataColor is cleared before building the request on services below version 10, and
            // the cleared value stays cleared for later requests.
            if (Version < 10)
                if (NoDataColor.HasValue)
                    NoDataColor = null;

            // Wrap-around correction of the extent across the dateline is applied only from
            // version 10 on; older services get the extent unchanged.
            Envelope newextent = Version >= 10 ? SpatialReference.FixWrap(extent, Dateline) : extent;

            // Width and height are clamped to the service's maximum image size, and the clamped
            // values are the ones reported back to the caller, so the image may be smaller than
            // the view.
            ArcGISDynamicMapServiceLayer.MaxSizeConstraint(ref width, ref height, MaxImageWidth, MaxImageHeight);

            string url = mds.GetImageServerUrl(newextent, width, height, BandIds, ImageFormat, null,
                      Interpolation, CompressionQuality, NoData, NoDataColor, NoDataInterpretation, (this as ITimeAwareLayer).TimeInterval, MosaicRule, RenderingRule,
                      DisableClientCaching);
            // The original extent is reported back, not the wrap-corrected one, so the image is
            // placed in the map's own coordinates.
            onComplete(url, width, height, extent);

        }

        protected sealed override void GetSource(Envelope extent, int width, int height, OnImageComplete onComplete)
        {
            GetImageStream(extent, width, height, (stream, resultWidth, resultHeight, resultExtent) =>
                {
                    BitmapImage image = null;
                    // A null stream, or one that cannot be decoded, results in a null image
                    // reported with the sizes and extent the stream call returned.
                    if (stream != null)
                    {
                        try
                        {
                            image = new BitmapImage();
                            image.BeginInit();
                            image.StreamSource = stream;
                            image.EndInit();
                        }
                        catch (Exception) { image = null; }
                    }

                    onComplete(image, resultWidth, resultHeight, resultExtent);
                }
             );
        }

        internal override void GetImageStream(Envelope extent, int width, int height, OnImageDataReceived onComplete)
        {
            // Same version rules as GetUrl: NoDataColor is cleared below 10 and dateline
            // correction applies from 10 on.
            if (Version < 10)
                if (NoDataColor.HasValue)
                    NoDataColor = null;

            Envelope newextent = Version >= 10 ? SpatialReference.FixWrap(extent, Dateline) : extent;

            ArcGISDynamicMapServiceLayer.MaxSizeConstraint(ref width, ref height, MaxImageWidth, MaxImageHeight);

            // The callback reports the clamped width and height and the original extent, matching
            // GetUrl.
            mds.GetImageServerImageStream(newextent, width, height, BandIds, ImageFormat, null,
                Interpolation, CompressionQuality, NoData, NoDataColor, NoDataInterpretation, (this as ITimeAwareLayer).TimeInterval, MosaicRule, RenderingRule,
                DisableClientCaching, (stream) => onComplete(stream, width, height, extent));
        }

        /// <summary>
        /// Gets or sets the image compression percentage
        /// </summary>
        public int? CompressionQuality
        {
            get;
            set;
        }

        /// <summary>
        /// An array of integers represneting the band IDs
        /// </summary>
        [TypeConverter(typeof(StringToInt32ArrayConverter))]
        public int[] BandIds
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the no data value for the image service. Stage to be specified by the NoDataInterpretation.
        /// </summary>
        public double? NoData
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the color of pixels in the exported image corresponding to the NoData value.
        /// Ignored by services older than version 10.
        /// </summary>
        public Color? NoDataColor
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets no data interpretation used to interpret which pixels will be considered as nodata pixels.
        /// </summary>
        public NoDataInterpretation NoDataInterpretation
        {
            get;
            set;
        }

        /// <summary>
        /// A String value used for authenticating requests against the server
        /// </summary>
        public string Token
        {
            get { return (string)GetValue(TokenProperty); }
            set { SetValue(TokenProperty, value); }
        }

        /// <summary>
        /// Executed when the Token property has changed
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnTokenPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ArcGISImageServiceLayer).OnTokenPropertyChanged(e.NewValue as string);
        }

        /// <summary>
        /// Executed when the Token property has changed
        /// </summary>
        /// <param name="newValue"></param>
        private void OnTokenPropertyChanged(string newValue)
        {
            // A token change reloads only while loading or after a failed load, since the old
            // request may have failed for lack of the token. A layer that loaded correctly keeps
            // its metadata and only sends the new token on later requests.
            if (initializing || (IsInitialized && InitializationFailure != null))
            {
                IsInitialized = false;
                initializing = false;
                InitializationFailure = null;

                Initialize();
            }
            else
            {
                if (mds != null)
                    mds.Token = newValue;
            }
        }

        /// <summary>
        /// Name of the service
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            private set
            {
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Size of a pixel in the map's x unit (meters)
        /// </summary>
        public double PixelSizeX
        {
            get
            {
                return pixelSizeX;
            }
            private set
            {
                if (pixelSizeX != value)
                {
                    pixelSizeX = value;
                    OnPropertyChanged("PixelSizeX");
                }
            }
        }

        /// <summary>
        /// Size of a pixel in the map's y unit (meters)
        /// </summary>
        public double PixelSizeY
        {
            get
            {
                return pixelSizeY;
            }
            private set
            {
                if (pixelSizeY != value)
                {
                    pixelSizeY = value;
                    OnPropertyChanged("PixelSizeY");
                }
            }
        }

        /// <summary>
        /// Service data type
        /// </summary>
        public string ServiceDataType
        {
            get
            {
                return serviceDataType;
            }
            private set
            {
                if (serviceDataType != value)
                {
                    serviceDataType = value;
                    OnPropertyChanged("ServiceDataType");
                }
            }
        }

        /// <summary>
        /// Minimum values statistics array (bands order is respected). Array size equals the number of bands.
        /// </summary>
        public double[] MinValues
        {
            get
            {
                return minValues;
            }
            private set
            {
                if (minValues != value)
                {
                    minValues = value;
                    OnPropertyChanged("MinValues");
                }
            }
        }

        /// <summary>
        /// Maximum values statistics array (bands order is respected). Array size equals the number of bands.
        /// </summary>
        public double[] MaxValues
        {
            get
            {
                return maxValues;
            }
            private set
            {
                if (maxValues != value)
                {
                    maxValues = value;
                    OnPropertyChanged("MaxValues");
                }
            }
        }

        /// <summary>
        /// Mean values statistics array (bands order is respected). Array size equals the number of bands.
        /// </summary>
        public double[] MeanValues
        {
            get
            {
                return meanValues;
            }
            private set
            {
                if (meanValues != value)
                {
                    meanValues = value;
                    OnPropertyChanged("MeanValues");
                }
            }
        }

        /// <summary>
        /// Standard Deviation values statistics array (bands order is respected). Array size equals the number of bands.
        /// </summary>
        public double[] StdvValues
        {
            get
            {
                return stdvValues;
            }
            private set
            {
                if (stdvValues != value)
                {
                    stdvValues = value;
                    OnPropertyChanged("StdvValues");
                }
            }
        }

        /// <summary>
        /// Value indicating the array of field definitions in the associated attribute table of the ImageServer resource
        /// </summary>
        public System.Collections.Generic.List<Field> Fields
        {
            get
            {
                return fields;
            }
            private set
            {
                if (fields != value)
                {
                    fields = value;
                    OnPropertyChanged("Fields");
                }
            }
        }

        /// <summary>
        /// Object ID field name
        /// </summary>
        public string ObjectIdField
        {
            get
            {
                return objectIdField;
            }
            private set
            {
                if (objectIdField != value)
                {
                    objectIdField = value;
                    OnPropertyChanged("ObjectIdField");
                }
            }
        }

        /// <summary>
        /// Service current version
        /// </summary>
        public double Version
        {
            get
            {
                return version;
            }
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
        /// Service initial extent
        /// </summary>
        public Envelope InitialExtent
        {
            get
            {
                return initialExtent;
            }
            private set
            {
                if (initialExtent != value)
                {
                    initialExtent = value;
                    OnPropertyChanged("InitialExtent");
                }
            }
        }

        /// <summary>
        /// Set of capabilities supported by this ImageServer resource. Applications can request these capabilities from the service.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> Capabilities
        {
            get
            {
                return capabilities;
            }
            private set
            {
                if (capabilities != value)
                {
                    capabilities = value;
                    OnPropertyChanged("Capabilities");
                }
            }
        }

        /// <summary>
        /// Gets whether the layer service is readonly or not.
        /// </summary>
        public bool IsReadOnly
        {
            get;
            private set;
        }

        /// <summary>
        /// Default Mosaic Method for the image service as a string enum. For more information consult the REST API Overview.
        /// </summary>
        public string DefaultMosaicMethod
        {
            get
            {
                return defaultMosaicMethod;
            }
            private set
            {
                if (defaultMosaicMethod != value)
                {
                    defaultMosaicMethod = value;
                    OnPropertyChanged("DefaultMosaicMethod");
                }
            }
        }

        /// <summary>
        /// List of mosaic methods allowed on this image service. For more information consult the REST API Overview.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> AllowedMosaicMethods
        {
            get
            {
                return allowedMosaicMethods;
            }
            private set
            {
                if (allowedMosaicMethods != value)
                {
                    allowedMosaicMethods = value;
                    OnPropertyChanged("AllowedMosaicMethods");
                }
            }
        }

        /// <summary>
        /// Field name used for sorting when mosaic method is set to attribute. Can be an empty string.
        /// </summary>
        public string SortField
        {
            get
            {
                return sortField;
            }
            private set
            {
                if (sortField != value)
                {
                    sortField = value;
                    OnPropertyChanged("SortField");
                }
            }
        }

        /// <summary>
        /// Ascending or descending for use when mosaic method is set to attribute. Can be an empty string.
        /// </summary>
        public object SortValue
        {
            get
            {
                return sortValue;
            }
            private set
            {
                if (sortValue != value)
                {
                    sortValue = value;
                    OnPropertyChanged("SortValue");
                }
            }
        }

        /// <summary>
        /// If OVERLAY, then enabled. If NONE, then disabled. The mosaic operator defines how the overlaping tiles will be processed. This is useful for dynamic and custom mosaic. If undefined or null, overlay operator will be applied.
        /// </summary>
        public string MosaicOperator
        {
            get
            {
                return mosaicOperator;
            }
            private set
            {
                if (mosaicOperator != value)
                {
                    mosaicOperator = value;
                    OnPropertyChanged("MosaicOperator");
                }
            }
        }

        /// <summary>
        /// Default compression quality
        /// </summary>
        public string DefaultCompressionQuality
        {
            get
            {
                return defaultCompressionQuality;
            }
            private set
            {
                if (defaultCompressionQuality != value)
                {
                    defaultCompressionQuality = value;
                    OnPropertyChanged("DefaultCompressionQuality");
                }
            }
        }

        /// <summary>
        /// Default resampling method
        /// </summary>
        public string DefaultResamplingMethod
        {
            get
            {
                return defaultResamplingMethod;
            }
            private set
            {
                if (defaultResamplingMethod != value)
                {
                    defaultResamplingMethod = value;
                    OnPropertyChanged("DefaultResamplingMethod");
                }
            }
        }

        /// <summary>
        /// Property indicate the maximum record count a query should return. When no record count is indicated, default max record count is assumed
        /// </summary>
        public int MaxRecordCount
        {
            get
            {
                return maxRecordCount;
            }
            private set
            {
                if (maxRecordCount != value)
                {
                    maxRecordCount = value;
                    OnPropertyChanged("MaxRecordCount");
                }
            }
        }

        /// <summary>
        /// Max image height that can be requested
        /// </summary>
        public int MaxImageHeight
        {
            get
            {
                return maxImageHeight;
            }
            private set
            {
                if (maxImageHeight != value)
                {
                    maxImageHeight = value;
                    OnPropertyChanged("MaxImageHeight");
                }
            }
        }

        /// <summary>
        /// Max image width that can be requested
        /// </summary>
        public int MaxImageWidth
        {
            get
            {
                return maxImageWidth;
            }
            private set
            {
                if (maxImageWidth != value)
                {
                    maxImageWidth = value;
                    OnPropertyChanged("MaxImageWidth");
                }
            }
        }

        /// <summary>
        /// Maximum image count that can be requested
        /// </summary>
        public int MaxDownloadImageCount
        {
            get
            {
                return maxDownloadImageCount;
            }
            private set
            {
                if (maxDownloadImageCount != value)
                {
                    maxDownloadImageCount = value;
                    OnPropertyChanged("MaxDownloadImageCount");
                }
            }
        }

        /// <summary>
        /// Maximum mosaic image count
        /// </summary>
        public int MaxMosaicImageCount
        {
            get
            {
                return maxMosaicImageCount;
            }
            private set
            {
                if (maxMosaicImageCount != value)
                {
                    maxMosaicImageCount = value;
                    OnPropertyChanged("MaxMosaicImageCount");
                }
            }
        }

        /// <summary>
        /// Single Fused Map Cache property
        /// </summary>
        public bool SingleFusedMapCache
        {
            get
            {
                return singleFusedMapCache;
            }
            private set
            {
                if (singleFusedMapCache != value)
                {
                    singleFusedMapCache = value;
                    OnPropertyChanged("SingleFusedMapCache");
                }
            }
        }

        /// <summary>
        /// Can raster function be requested
        /// </summary>
        public bool AllowRasterFunction
        {
            get
            {
                return allowRasterFunction;
            }
            private set
            {
                if (allowRasterFunction != value)
                {
                    allowRasterFunction = value;
                    OnPropertyChanged("AllowRasterFunction");
                }
            }
        }

        /// <summary>
        /// List of raster function infos in service
        /// </summary>
        public System.Collections.Generic.IEnumerable<RasterFunctionInfo> RasterFunctionInfos
        {
            get
            {
                return rasterFunctionInfos;
            }
            private set
            {
                if (rasterFunctionInfos != value)
                {
                    rasterFunctionInfos = value;
                    OnPropertyChanged("RasterFunctionInfos");
                }
            }
        }

        /// <summary>
        /// List of raster type infos in service
        /// </summary>
        public System.Collections.Generic.IEnumerable<RasterTypeInfo> RasterTypeInfos
        {
            get
            {
                return rasterTypeInfos;
            }
            private set
            {
                if (rasterTypeInfos != value)
                {
                    rasterTypeInfos = value;
                    OnPropertyChanged("RasterTypeInfos");
                }
            }
        }

        /// <summary>
        /// List of mensuration capabilities in service
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> MensurationCapabilities
        {
            get
            {
                return mensurationCapabilities;
            }
            private set
            {
                if (mensurationCapabilities != value)
                {
                    mensurationCapabilities = value;
                    OnPropertyChanged("MensurationCapabilities");
                }
            }
        }

        /// <summary>
        /// Does service has histograms
        /// </summary>
        public bool HasHistograms
        {
            get
            {
                return hasHistograms;
            }
            private set
            {
                if (hasHistograms != value)
                {
                    hasHistograms = value;
                    OnPropertyChanged("HasHistograms");
                }
            }
        }

        /// <summary>
        /// Does service has color map
        /// </summary>
        public bool HasColormap
        {
            get
            {
                return hasColormap;
            }
            private set
            {
                if (hasColormap != value)
                {
                    hasColormap = value;
                    OnPropertyChanged("HasColormap");
                }
            }
        }

        /// <summary>
        /// Does service has RAT
        /// </summary>
        public bool HasRasterAttributeTable
        {
            get
            {
                return hasRasterAttributeTable;
            }
            private set
            {
                if (hasRasterAttributeTable != value)
                {
                    hasRasterAttributeTable = value;
                    OnPropertyChanged("HasRasterAttributeTable");
                }
            }
        }

        /// <summary>
        /// Field level editing cabalility information. Only displays if there is at least one field that is not editable.
        /// </summary>
        public EditFieldsInfo EditFieldsInfo
        {
            get
            {
                return editFieldsInfo;
            }
            private set
            {
                if (editFieldsInfo != value)
                {
                    editFieldsInfo = value;
                    OnPropertyChanged("EditFieldsInfo");
                }
            }
        }

        /// <summary>
        ///  Ownership based access control for rasters info of the service. Only displays if ownership based access control has been enabled.
        /// </summary>
        [DataMember(Name="ownershipBasedAccessControlForRasters")]
        public OwnershipBasedAccessControl OwnershipBasedAccessControl
        {
            get
            {
                return ownershipBasedAccessControl;
            }
            private set
            {
                if (ownershipBasedAccessControl != value)
                {
                    ownershipBasedAccessControl = value;
                    OnPropertyChanged("OwnershipBasedAccessControl");
                }
            }
        }

        /// <summary>
        /// Create DataTemplate for attribution
        /// </summary>
        private static void CreateAttributionTemplate()
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(template)))
            {
                _attributionTemplate = XamlReader.Load(stream) as DataTemplate;
            }
        }

        /// <summary>
        /// Gets the DataTemplate used to display the attribution
        /// </summary>
        public DataTemplate AttributionTemplate
        {
            get { return _attributionTemplate; }
        }

        /// <summary>
        /// Specifies the interpolation algorithm to be used.
        /// </summary>
        public enum ImageServiceInterpolation
        {
            /// <summary>
            /// Uses NearestNeighbor interpolation.
            /// </summary>
            NearestNeighbor,
            /// <summary>
            /// Uses Bilinear interpolation.
            /// </summary>
            BilinearInterpolation,
            /// <summary>
            /// Uses CubicConvulution interpolation.
            /// </summary>
            CubicConvolution,

            /// <summary>
            /// Uses Majority interpolation.
            /// </summary>
            Majority
        }

        /// <summary>
        /// Specifies the image format to use when rendering the image service layer.
        /// </summary>
        public enum ImageServiceImageFormat
        {
            /// <summary>
            /// PNG image with 32 bit color depth
            /// </summary>
            PNG24,

            /// <summary>
            /// JPG image (very small size)
            /// </summary>
            JPG,

            /// <summary>
            /// PNG image with 8 bit color depth (small size)
            /// </summary>
            PNG8,

            /// <summary>
            /// Allow server to return JPG or PNG depending on need of transparency
            /// </summary>
            JPGPNG,

            /// <summary>
            /// Image format is not specified
            /// </summary>
            Default
        }
        #region Metadata Task methods

        private void InitializeMetaDataTask()
        {
            // The task is created once in the constructor, before a Url is normally set, which is
            // why each metadata call below first copies the current Url onto it.
            if (metadataTask == null)
                metadataTask = new ImageServiceMetadataTask(this.Url);
        }

        /// <summary>
        /// Gets the colormap of the ImageService in an arcgis colormap compliant color list
        /// </summary>
        /// <remarks>
        /// Returns RGBA colormap if service version is greather than or equal 10.1 and there exists a stretch rendering rule
        /// Returns RGB colormap if service version is greather than or equal 10.1 but has no stretch rendering rule
        /// Returns ArcGIS colormap if service version is less than 10.1
        /// </remarks>
        /// <param name="onCompleted">OnCompleted function</param>
        /// <param name="userToken">User token</param>
        public void GetColorMapAsync(Action<ColorMapResult, object> onCompleted, object userToken = null)
        {
            // The Url is copied on every call so the request follows the layer's current Url and
            // not the one the task was created with.
            metadataTask.Url = this.Url;
            metadataTask.GetColorMapAsync(onCompleted, userToken);
        }

        /// <summary>
        /// Gets the Histograms of the ImageService
        /// </summary>
        /// <param name="onCompleted">OnCompleted function</param>
        /// <param name="userToken">User token</param>
        public void GetHistogramsAsync(Action<HistogramsResult, object> onCompleted, object userToken = null)
        {
            // The Url is copied on every call so the request follows the layer's current Url.
            metadataTask.Url = this.Url;
            metadataTask.GetHistogramsAsync(onCompleted, userToken);
        }
        #endregion
    }
}
