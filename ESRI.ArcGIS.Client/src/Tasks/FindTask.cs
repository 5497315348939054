using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Find Task used to perform searches on a map service by searching the content of one or more layers between searchFields for a searchText.
    /// </summary>
    public sealed class FindTask : TaskBase
    {
        List<FindResult> lastResult = null;

        #region Properties

        /// <summary>
        /// Contains the last results found by this task.
        /// </summary>
        /// <seealso cref="ExecuteAsync(FindParameters)"/>
        /// <seealso cref="ExecuteAsync(FindParameters, Object)"/>
        public List<FindResult> LastResult
        {
            get { return lastResult; }
            // The setter is private so that only completed searches replace the stored results.
            // Every assignment raises PropertyChanged, even when the same list is set again.
            private set
            {
                lastResult = value;
                OnPropertyChanged("LastResult");
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Default Constructor.
        /// </summary>
        public FindTask()
        {
        }

        /// <summary>
        /// Constructor taking url.
        /// </summary>
        /// <param name="Url">URL to the ArcGIS Server REST resource that represents a find task, for example, "http://&lt;host&gt;:&lt;port&gt;/&lt;site&gt;/rest/services/Geodata/MapServer/Find".</param>
        public FindTask(string Url) : base(Url)
        {
        }
        #endregion

        #region Methods

        /// <summary>
        /// Runs a query against the layers of a map service and gets back resulting features and attributes. Note this is a synchronous method thus the UI will block until it returns. This method throws an exception if anything goes wrong.
        /// </summary>
        /// <param name="findParameters"><see cref="FindParameters"/> controlling what layers to be searched, search text, returning of feature geometry, and much more.</param>
        /// <returns>List&lt;<see cref="FindResult"/>&gt; containing results found.</returns>
        /// <exception cref="System.InvalidOperationException">Exception thrown when <see cref="TaskBase.Url"/> is an empty string or null.</exception>
        public List<FindResult> Execute(FindParameters findParameters)
        {
            if (string.IsNullOrEmpty(Url))
            {
                throw new InvalidOperationException(Properties.Resources.Generic_UrlNotSet);
            }

            // The blocking path checks neither for null parameters nor for missing layers. A null
            // findParameters fails inside GetParameters rather than with ArgumentNullException.
            List<FindResult> queryResults = FindResult.fromFindResults(Request(Url + "/find", GetParameters(findParameters), false));
            LastResult = queryResults;
            return LastResult;
        }

        /// <summary>
        /// Asynchronously runs a query against the layers of a map service and gets back resulting features and attributes. This method does not throw an exception if something goes wrong, but instead invokes the <see cref="ExecuteCompleted"/> event for event handling.
        /// </summary>
        /// <param name="findParameters"><see cref="FindParameters"/> controlling what layers to be searched, search text, returning of feature geometry, and much more.</param>
        /// <seealso cref="ExecuteCompleted"/>
        /// <exception cref="System.ArgumentNullException">Exception thrown when <paramref name="findParameters"/> is set to null.</exception>
        /// <exception cref="System.InvalidOperationException">Exception thrown when <see cref="TaskBase.Url"/> is an empty string or null; or no layer ids were found.</exception>
        public void ExecuteAsync(FindParameters findParameters)
        {
            ExecuteAsync(findParameters, null);
        }

        /// <summary>
        /// Asynchronously runs a query against the layers of a map service and gets back resulting features and attributes. This method does not throw an exception if something goes wrong, but instead invokes the <see cref="ExecuteCompleted"/> event for event handling.
        /// </summary>
        /// <param name="findParameters"><see cref="FindParameters"/> controlling what layers to be searched, search text, returning of feature geometry, and much more.</param>
        /// <param name="userToken">Object that is passed back in the <see cref="ExecuteCompleted"/> event.</param>
        /// <seealso cref="ExecuteCompleted"/>
        /// <exception cref="System.ArgumentNullException">Exception thrown when <paramref name="findParameters"/> is set to null.</exception>
        /// <exception cref="System.InvalidOperationException">Exception thrown when <see cref="TaskBase.Url"/> is an empty string or null; or no layer ids were found.</exception>
        public void ExecuteAsync(FindParameters findParameters, object userToken)
        {
            if (findParameters == null)
            {
                throw new ArgumentNullException("findParameters", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }

            // The background path requires at least one layer ID or one dynamic layer. The
            // blocking Execute makes no such check and sends the request without them.
            if (findParameters.LayerIds.Count == 0 && (findParameters.DynamicLayerInfos == null || findParameters.DynamicLayerInfos.Count == 0))
            {
                throw new System.InvalidOperationException(Properties.Resources.FindTask_MissingLayerIDs);
            }

            if (string.IsNullOrEmpty(Url))
            {
                throw new InvalidOperationException(Properties.Resources.Generic_UrlNotSet);
            }

            SubmitRequest(Url + "/find", GetParameters(findParameters), new EventHandler<WebRequest.RequestEventArgs>(request_Completed), userToken);
        }
        
        private void request_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            if (e.Error != null)
            {
                // The failure path leaves LastResult unchanged, so it still holds the previous
                // search.
                OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
                return;
            }

            // A reply can arrive without a transport error and still carry a service error. When
            // it does, CheckForServiceError handles it and no results are parsed.
            if (CheckForServiceError(e, e.UserState))
            {
                return;
            }

            // LastResult is set before ExecuteCompleted is raised, so handlers reading LastResult
            // see the new results.
            List<FindResult> queryResults = FindResult.fromFindResults(e.Result);
            LastResult = queryResults;
            FindEventArgs args = new FindEventArgs(queryResults, e.UserState);

            OnExecuteCompleted(args);
        }

        /// <summary>
        /// Adds the properties of FindParameters into a Dictionary of parameters for creating the url.
        /// </summary>
        /// <param name="findParameters">The parameters to drill down from.</param>
        /// <returns>A populated Dictionary of request parameters.</returns>
        Dictionary<string, string> GetParameters(FindParameters findParameters)
        {
            var dict = new Dictionary<string, string>
                {
                    { "searchText", findParameters.SearchText },
                    { "contains", findParameters.Contains.ToString().ToLower() },
                    { "returnGeometry", findParameters.ReturnGeometry.ToString().ToLower() },
                };

            if (findParameters.SpatialReference != null)
            {
                // A plain WKID is sent only when it is positive and there is no vertical WKID;
                // otherwise the full JSON is sent so the vertical system is kept. Example: WKID
                // 4326 with VcsWKID 0 gives "4326"; WKID 4326 with VcsWKID 5703 gives the JSON.
                dict.Add("sr", findParameters.SpatialReference.WKID > 0 && findParameters.SpatialReference.VcsWKID < 1 ? findParameters.SpatialReference.WKID.ToString() : findParameters.SpatialReference.ToJson());
            }

            if (findParameters.SearchFields.Count > 0)
            {
                // Fields are joined with commas and no spaces. Example: NAME and STATE give
                // "NAME,STATE".
                StringBuilder searchFields = new StringBuilder(findParameters.SearchFields[0]);
                for (int i = 1; i < findParameters.SearchFields.Count; i++)
                {
                    searchFields.AppendFormat(",{0}", findParameters.SearchFields[i]);
                }
                dict.Add("searchFields", searchFields.ToString());
            }

            if (findParameters.LayerIds.Count > 0) 
            {
                // Layer IDs are joined the same way. Example: 0, 2 and 5 give "0,2,5".
                StringBuilder searchLayers = new StringBuilder(findParameters.LayerIds[0].ToString());
                for (int i = 1; i < findParameters.LayerIds.Count; i++)
                {
                    searchLayers.AppendFormat(",{0}", findParameters.LayerIds[i]);
                }
                dict.Add("layers", searchLayers.ToString());
            }

            // Definitions are written as a JSON object keyed by layer ID. Example: layer 2 with
            // definition POP > 10 gives {"2":"POP > 10"}. The definition text is inserted without
            // escaping. An empty collection adds no layerDefs entry.
            if (findParameters.LayerDefinitions != null)
            {
                var enumerator = findParameters.LayerDefinitions.GetEnumerator();
                if (enumerator.MoveNext())
                {
                    String layerDefs = "{";
                    // The first entry is written outside the loop so the commas go only between
                    // entries.
                    layerDefs += String.Format("\"{0}\":\"{1}\"", enumerator.Current.LayerID, enumerator.Current.Definition);
                    while (enumerator.MoveNext())
                    {
                        layerDefs += String.Format(",\"{0}\":\"{1}\"", enumerator.Current.LayerID, enumerator.Current.Definition);
                    }
                    layerDefs += "}";

                    dict.Add("layerDefs", layerDefs);
                }
            }

            // A zero or negative offset leaves the parameter out, so the server applies no
            // generalization.
            if (findParameters.MaxAllowableOffset > 0)
            {
                // The invariant culture keeps the decimal point as "." in every culture. Example:
                // 0.5 stays "0.5" rather than "0,5".
                dict.Add("maxAllowableOffset", findParameters.MaxAllowableOffset.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // ReturnZ and ReturnM are sent only when true; false is never sent and is left to the
            // server.
            if (findParameters.ReturnZ)
            {
                dict.Add("returnZ", "true");
            }

            if (findParameters.ReturnM)
            {
                dict.Add("returnM", "true");
            }

            if (!string.IsNullOrEmpty(findParameters.GdbVersion))
            {
                dict.Add("gdbVersion", JsonWriter.EncodeString(findParameters.GdbVersion));
            }

            if (findParameters.DynamicLayerInfos != null && findParameters.DynamicLayerInfos.Count > 0)
            {
                StringBuilder dynamicLayersJson = new StringBuilder();
                // The JSON writer fills dynamicLayersJson through the StringWriter. The text is
                // read before the writers are disposed.
                using (var stringWriter = new System.IO.StringWriter(dynamicLayersJson))
                using (var jsonWriter = new JsonWriter(stringWriter))
                {
                    jsonWriter.StartArray();
                    foreach (var info in findParameters.DynamicLayerInfos)
                    {
                        jsonWriter.StartObject();
                        jsonWriter.WriteProperty("id", info.ID);
                        // A dynamic layer without a source stops the whole parameter build. This
                        // throws even in the asynchronous path, before any request is sent.
                        if (info.Source == null) throw new ArgumentNullException("DynamicLayerInfo.Source", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
                        jsonWriter.StartAppendProperty("source");
                        jsonWriter.WriteJsonValue(info.Source.ToJson());
                        if (findParameters.LayerDefinitions != null)
                        {
                            // A layer definition is matched to a dynamic layer by ID; when several
                            // share that ID, only the first is used.
                            var layerDef = System.Linq.Enumerable.FirstOrDefault(findParameters.LayerDefinitions, x => x.LayerID == info.ID);
                            if (layerDef != null)
                            {
                                jsonWriter.AppendProperty("definitionExpression", layerDef.Definition, true);
                            }
                        }
                        jsonWriter.EndObject();
                    }

                    jsonWriter.EndArray();
                    dict.Add("dynamicLayers", dynamicLayersJson.ToString());
                }
            }

            return dict;
        }
        #endregion

        #region Events
        /// <summary>
        /// Event raised when a find is completed.
        /// </summary>
        /// <seealso cref="ExecuteAsync(FindParameters)"/>
        /// <seealso cref="ExecuteAsync(FindParameters, Object)"/>
        public event EventHandler<FindEventArgs> ExecuteCompleted;

        /// <summary>
        /// The handler may be null when no one has subscribed, so it is checked before the event is
        /// raised.
        /// </summary>
        void OnExecuteCompleted(FindEventArgs args)
        {
            if (ExecuteCompleted != null)
            {
                ExecuteCompleted(this, args);
            }
        }
        #endregion
    }
}
