using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ESRI.ArcGIS.Client.Services;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// QueryTask is used to execute queries against the layers with the
    /// Map service.
    /// </summary>
    /// <example>
    /// Perform query operation against a layer.
    /// <code>
    /// using System;
    /// using System.Windows.Controls;
    /// using System.Collections.Generic;
    /// using ESRI.ArcGIS.Client;
    /// using ESRI.ArcGIS.Client.Tasks;
    /// 
    /// namespace QueryOperation
    /// {
    ///     public partial class QueryExample : UserControl
    ///     {
    ///         public QueryExample()
    ///         {
    ///             InitializeComponent();
    /// 
    ///             var queryTask = new QueryTask("http://server/ArcGIS/rest/services/Specialty/ESRI_StateCityHighway_USA/MapServer/3");
    ///             var query = new Query();
    /// 
    ///             query.Where = "STATE_NAME = 'California'";
    ///             query.ReturnGeometry = true;
    /// 
    ///             queryTask.ExecuteCompleted += QueryCompletedHandler;
    ///             queryTask.ExecuteAsync(query);
    ///          }
    ///      }
    /// }
    /// </code>
    /// </example>
    /// <seealso cref="Tasks.Query">Query Class</seealso>
    /// <seealso cref="Tasks.FeatureSet">FeatureSet Class</seealso>
    /// <seealso cref="Tasks.QueryEventArgs">QueryEventArgs Class</seealso>
    /// <seealso cref="Tasks.QueryCountEventArgs">QueryCountEventArgs Class</seealso>
    /// <seealso cref="Tasks.TaskBase">TaskBase class</seealso>
    public sealed class QueryTask : TaskBase
    {
        /// <summary>
        /// Gets the result FeatureSet of the last-executed relationship query task.
        /// </summary>
        /// <value>The result feature set of the last-executed relationship query task.</value>
        public RelationshipResult LastRelationshipResult { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ESRI.ArcGIS.Client.Tasks.QueryTask"/> class
        /// using the specified URL.
        /// </summary>
        /// <param name="Url">The URL for the URL query task.</param>
        public QueryTask(string Url) : base(Url) { }
        /// <summary>
        /// Initializes a new instance of the <see cref="ESRI.ArcGIS.Client.Tasks.QueryTask"/>.
        /// class.
        /// </summary>
        public QueryTask() { }

        /// <summary>
        /// Executes a query operation and blocks until the result from the
        /// server is returned.
        /// </summary>
        /// <param name="query">The query object that defines the query
        /// parameters.</param>
        /// <returns>FeatureSet containing the features returned from the
        /// server.</returns>
        ///<exception cref="System.ArgumentNullException">
        ///<paramref name="query"/> is null.
        ///</exception>
        ///<exception cref="System.InvalidOperationException">
        ///URL property is empty.
        ///</exception>
        public FeatureSet Execute(Query query)
        {
            if (query == null)
                throw new System.ArgumentNullException("query", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);

            if (string.IsNullOrEmpty(Url))
                throw new System.InvalidOperationException(Properties.Resources.Generic_UrlNotSet);

            // countOnly is false here, so returnCountOnly is not sent and the response parses as a
            // full FeatureSet.
            string response = Request(Url + "/query", GetParameters(query, false), false);
            LastResult = FeatureSet.FromJson(response);

            return LastResult;
        }

        /// <summary>
        /// Executes the query task.
        /// </summary>
        /// <param name="query">The query parameters to execute the query with.</param>
        /// <returns>The number of features that match the query.</returns>
        public int ExecuteCount(Query query)
        {
            if (query == null)
                throw new System.ArgumentNullException("query", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);

            if (string.IsNullOrEmpty(Url))
                throw new System.InvalidOperationException(Properties.Resources.Generic_UrlNotSet);

            // Same parameters as Execute plus returnCountOnly=true, so the server replies with a
            // count object rather than features.
            string response = Request(Url + "/query", GetParameters(query, true), false);
            var serializer = new JavaScriptSerializer();
            // If the response is not a JSON object the cast gives null and the ContainsKey call
            // below throws.
            var jsonResult = serializer.DeserializeObject(response) as IDictionary<string, object>;

           // -1 means the response had no integer "count"; it is not a valid count of zero.
           if (jsonResult.ContainsKey("count") && jsonResult["count"] is int)
           {
               return (int)jsonResult["count"];
           }
           return -1;
        }

        /// <summary>
        /// Executes the query task asynchronously.
        /// </summary>
        /// <param name="query">The query parameters to execute the query with.</param>
        /// <param name="userToken"></param>
        ///<exception cref="System.ArgumentNullException">
        ///<paramref name="query"/> is null.
        ///</exception>
        ///<exception cref="System.InvalidOperationException">
        ///URL property is empty.
        ///</exception>
        public void ExecuteCountAsync(Query query, object userToken = null)
        {
            if (query == null)
                throw new System.ArgumentNullException("query", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);

            if (string.IsNullOrEmpty(Url))
                throw new System.InvalidOperationException(Properties.Resources.Generic_UrlNotSet);

            // The count completes through request_CountCompleted and raises ExecuteCountCompleted,
            // not ExecuteCompleted.
            SubmitRequest(Url + "/query", GetParameters(query, true), request_CountCompleted, userToken);
        }

        /// <summary>
        /// Executes a query operation asynchronously. OnCompleted event is
        /// fired when request is completed.
        /// </summary>
        /// <remarks>
        /// Control returns immediately, client code should listen for
        /// <see cref="ExecuteCompleted"/> event to be fired.
        /// </remarks>
        /// <param name="query">The query.</param>
        ///<exception cref="System.ArgumentNullException">
        ///<paramref name="query"/> is null.
        ///</exception>
        ///<exception cref="System.InvalidOperationException">
        ///URL property is empty.
        ///</exception>
        public void ExecuteAsync(Query query)
        {
            ExecuteAsync(query, null);
        }
        
        /// <summary>
        /// Performs a query task in the background.
        /// </summary>
        /// <param name="query">A query object defining the query operation to perform.</param>
        /// <param name="userToken">A user-defined object that is passed to the method
        /// invoked when the asynchronous operation completes.</param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="query"/> is null.
        /// </exception>
        /// <exception cref="System.InvalidOperationException">
        /// URL property is empty.
        /// </exception>
         public void ExecuteAsync(Query query, object userToken)
        {
            if (query == null)
                throw new System.ArgumentNullException("query", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);

            if (string.IsNullOrEmpty(Url))
                throw new System.InvalidOperationException(Properties.Resources.Generic_UrlNotSet);

            SubmitRequest(Url + "/query", GetParameters(query, false), request_Completed, userToken);
        }

        /// <summary>
        /// Event handler to request completed, parses (Tasks.FeatureSet) and invokes Execute Completed event.
        /// </summary>
        /// <param name="sender">The object that triggered the event.</param>
        /// <param name="e">The <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/> </param>
        private void request_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            // Transport errors are reported as given; only parse failures below are wrapped in
            // QueryTask_Error.
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
                return;
            }

            // A service error JSON body is reported by CheckForServiceError, which ends the
            // handling so it is not parsed as features.
            if (CheckForServiceError(e, e.UserState)) return;

            try
            {
                // Parsing may finish later in the callback; LastResult is set only there, so it
                // still holds the previous result until then.
                FeatureSet.FromJsonAsync(e.Result,
                    delegate(FeatureSet fs, Exception ex)
                    {
                        if (ex == null)
                        {
                            LastResult = fs;
                            QueryEventArgs args = new QueryEventArgs(fs, e.UserState);
                            OnExecuteCompleted(args);
                        }
                        else
                        {
                            // A failed parse clears LastResult so it never holds the previous
                            // query's features after this one fails.
                            LastResult = null;
                            Exception execEx = new Exception(Properties.Resources.QueryTask_Error, ex);
                            OnTaskFailed(new TaskFailedEventArgs(execEx, e.UserState));
                        }
                    });
            }
            catch (Exception ex)
            {
                // This catches exceptions thrown when the parse is started; failures reported to
                // the callback are handled above.
                LastResult = null;
                Exception execEx = new Exception(Properties.Resources.QueryTask_Error, ex);
                OnTaskFailed(new TaskFailedEventArgs(execEx, e.UserState));
            }
        }
        /// <summary>
        /// Event handler to count request completed, parses (Tasks.FeatureSet) and invokes ExecuteCount Completed event.
        /// </summary>
        /// <param name="sender">The object that triggered the event.</param>
        /// <param name="e">The <see cref="ESRI.ArcGIS.Client.Tasks.FeatureSet"/> </param>
        private void request_CountCompleted(object sender, WebRequest.RequestEventArgs e)
        {
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
                return;
            }

            if (CheckForServiceError(e, e.UserState)) return;

            // Stays -1 when the JSON parses but lacks an integer "count", and that -1 is still
            // delivered as a completed result.
            int count = -1;
            try
            {
                var serializer = new JavaScriptSerializer();
                var jsonResult = serializer.DeserializeObject(e.Result) as IDictionary<string, object>;

                if (jsonResult.ContainsKey("count") && jsonResult["count"] is int)
                {
                    count = (int)jsonResult["count"];
                }

            }
            catch (Exception ex)
            {
                // LastResult is cleared here even though a count query never sets it.
                LastResult = null;
                Exception execEx = new Exception(Properties.Resources.QueryTask_Error, ex);
                OnTaskFailed(new TaskFailedEventArgs(execEx, e.UserState));
                return;
            }

            QueryCountEventArgs args = new QueryCountEventArgs(count, e.UserState);
            OnExecuteCountCompleted(args);
        } 

        /// <summary>
        /// Convert QueryTask parameters to keys and values
        /// </summary>
        /// <param name="query">QueryTask parameter <see cref="ESRI.ArcGIS.Client.Tasks.Query"/> </param>
        /// <param name="countOnly">True if ExecuteCount, false if Execute</param>
        /// <returns>Dictionary of keys and values of the query parameters</returns>
        private Dictionary<string, string> GetParameters(Query query, bool countOnly)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // bool.ToString gives "True"/"False"; lower-casing yields the "true"/"false" form the
            // request sends.
            dic.Add("returnGeometry", query.ReturnGeometry.ToString().ToLower());

            if (query.Geometry != null)
            {
                // With AutoNormalize the geometry is normalized around the central meridian before
                // being sent; the original query geometry stays unchanged.
                Geometry.Geometry resultGeom = AutoNormalize?
                    Geometry.Geometry.NormalizeCentralMeridian(query.Geometry) :
                    query.Geometry;

                // geometry type
                dic.Add("geometryType", Tasks.Utils.JSON.ArcGISJsonWriter.ToEsriGeometryType(resultGeom));
                // geometry
                dic.Add("geometry", Tasks.Utils.JSON.ArcGISJsonWriter.GeometryToJson(resultGeom));
                // in SR
                if (query.Geometry.SpatialReference != null)
                {
                    // A plain WKID is sent alone only when there is no vertical WKID; otherwise
                    // the full JSON reference carries both.
                    dic.Add("inSR", query.Geometry.SpatialReference.WKID > 0 && query.Geometry.SpatialReference.VcsWKID < 1
                        ? query.Geometry.SpatialReference.WKID.ToString()
                        : query.Geometry.SpatialReference.ToJson());
                }
            }
            if (query.ObjectIDs != null && query.ObjectIDs.Length > 0)
            {
                // objectIds
                StringBuilder buf = new StringBuilder();
                foreach (int val in query.ObjectIDs)
                {
                    if (buf.Length > 0)
                        buf.Append(",");
                    // Invariant culture keeps the IDs free of culture-specific formatting.
                    buf.AppendFormat(CultureInfo.InvariantCulture, "{0}", val);
                }
                dic.Add("objectIds", buf.ToString());
            }

            dic.Add("spatialRel", query.SpatialRelationship.ToString());
            // relationParam is sent only for the relation type, which needs the extra parameter.
            if (query.SpatialRelationship.ToString() == "esriSpatialRelRelation")
            {
                dic.Add("relationParam", query.RelationParameter);
            }

            // Where is also passed into the dynamic layer entry below when Source is set.
            if (!string.IsNullOrEmpty(query.Where))
            {
                dic.Add("where", query.Where);
            }
            if (!string.IsNullOrEmpty(query.Text))
            {
                dic.Add("text", query.Text);
            }

            if (query.OutSpatialReference != null)
            {
                dic.Add("outSR", query.OutSpatialReference.WKID > 0 && query.OutSpatialReference.VcsWKID < 1
                        ? query.OutSpatialReference.WKID.ToString()
                        : query.OutSpatialReference.ToJson());
            }
            if (query.ReturnIdsOnly)
            {
                dic.Add("returnIdsOnly", "true");
            }
            if (query.TimeExtent != null)
            {
                // Equal start and end send one instant; otherwise "start,end", both in
                // milliseconds since the epoch, for example "1000,2000".
                if (query.TimeExtent.Start == query.TimeExtent.End)
                {
                    dic.Add("time", MapService.MillisecondsSinceEpoch(query.TimeExtent.Start).ToString());
                }
                else
                {
                    dic.Add("time", string.Format("{0},{1}",
                        MapService.MillisecondsSinceEpoch(query.TimeExtent.Start),
                        MapService.MillisecondsSinceEpoch(query.TimeExtent.End)));
                }
            }

            if (query.MaxAllowableOffset > 0)
            {
                // Invariant culture keeps "0.5" from becoming "0,5" in cultures that use a comma
                // decimal separator.
                dic.Add("maxAllowableOffset", query.MaxAllowableOffset.ToString(CultureInfo.InvariantCulture));
            }

            if (query.OutFields != null && query.OutFields.Count > 0)
            {
                // This relies on the OutFields collection's own ToString to produce the field
                // list.
                dic.Add("outFields", string.Format("{0}", query.OutFields));
            }

            if (countOnly)
            {
                dic.Add("returnCountOnly", "true");
            }

            if (query.Source != null)
            {
                var layerStringBuilder = new StringBuilder();
                using (StringWriter sw = new StringWriter(layerStringBuilder))
                using (JsonWriter writer = new JsonWriter(sw))
                {
                    // Source makes the query run against a dynamic layer, described here as JSON
                    // entry 0 with the same Where and TimeOption.
                    MapService.BuildDynamicLayerEntry(writer, 0, query.Source, null, query.Where, query.TimeOption);
                    dic.Add("layer", layerStringBuilder.ToString());
                }
            }

            if (!string.IsNullOrEmpty(query.GdbVersion))
            {
                // The version name is JSON-encoded, so it is sent quoted and escaped rather than
                // raw.
                dic.Add("gdbVersion", JsonWriter.EncodeString(query.GdbVersion));
            }

            if (query.ReturnZ)
            {
                dic.Add("returnZ", "true");
            }
            if (query.ReturnM)
            {
                dic.Add("returnM", "true");
            }

            // OrderByFields and OutStatistics are read without null checks, so both collections
            // must be non-null.
            if (query.OrderByFields.Count > 0)
            {
                var order = new List<string>();
                foreach (var o in query.OrderByFields)
                {
                    order.Add(o.ToString());
                }
                dic.Add("orderByFields", order.Join(','));
            }

            if (query.OutStatistics.Count > 0)
            {
                var stat = new StringBuilder();
                var statWriter = new StringWriter(stat);
                using (JsonWriter writer = new JsonWriter(statWriter))
                {
                    writer.WriteJsonArrayValue(query.OutStatistics.Select(a => a.ToJson()));
                    dic.Add("outStatistics", stat.ToString());
                }

                // Group-by fields are sent only together with outStatistics; on their own they are
                // dropped.
                if (query.GroupByFieldsForStatistics.Count > 0)
                {
                    dic.Add("groupByFieldsForStatistics", query.GroupByFieldsForStatistics.ToList().Join(','));
                }
            }

            return dic;
        }

        ///<summary>
        /// Returns the URI for use in opening a new browser window.
        ///</summary>
        ///<param name="query">Query Object that has the query to be executed</param>
        ///<returns>The URI that was created </returns>
        public System.Uri GetRequestUri(Query query)
        {
            // This builds the same request Execute sends, including any normalization, but nothing
            // is sent.
            return GetRequestUri(Url + "/query", GetParameters(query, false));
        }

        /// <summary>
        /// Execute Relationship Query
        /// </summary>
        /// <param name="parameter">Query Relationship Objects that has the query to be executed</param>
        public RelationshipResult ExecuteRelationshipQuery(RelationshipParameter parameter)
        {
            if (parameter == null)
                throw new System.ArgumentNullException("parameter", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);

            if (string.IsNullOrEmpty(Url))
                throw new System.InvalidOperationException(Properties.Resources.Generic_UrlNotSet);

            string response = Request(Url + "/queryRelatedRecords", GetParameters(parameter), false);
            // LastRelationshipResult is overwritten only after a successful parse; a throwing
            // parse leaves the previous value.
            LastRelationshipResult = RelationshipResult.deserializeJSON(response);

            return LastRelationshipResult;
        }

        public void ExecuteRelationshipQueryAsync(RelationshipParameter parameter, object userToken = null)
        {
            if (parameter == null)
                throw new System.ArgumentNullException("parameter", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);

            if (string.IsNullOrEmpty(Url))
                throw new System.InvalidOperationException(Properties.Resources.Generic_UrlNotSet);

            SubmitRequest(Url + "/queryRelatedRecords", GetParameters(parameter), relationship_RequestCompleted, userToken);
        }

        /// <summary>
        /// Convert QueryTask parameters to keys and values
        /// </summary>
        /// <param name="query">QueryTask parameter <see cref="ESRI.ArcGIS.Client.Tasks.Query"/> </param>
        /// <returns>Dictionary of keys and values of the query parameters</returns>
        private Dictionary<string, string> GetParameters(RelationshipParameter query)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();

            // objectIds
            if (query.ObjectIds != null)
                dic.Add("objectIds", string.Join(",", query.ObjectIds.Select(x => x.ToString()).ToArray()));

            // relationshipId
            if (query.RelationshipId >= 0)
                dic.Add("relationshipId", query.RelationshipId.ToString());

            // Unlike the feature query, an empty OutFields list is sent as an empty value.
            if (query.OutFields != null)
                dic.Add("outFields", string.Join(",", query.OutFields.Select(x => x.ToString()).ToArray()));

            // definitionExpression
            if (!string.IsNullOrEmpty(query.DefinitionExpression))
                dic.Add("definitionExpression", query.DefinitionExpression);

            // returnGeometry
            if (!query.ReturnGeometry)
                dic.Add("returnGeometry", "false");

            // maxAllowableOffset
            if (query.MaxAllowableOffset > 0)
                dic.Add("maxAllowableOffset", query.MaxAllowableOffset.ToString(CultureInfo.InvariantCulture));

            // outSR
            if (query.OutSpatialReference != null && (query.OutSpatialReference.WKID != 0 || !string.IsNullOrEmpty(query.OutSpatialReference.WKT)))
                dic.Add("outSR", query.OutSpatialReference.ToJson());

            // returnZ
            if (query.ReturnZ)
                dic.Add("returnZ", "true");

            // returnM
            if (query.ReturnM)
                dic.Add("returnM", "true");

            return dic;
        }

        private void relationship_RequestCompleted(object sender, WebRequest.RequestEventArgs e)
        {
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
                return;
            }

            if (CheckForServiceError(e, e.UserState)) return;

            try
            {
                LastRelationshipResult = RelationshipResult.deserializeJSON(e.Result);
            }
            catch (Exception ex)
            {
                // On a parse failure the result is cleared before the task is reported failed, so
                // no stale result is left.
                LastRelationshipResult = null;
                Exception execEx = new Exception(Properties.Resources.QueryTask_Error, ex);
                OnTaskFailed(new TaskFailedEventArgs(execEx, e.UserState));
                return;
            }
            RelationshipEventArgs args = new RelationshipEventArgs(LastRelationshipResult, e.UserState);
            OnExecuteRelationshipQueryCompleted(args);
        }

        /// <summary>
        /// Occurs when Relationship Query request is completed.
        /// </summary>
        public event System.EventHandler<RelationshipEventArgs> ExecuteRelationshipQueryCompleted;

        /// <summary>
        /// Raises the ExecuteRelationshipQueryCompleted event.
        /// </summary>
        /// <param name="args">Conveys results from a relationship query
        /// task.</param>
        private void OnExecuteRelationshipQueryCompleted(RelationshipEventArgs args)
        {
            if (ExecuteRelationshipQueryCompleted != null)
                ExecuteRelationshipQueryCompleted(this, args);
        }

        private FeatureSet lastResult;
        /// <summary>
        /// Gets the result FeatureSet of the last successfully executed query. 
        /// </summary>
        /// <value>The result feature set of the last-executed query task.</value>
        public FeatureSet LastResult 
        {
            get { return lastResult; }
            // Each assignment raises PropertyChanged, even when the value is null or unchanged.
            private set
            {
                lastResult = value;
                OnPropertyChanged("LastResult");
            }
        }

        /// <summary>
        /// Occurs when an asynchronous query request is completed.
        /// </summary>
        public event System.EventHandler<QueryEventArgs> ExecuteCompleted;

        /// <summary>
        /// Event that is raised when query execute is completed.
        /// </summary>
        /// <param name="args">The <see cref="ESRI.ArcGIS.Client.Tasks.QueryEventArgs"/> </param>
        private void OnExecuteCompleted(QueryEventArgs args)
        {
            if (ExecuteCompleted != null)
                ExecuteCompleted(this, args);
        }

        /// <summary>
        /// Occurs when a QueryTask query count request is completed.
        /// </summary>
        public event System.EventHandler<QueryCountEventArgs> ExecuteCountCompleted;
        /// <summary>
        /// Event that is raised when ExecuteCount operation is completed.
        /// </summary>
        /// <param name="args">The <see cref="ESRI.ArcGIS.Client.Tasks.QueryCountEventArgs"/> </param>
        private void OnExecuteCountCompleted(QueryCountEventArgs args)
        {
            if (ExecuteCountCompleted != null)
                ExecuteCountCompleted(this, args);
        }
    }
}
