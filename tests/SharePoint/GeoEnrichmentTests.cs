using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Mapping.Core.GeoEnrich;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.Tests.Client;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    public class GeoEnrichmentTests
    {
        const string InvalidToken = "{\"error\":{\"code\":498,\"message\":\"Invalid token.\",\"details\":[]}}";

        // S10: a list item's place gets the list's enrichment variables; without a source country that is
        // looked up first. A service error comes back as an exception whose message the token retry reads.
        [Fact]
        public void EnrichesAPlaceAndReportsTheServicesError()
        {
            var requests = new List<LocalServer.Request>();
            using (var server = new LocalServer(request =>
            {
                lock (requests) requests.Add(request);
                if (request.Parameters["token"] != "good")
                    return InvalidToken;
                string attributes = request.Parameters["dataCollections"].Contains("GlobalIntersect") ? "{\"sourceCountry\":\"US\"}" : "{\"ID\":\"0\",\"sourceCountry\":\"US\",\"TOTPOP\":1234}";
                return "{\"results\":[{\"paramName\":\"GeoEnrichmentResult\",\"value\":{\"FeatureSet\":[{\"features\":[{\"attributes\":" + attributes + "}]}]}}],\"messages\":[]}";
            }))
            {
                var contract = new GeoEnrichmentParameterDataContract
                {
                    GeoEnrichServerUrl = server.Url + "GeoenrichmentServer",
                    DataPacks = new List<string> { "KeyGlobalFacts" },
                    Variables = new List<PackVariable> { new PackVariable { Id = "TOTPOP", Alias = "Population", Type = "esriFieldTypeDouble" } },
                    Radii = 3,
                    Unit = "esriMiles"
                };
                var features = new[] { new Feature { Geometry = new MapPoint(-117.5, 34.25, new SpatialReference(4326)) } };

                GeoEnrichmentParameters parameters = GeoEnrichmentSharePointHelper.GeoEnrich(contract, features, "good");

                Assert.Equal(1234, (int)parameters.Features[0].Attributes["TOTPOP"]);
                Assert.Equal(2, requests.Count);
                Assert.Equal("/GeoenrichmentServer/Geoenrichment/Enrich", requests[1].Path);
                Assert.Equal("{\"sourceCountry\":\"US\"}", requests[1].Parameters["useData"]);
                Assert.Equal("[\"TOTPOP\"]", requests[1].Parameters["analysisVariables"]);
                Assert.Equal("{\"areaType\":\"RingBuffer\",\"bufferUnits\":\"esriMiles\",\"bufferRadii\":[3]}", requests[1].Parameters["studyAreasOptions"]);
                Assert.StartsWith("[{\"geometry\":{\"x\":-117.5,\"y\":34.25,\"spatialReference\":{\"wkid\":4326}}", requests[1].Parameters["studyAreas"]);

                contract.SourceCountry = "US";
                Exception error = Assert.Throws<Exception>(() => GeoEnrichmentSharePointHelper.GeoEnrich(contract, features, "expired"));
                Assert.Contains("Invalid token", error.Message);
            }
        }
    }
}
