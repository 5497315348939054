using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ESRI.ArcGIS.Mapping.Core.GeoEnrich
{
    /// <summary>
    /// A geo-enrichment service (its GeoenrichmentServer URL) and how much it is sent at once.
    /// </summary>
    public class LocationServer
    {
        public LocationServer(string url, int maxFeaturesPerRequest, int maxConcurrentRequests)
        {
            Url = url;
            MaxFeaturesPerRequest = maxFeaturesPerRequest;
            MaxConcurrentRequests = maxConcurrentRequests;
        }

        public string Url { get; private set; }

        public int MaxFeaturesPerRequest { get; private set; }

        public int MaxConcurrentRequests { get; private set; }
    }

    public class GeoEnrichmentResult
    {
        /// <summary>
        /// The service's error as "code: message details", or null.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// The enriched places in the order of the request; null after an error.
        /// </summary>
        public Feature[] Features { get; set; }
    }

    /// <summary>
    /// Enriches places through the service's Geoenrichment/Enrich operation (a form POST of
    /// studyAreas, studyAreasOptions, dataCollections, analysisVariables, useData, inSR, outSR and
    /// token, answered with a feature set of the study areas' attributes).
    /// </summary>
    public static class GeoEnrichmentHelper
    {
        public static LocationServer LocationServer { get; set; }

        /// <summary>
        /// Sends the features in batches of the server's size, several at a time. Each feature's
        /// Attributes become its own attributes plus those the service returned; a requested
        /// attribute comes back under its Alias, or its Id, whatever name the service gives it.
        /// Transport failures are thrown; errors the service reports are returned in Error.
        /// </summary>
        public static GeoEnrichmentResult GeoEnrich(GeoEnrichmentParameters parameters, string token)
        {
            Feature[] features = parameters.Features ?? new Feature[0];
            GeoEnrichmentResult result = new GeoEnrichmentResult { Features = new Feature[features.Length] };
            int batchSize = Math.Max(1, LocationServer.MaxFeaturesPerRequest);
            try
            {
                Parallel.For(0, (features.Length + batchSize - 1) / batchSize, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, LocationServer.MaxConcurrentRequests) }, batch =>
                {
                    string error = Enrich(parameters, batch * batchSize, features.Skip(batch * batchSize).Take(batchSize).ToArray(), token, result.Features);
                    if (error != null)
                        result.Error = error;
                });
            }
            catch (AggregateException e)
            {
                throw e.InnerException;
            }
            if (result.Error != null)
                result.Features = null;
            return result;
        }

        private static string Enrich(GeoEnrichmentParameters parameters, int offset, Feature[] batch, string token, Feature[] enriched)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            NameValueCollection form = new NameValueCollection
            {
                { "studyAreas", serializer.Serialize(batch.Select(feature => new Dictionary<string, object> { { "geometry", JavaScriptGeometrySerializer.ToJsonObject(feature.Geometry) }, { "attributes", feature.Attributes ?? new Dictionary<string, object>() } })) },
                { "dataCollections", serializer.Serialize(parameters.EnrichmentPacks) },
                { "analysisVariables", serializer.Serialize(parameters.EnrichmentAttributes.Select(attribute => attribute.Id)) },
                { "returnGeometry", "false" },
                { "f", "json" }
            };
            BufferedStudyArea area = parameters.StudyAreaOptions;
            if (area != null)
                form["studyAreasOptions"] = serializer.Serialize(new Dictionary<string, object> { { "areaType", area.BufferType == BufferType.DriveTime ? "DriveTimeBuffer" : "RingBuffer" }, { "bufferUnits", area.Units }, { "bufferRadii", new[] { area.Radius } } });
            if (parameters.UseData != null)
                form["useData"] = parameters.UseData;
            if (parameters.InSR != null)
                form["inSR"] = serializer.Serialize(JavaScriptGeometrySerializer.ToJsonObject(parameters.InSR));
            if (parameters.OutSR != null)
                form["outSR"] = serializer.Serialize(JavaScriptGeometrySerializer.ToJsonObject(parameters.OutSR));
            if (!string.IsNullOrEmpty(token))
                form["token"] = token;

            string response;
            using (WebClient client = new WebClient())
            {
                response = Encoding.UTF8.GetString(client.UploadValues(LocationServer.Url.TrimEnd('/') + "/Geoenrichment/Enrich", form));
            }

            IDictionary<string, object> json = (IDictionary<string, object>)serializer.DeserializeObject(response);
            if (json.ContainsKey("error"))
            {
                IDictionary<string, object> error = (IDictionary<string, object>)json["error"];
                IEnumerable details = error.ContainsKey("details") ? error["details"] as IEnumerable : null;
                return string.Format("{0}: {1} {2}", error["code"], error["message"], details == null ? "" : string.Join(" ", details.Cast<object>())).Trim();
            }
            IDictionary<string, object> value = (IDictionary<string, object>)((IDictionary<string, object>)((IList)json["results"])[0])["value"];
            IList returned = (IList)((IDictionary<string, object>)((IList)value["FeatureSet"])[0])["features"];
            for (int i = 0; i < batch.Length && i < returned.Count; i++)
            {
                IDictionary<string, object> attributes = (IDictionary<string, object>)((IDictionary<string, object>)returned[i])["attributes"];
                Dictionary<string, object> merged = new Dictionary<string, object>(batch[i].Attributes ?? new Dictionary<string, object>());
                foreach (KeyValuePair<string, object> attribute in attributes)
                    merged[attribute.Key] = attribute.Value;
                foreach (EnrichmentAttribute requested in parameters.EnrichmentAttributes)
                {
                    // A variable asked for as "Collection.NAME" comes back as "NAME".
                    object attributeValue;
                    if (attributes.TryGetValue(requested.Id, out attributeValue) || attributes.TryGetValue(requested.Id.Substring(requested.Id.LastIndexOf('.') + 1), out attributeValue))
                        merged[requested.Alias ?? requested.Id] = attributeValue;
                }
                batch[i].Attributes = merged;
                enriched[offset + i] = batch[i];
            }
            return null;
        }
    }
}
