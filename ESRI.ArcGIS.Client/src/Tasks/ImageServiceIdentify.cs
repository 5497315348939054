using System;
using System.Net;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Tasks.Utils;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Services;
using ESRI.ArcGIS.Client.Properties;
using System.Collections.ObjectModel;
namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Defines the parameters that will be used to identify a value from an ImageService layer from a specific location.
    /// </summary>
    public class ImageServiceIdentifyParameters
    {
        public ImageServiceIdentifyParameters() { 
            // NaN rather than 0 as the default, because 0 is itself a valid pixel coordinate.
            PixelX = PixelY = double.NaN; 
        }

        /// <summary>
        /// Gets or sets a value defining the point that will be used to identify the value at a given location.
        /// Only points are supported.
        /// </summary>
        public Geometry.Geometry Geometry { get; set; }

        /// <summary>
        /// Gets or sets the X pixel value to be used in doing a custom identify at a given pixel coordinate.
        /// Use as an alternative to using the Geometry property for doing a custom identify.
        /// </summary>
        public double PixelX { get; set; }

        /// <summary>
        /// Gets or sets the Y pixel value to be used in doing a custom identify at a given pixel coordinate.
        /// Use as an alternative to using the Geometry property for doing a custom identify.
        /// </summary>
        public double PixelY { get; set; }

        /// <summary>
        /// Gets or sets the MosaicRule to use for this ImageServiceIdentify operation.
        /// This provides a field, ascending, and operation property for the mosaic.  
        /// </summary>
        public MosaicRule MosaicRule { get; set; }

        /// <summary>
        /// Gets or sets the time extent used for temporal mosaics.
        /// </summary>
        public TimeExtent TimeExtent { get; set; }

        /// <summary>
        /// Default parameter that determines if the identify operation returns the geometry in the output or not.
        /// </summary>
        public bool ReturnGeometry { get; set; }

        /// <summary>
        /// Default parameter that determines whether or not to return the catalog items when doing temporal
        /// or wraparound mosaic queries.
        /// </summary>
        public bool ReturnCatalogItems { get; set; }

        /// <summary>
        /// Gets or sets a RenderingRule item that will be applied prior to identifying the results.
        /// </summary>
        public RenderingRule RenderingRule { get; set; }
    }

    /// <summary>
    /// Identify task that uses IdentifyParameters to return a collection of IdentifyResult objects from
    /// the map service specified by the Url parameter.
    /// </summary>
    /// <remarks>
    /// This task is used for ArcGIS MapService layers and MapServiceLayers.
    /// </remarks>
    public sealed class IdentifyTask : TaskBase
    {
        /// <summary>
        /// Backing field for LastResult. It holds whatever the most recent successful execute
        /// returned.
        /// </summary>
        List<IdentifyResult> lastResult;

        /// <summary>
        /// Gets the results from the last call to Execute() or the ExecuteCompleted event.
        /// </summary>
        public List<IdentifyResult> LastResult
        {
            get { return lastResult; }
            private set
            {
                // Every assignment raises PropertyChanged, even when the same list is assigned
                // again.
                lastResult = value;
                OnPropertyChanged("LastResult");
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public IdentifyTask() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Url">The URL of the identify task that will be used to return features.</param>
        public IdentifyTask(string Url) : base(Url) {}

        /// <summary>
        /// Perform an Identify task synchronously.
        /// </summary>
        /// <param name="identifyParameters">Collection of parameters to filter the results.</param>
        /// <returns>A collection of IdentifyResult objects, one for each identify meeting the filtering criteria.</returns>
        public List<IdentifyResult> Execute(IdentifyParameters identifyParameters)
        {
            // All checks run before any request is built, so bad input throws to the caller and is
            // never reported through a failure event.
            if (identifyParameters == null)
            {
                throw new ArgumentNullException("identifyParameters", Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            // Required because GetParameters calls MapExtent.ToString() for every request.
            if (identifyParameters.MapExtent == null)
            {
                throw new InvalidOperationException(Resources.IdentifyTask_MapExtentNull);
            }
            if (string.IsNullOrEmpty(Url))
            {
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            }

            // LastResult is assigned before returning, so its PropertyChanged fires on the calling
            // thread before Execute returns.
            LastResult = IdentifyResult.fromIdentifyResults(
                Request(Url + "/identify", GetParameters(identifyParameters), false));
            return LastResult;
        }

        /// <summary>
        /// Perform an Identify task asynchronously.
        /// </summary>
        /// <param name="identifyParameters">Parameters to do the identify.</param>
        public void ExecuteAsync(IdentifyParameters identifyParameters)
        {
            ExecuteAsync(identifyParameters, null);
        }

        /// <summary>
        /// Perform an Identify task asynchronously.
        /// </summary>
        /// <param name="identifyParameters">Parameters to do the identify.</param>
        /// <param name="userToken">User defined state.</param>
        public void ExecuteAsync(IdentifyParameters identifyParameters, object userToken)
        {
            if (identifyParameters == null)
            {
                throw new ArgumentNullException("identifyParameters", Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            if (identifyParameters.MapExtent == null)
            {
                throw new InvalidOperationException(Resources.IdentifyTask_MapExtentNull);
            }
            if (string.IsNullOrEmpty(Url))
            {
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            }

            // The same checks as Execute run synchronously here. The outcome arrives later through
            // request_Completed together with userToken.
            SubmitRequest(Url + "/identify", GetParameters(identifyParameters), request_Completed, userToken);
        }

        /// <summary>
        /// Transport errors are checked first, then service errors. LastResult changes only when a
        /// result is parsed, so a failure keeps the previous value.
        /// </summary>
        private void request_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
                return;
            }

            // When this reports an error, no result is parsed and ExecuteCompleted is not raised.
            if (CheckForServiceError(e, e.UserState)) return;

            var results = IdentifyResult.fromIdentifyResults(e.Result);
            LastResult = results;
            IdentifyEventArgs args = new IdentifyEventArgs(results, e.UserState);
            OnExecuteCompleted(args);
        }

        private Dictionary<string, string> GetParameters(IdentifyParameters identifyParameters)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            if (identifyParameters.Geometry != null)
            {
                // geometryType and geometry are both taken from the same, possibly normalized,
                // instance so they always describe one shape.
                Geometry.Geometry geometry = AutoNormalize ? Geometry.Geometry.NormalizeCentralMeridian(identifyParameters.Geometry) : identifyParameters.Geometry;
                parameters.Add("geometryType", ArcGISJsonWriter.ToEsriGeometryType(geometry));
                parameters.Add("geometry", ArcGISJsonWriter.GeometryToJson(geometry));
            }

            parameters.Add("returnGeometry", identifyParameters.ReturnGeometry ? "true" : "false");
            if (identifyParameters.SpatialReference != null)
            {
                // A bare WKID is sent only when it is positive and no vertical system is set
                // (VcsWKID < 1). Otherwise the full JSON is sent so the vertical part is kept. For
                // example, WKID 4326 with VcsWKID 0 gives "4326".
                parameters.Add("sr", identifyParameters.SpatialReference.WKID > 0 && identifyParameters.SpatialReference.VcsWKID < 1 ?
                    identifyParameters.SpatialReference.WKID.ToString() : identifyParameters.SpatialReference.ToJson());
            }
            // Written as "width,height,dpi", for example 800, 600 and 96 give "800,600,96".
            parameters.Add("imageDisplay", string.Format(
                "{0},{1},{2}", identifyParameters.Width, identifyParameters.Height, identifyParameters.DPI));
            StringBuilder sb = new StringBuilder();
            // Builds "option" or "option:id,id,...". For example, option X with ids 2 and 5 gives
            // "X:2,5". With no ids only the option is sent.
            sb.AppendFormat("{0}", identifyParameters.LayerOption);
            if (identifyParameters.LayerIds.Count > 0)
            {
                sb.AppendFormat(":{0}", identifyParameters.LayerIds[0]);
                for (int i = 1; i < identifyParameters.LayerIds.Count; i++)
                {
                    sb.AppendFormat(",{0}", identifyParameters.LayerIds[i]);
                }
            }
            parameters.Add("layers", sb.ToString());
            parameters.Add("tolerance", identifyParameters.Tolerance.ToString());
            parameters.Add("mapExtent", identifyParameters.MapExtent.ToString());
            if (identifyParameters.TimeExtent != null)
            {
                // Equal start and end send one instant in milliseconds since the epoch. Otherwise
                // "start,end" is sent.
                if (identifyParameters.TimeExtent.Start == identifyParameters.TimeExtent.End)
                {
                    parameters.Add("time", MapService.MillisecondsSinceEpoch(identifyParameters.TimeExtent.Start).ToString());
                }
                else
                {
                    parameters.Add("time", string.Format("{0},{1}",
                        MapService.MillisecondsSinceEpoch(identifyParameters.TimeExtent.Start), MapService.MillisecondsSinceEpoch(identifyParameters.TimeExtent.End)));
                }
            }
            // Zero or negative omits the parameter. Invariant culture keeps '.' as the decimal
            // separator whatever the thread culture.
            if (identifyParameters.MaxAllowableOffset > 0)
            {
                parameters.Add("maxAllowableOffset", identifyParameters.MaxAllowableOffset.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // With dynamic layers, definitions and time options are embedded in each layer entry,
            // so layerDefs and layerTimeOptions are not sent separately.
            if (identifyParameters.DynamicLayerInfos == null || identifyParameters.DynamicLayerInfos.Count == 0)
            {
                if (identifyParameters.LayerDefinitions != null)
                {
                    // Maps layer id to definition, for example {"1":"POP > 10"}. An empty
                    // collection still sends "{}".
                    string layerDefs = string.Empty; ;
                    layerDefs += "{";
                    IEnumerator<LayerDefinition> layerDefinitions = identifyParameters.LayerDefinitions.GetEnumerator();
                    if (layerDefinitions.MoveNext())
                    {
                        layerDefs += string.Format("\"{0}\":\"{1}\"", layerDefinitions.Current.LayerID, layerDefinitions.Current.Definition);
                        while (layerDefinitions.MoveNext())
                        {
                            layerDefs += string.Format(",\"{0}\":\"{1}\"", layerDefinitions.Current.LayerID, layerDefinitions.Current.Definition);
                        }
                    }
                    layerDefs += "}";
                    parameters.Add("layerDefs", layerDefs);
                }
                if (identifyParameters.TimeOptions != null)
                {
                    // The first property is started without a separator and later ones with one.
                    // This flag tracks which case applies.
                    bool first = true;
                    JsonWriter jw = new JsonWriter(new System.IO.StringWriter(new StringBuilder()));
                    jw.StartObject();
                    foreach (TimeOption option in identifyParameters.TimeOptions)
                    {
                        // One empty LayerId aborts the whole request before anything is sent.
                        if (string.IsNullOrEmpty(option.LayerId))
                        {
                            throw new ArgumentNullException("LayerTimeOptions", Resources.IdentifyTask_LayerTimeOptionsNull);
                        }
                        if (first)
                        {
                            jw.StartProperty(option.LayerId);
                            first = false;
                        }
                        else
                        {
                            jw.StartAppendProperty(option.LayerId);
                        }
                        jw.StartObject();
                        jw.WriteProperty("useTime", option.UseTime);
                        jw.AppendProperty("timeDataCumulative", option.TimeDataCumulative, true);
                        // timeOffset and its unit are written only when the offset is non-zero.
                        // The unit is sent with the "esriTimeUnits" prefix.
                        if (option.TimeOffset != 0)
                        {
                            jw.AppendProperty("timeOffset", option.TimeOffset, true);
                            jw.AppendProperty("timeOffsetUnits", string.Format("esriTimeUnits{0}", option.TimeOffsetUnit), true);
                        }
                        jw.EndObject();
                    }
                    jw.EndObject();
                    parameters.Add("layerTimeOptions", jw.ToString());
                }
            }
            else
            {
                JsonWriter jw = new JsonWriter(new System.IO.StringWriter(new StringBuilder()));
                jw.StartArray();
                foreach (DynamicLayerInfo info in identifyParameters.DynamicLayerInfos)
                {
                    jw.StartObject();
                    jw.WriteProperty("id", info.ID);
                    // Each dynamic layer must carry a source. A missing one throws before any
                    // request is sent.
                    if (info.Source == null)
                    {
                        throw new ArgumentException(Resources.IdentifyTask_LayerSourceNull, "IdentifyParameters.DynamicLayerInfos");
                    }
                    jw.StartAppendProperty("source");
                    jw.WriteJsonValue(info.Source.ToJson());
                    if (identifyParameters.LayerDefinitions != null)
                    {
                        // Only the first definition whose LayerID matches this layer's ID is used.
                        LayerDefinition layerDefinition = identifyParameters.LayerDefinitions.FirstOrDefault(x => x.LayerID == info.ID);
                        if (layerDefinition != null)
                        {
                            jw.AppendProperty("definitionExpression", layerDefinition.Definition, true);
                        }
                    }
                    if (identifyParameters.TimeOptions != null)
                    {
                        // TimeOption ids are strings, so the numeric ID is compared as text. Here
                        // timeOffset is written even when it is 0.
                        TimeOption option = identifyParameters.TimeOptions.FirstOrDefault(x => x.LayerId == info.ID.ToString());
                        if (option != null)
                        {
                            jw.StartAppendProperty("layerTimeOptions");
                            jw.StartObject();
                            jw.WriteProperty("useTime", option.UseTime);
                            jw.AppendProperty("timeDataCumulative", option.TimeDataCumulative, true);
                            jw.AppendProperty("timeOffset", option.TimeOffset, true);
                            jw.AppendProperty("timeOffsetUnits", string.Format("esriTimeUnits{0}", option.TimeOffsetUnit), true);
                            jw.EndObject();
                        }
                    }
                    jw.EndObject();
                }
                jw.EndArray();
                parameters.Add("dynamicLayers", jw.ToString());
            }

            // returnZ and returnM are sent only when true. When false the service default applies.
            if (identifyParameters.ReturnZ) { parameters.Add("returnZ", "true"); }
            if (identifyParameters.ReturnM) { parameters.Add("returnM", "true"); }
            if (!string.IsNullOrEmpty(identifyParameters.GdbVersion)) 
            { 
                // Sent only when non-empty, encoded through JsonWriter.EncodeString.
                parameters.Add("gdbVersion", JsonWriter.EncodeString(identifyParameters.GdbVersion)); 
            }

            return parameters;
        }

        #region Events
        /// <summary>
        /// Occurs when an Identify task has completed.
        /// </summary>
        public event EventHandler<IdentifyEventArgs> ExecuteCompleted;

        /// <summary>
        /// Raises the ExecuteCompleted event.
        /// </summary>
        /// <param name="args"></param>
        private void OnExecuteCompleted(IdentifyEventArgs args)
        {
            if (ExecuteCompleted != null)
            {
                ExecuteCompleted(this, args);
            }
        }
        #endregion
    }
}
