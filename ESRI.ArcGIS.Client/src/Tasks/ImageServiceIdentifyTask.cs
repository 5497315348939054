using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using ESRI.ArcGIS.Client.Properties;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Services;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Represents the ImageServiceIdentifyTask
    /// This object performs an identify operation on a image service, determining the value or values for a given location.
    /// </summary>
    /// The example below shows how to perform an identify operation against an ImageService.
    /// <example>
    /// <code title="Identify example" lang="C#">
    /// void MainPage_Loaded(object sender, RoutedEventArgs e)
    /// {
    ///     ESRI.ArcGIS.Client.Tasks.ImageServiceIdentifyTask identifyTask = 
    ///           new ImageServiceIdentifyTask(
    ///             "http://serverName/arcgis/rest/services/ServiceName/ImageServer"
    ///                                        );
    ///
    ///     Envelope extent = MyMap.Extent.Clone() as Envelope;
    ///     extent.Expand(0.8);
    /// 
    ///     Graphic g = new Graphic();
    ///     g.Geometry = MyMap.Extent.GetCenter();
    /// 
    ///     ImageServiceIdentifyParameters parameters = new ImageServiceIdentifyParameters();
    ///     parameters.Geometry = MyMap.Extent.GetCenter();
    ///     parameters.MosaicRule = new MosaicRule(MosaicRule.MosaicRuleMosaicMethod.None);
    ///     parameters.TimeExtent = MyMap.TimeExtent;
    /// 
    ///     identifyTask.ExecuteAsync(parameters);
    /// }
    /// </code>
    /// </example>
    public class ImageServiceIdentifyTask : TaskBase
    {
        /// <summary>
        /// Gets the results from the last asynchronous execution
        /// </summary>
        public ImageServiceIdentifyResult LastResult
        {
            // LastResult is overwritten by every completed call, sync or async, so with
            // overlapping requests it holds whichever finished last.
            get { return lastResult; }
            // Raising the change notification lets bindings on LastResult refresh when a new
            // result arrives.
            private set { lastResult = value; OnPropertyChanged("LastResult"); }
        }

        private ImageServiceIdentifyResult lastResult;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageServiceIdentifyTask "/> class.
        /// </summary>
        ///  
        public ImageServiceIdentifyTask()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageServiceIdentifyTask"/> class.
        /// </summary>
        /// <param name="Url">The relative or absolute URL to the service.</param>
        public ImageServiceIdentifyTask(string Url) 
            : base(Url)
        {
        }

        /// <summary>
        /// Performs an identify operation on an image service.
        /// </summary>
        /// <returns>
        /// A <see cref="ImageServiceIdentifyResult"/> object with properties containing an array of child
        /// image service LayerIDs, Catalog Items, Pixel Values and a properties subnode.
        /// </returns>
        /// <param name="parameters">The parameters.</param>
        /// <exception cref="System.ArgumentNullException">Input parameter cannot be null</exception>
        /// <exception cref="System.InvalidOperationException">Url is not set on this object</exception>
        /// <exception cref="T:System.Net.WebException">A <see cref="T:System.Net.WebException"/> will be thrown
        /// if the send or receive fails.
        /// </exception>
        /// <exception cref="T:System.Security.SecurityException">A <see cref="T:System.Security.SecurityException"/>
        /// will be thrown if cross domain access is denied.
        /// </exception>
        /// <exception cref="T:System.UriFormatException">A <see cref="T:System.UriFormatException"/> will be
        /// thrown if an improper Url is specified.
        /// </exception>
        public ImageServiceIdentifyResult Execute(ImageServiceIdentifyParameters parameters)
        {
            // Both checks run before any request is built, so a bad call fails at once instead of
            // raising TaskFailed later.
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters", Resources.Generic_RequiredParameterIsNullOrEmpty);
            }

            if (String.IsNullOrEmpty(Url))
            {
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            }
            // This synchronous path throws on network or service errors instead of raising
            // TaskFailed, and it never raises ExecuteCompleted.
            LastResult = ImageServiceIdentifyResult.deserializedJson(Request(Url + "/identify",GetParameters(parameters), false));
            return LastResult;
        }

        /// <summary>
        /// Performs an identify operation asynchronously on an image service.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <param name="userToken">An optional user-defined token to make unique asynchronous request.</param>
        /// <exception cref="System.ArgumentNullException">Input parameter cannot be null</exception>
        /// <exception cref="T:System.InvalidOperationException">Url is not set on this object</exception>
        /// <exception cref="T:System.Net.WebException"/>.
        public void ExecuteAsync(ImageServiceIdentifyParameters parameters, object userToken = null)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters", Resources.Generic_RequiredParameterIsNullOrEmpty);
            }

            if (String.IsNullOrEmpty(Url))
            {
                throw new InvalidOperationException(Resources.Generic_UrlNotSet);
            }

            // The user token travels with the request and comes back as e.UserState, which lets
            // callers match each result to its call.
            SubmitRequest(Url + "/identify", GetParameters(parameters), request_Completed, userToken);
        }

        /// <summary>
        /// Handle the parsing of the input parameters.
        /// </summary>
        /// <param name="identify">The task parameters.</param>
        /// <returns>Returns an object with all the input parameters properly parsed.</returns>
        private Dictionary<string, string> GetParameters(ImageServiceIdentifyParameters identify)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            // With no geometry the geometry and geometryType keys are both left out, and the
            // server applies its own default.
            if (identify.Geometry != null)
            {
                // When AutoNormalize is on, geometry that crosses the central meridian is
                // normalized before it is sent.
                Geometry.Geometry geometry = AutoNormalize ? Geometry.Geometry.NormalizeCentralMeridian(identify.Geometry) : identify.Geometry; 

                dict.Add("geometryType", ArcGISJsonWriter.ToEsriGeometryType(geometry));
                dict.Add("geometry", ArcGISJsonWriter.GeometryToJson(geometry));
            }

            // Both pixel sizes must be numbers greater than zero; NaN, zero or a negative value in
            // either one drops pixelSize entirely.
            if (!Double.IsNaN(identify.PixelX) && !Double.IsNaN(identify.PixelY) && 
                identify.PixelX > 0 && identify.PixelY > 0)
            {
                // Invariant culture keeps the decimal point fixed, so 1.5 and 2 become "1.5,2" and
                // never "1,5,2" under a comma-decimal culture.
                dict.Add("pixelSize",
                    string.Format(CultureInfo.InvariantCulture, "{0},{1}", identify.PixelX, identify.PixelY)
                    );
            }

            if (identify.MosaicRule != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(MosaicRule));
                    ser.WriteObject(ms, identify.MosaicRule);
                    // The stream has to be rewound after writing, or the reader would start at the
                    // end and read an empty string.
                    ms.Position = 0;
                    StreamReader sr = new StreamReader(ms);
                    dict.Add("mosaicRule", sr.ReadToEnd());
                    sr.Dispose();
                }
            }

            if (identify.TimeExtent != null)
            {
                // A time instant is sent as one millisecond value, and a range is sent as
                // "start,end", for example "1000,2000".
                if (identify.TimeExtent.Start == identify.TimeExtent.End)
                {
                    dict.Add("time", MapService.MillisecondsSinceEpoch(identify.TimeExtent.Start).ToString());
                }
                else
                {
                    dict.Add("time",
                        string.Format("{0},{1}", MapService.MillisecondsSinceEpoch(identify.TimeExtent.Start),
                        MapService.MillisecondsSinceEpoch(identify.TimeExtent.End)));
                }
            }

            // The server expects lower-case JSON booleans, so "True" is turned into "true".
            dict.Add("returnGeometry", identify.ReturnGeometry.ToString().ToLower());
            dict.Add("returnCatalogItems", identify.ReturnCatalogItems.ToString().ToLower());

            if (identify.RenderingRule != null)
            {
                dict.Add("renderingRule", identify.RenderingRule.ToJson());
            }
            
            return dict;
        }

        private void request_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            // A transport error goes to TaskFailed and stops here, before LastResult is touched.
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
                return;
            }
            // CheckForServiceError handles an error returned in the response body and tells us to
            // stop before the result is parsed.
            if (CheckForServiceError(e, e.UserState))
            {
                return;
            }

            LastResult = ImageServiceIdentifyResult.deserializedJson(e.Result);
            ImageServiceIdentifyEventArgs args = new ImageServiceIdentifyEventArgs(LastResult, e.UserState);

            OnExecuteCompleted(args);
        }

        /// <summary>
        /// Event raised when an identify operation completes successfully
        /// </summary>
        public event EventHandler<ImageServiceIdentifyEventArgs> ExecuteCompleted;

        private void OnExecuteCompleted(ImageServiceIdentifyEventArgs args)
        {
            // Handlers are optional; with none attached the result is stored in LastResult and
            // nothing is raised.
            if (ExecuteCompleted != null)
                ExecuteCompleted(this, args);
        }
    }
}
