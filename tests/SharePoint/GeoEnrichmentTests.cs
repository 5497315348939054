/*
 * Gets a token from the test server's token endpoint and enriches one point with one variable in a
 * ten-mile ring. It then reads back the Enrich requests the server recorded under that token. The
 * contract has no source country, so two requests are expected, and the second must carry US. A
 * second call with SourceCountry set and a token the server rejects checks that the service's
 * error message comes back in the exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Mapping.Core.GeoEnrich;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.Tests.Client;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    public class GeoEnrichmentTests
    {
        // A list item's place gets the list's enrichment variables from the stand-in's geo-enrichment service;
        // without a source country that is looked up first. A service error comes back as an exception whose
        // message the token retry reads.
        [Fact]
        public void EnrichesAPlaceAndReportsTheServicesError()
        {
            string token;
            using (var client = new WebClient())
            {
                // The token request is form-posted with f=json, so the reply is JSON whose token
                // member is read next.
                byte[] reply = client.UploadValues(StandIn.Server.Url + "arcgis/tokens/", new NameValueCollection { { "request", "getToken" }, { "username", "jane" }, { "password", "moonlight" }, { "f", "json" } });
                token = (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(reply))["token"];
            }
            var contract = new GeoEnrichmentParameterDataContract
            {
                GeoEnrichServerUrl = StandIn.Services + "World/GeoenrichmentServer",
                DataPacks = new List<string> { "KeyGlobalFacts" },
                Variables = new List<PackVariable> { new PackVariable { Id = "KeyGlobalFacts.TOTPOP", Alias = "Population", Type = "esriFieldTypeDouble" } },
                Radii = 10,
                Unit = "esriMiles"
            };
            // Redlands: San Bernardino lies within ten miles of it, Riverside does not.
            var features = new[] { new Feature { Geometry = new MapPoint(-117.1825, 34.0556, new SpatialReference(4326)) } };

            GeoEnrichmentParameters parameters = GeoEnrichmentSharePointHelper.GeoEnrich(contract, features, token);

            // The attribute is read by the variable's id, not by its alias Population, and must
            // equal the sum of two values, 293614 in all.
            Assert.Equal(71513 + 222101, Convert.ToInt32(parameters.Features[0].Attributes["KeyGlobalFacts.TOTPOP"]));
            var requests = StandIn.Requests("/arcgis/rest/services/World/GeoenrichmentServer/Geoenrichment/Enrich", "token", token);
            // Exactly two Enrich calls carry this token; the parameters are checked on the second.
            Assert.Equal(2, requests.Length);
            Assert.Equal("{\"sourceCountry\":\"US\"}", requests[1].Parameters["useData"]);
            Assert.Equal("[\"KeyGlobalFacts.TOTPOP\"]", requests[1].Parameters["analysisVariables"]);
            // Radii 10 becomes a one-element bufferRadii array, and the unit string is passed
            // through unchanged.
            Assert.Equal("{\"areaType\":\"RingBuffer\",\"bufferUnits\":\"esriMiles\",\"bufferRadii\":[10]}", requests[1].Parameters["studyAreasOptions"]);
            Assert.StartsWith("[{\"geometry\":{\"x\":-117.1825,\"y\":34.0556,\"spatialReference\":{\"wkid\":4326}}", requests[1].Parameters["studyAreas"]);

            contract.SourceCountry = "US";
            // The rejected token must surface as a plain Exception whose message carries the
            // service's own text.
            Exception error = Assert.Throws<Exception>(() => GeoEnrichmentSharePointHelper.GeoEnrich(contract, features, "expired"));
            Assert.Contains("Invalid token", error.Message);
        }
    }
}
