// Stand-in map services: an ArcGIS portal's token endpoints (user tokens, the app's OAuth token, a server
// token in exchange for a portal token) and the geo-enrichment service's Enrich operation, which sums the
// sample layer's numeric fields over each study area's ring.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MapServices
{
    public sealed partial class Server
    {
        Reply Portal(Request r)
        {
            var p = r.Parameters;
            switch (r.Path)
            {
                case "/sharing/rest/generateToken":
                case "/sharing/generateToken":
                    if (p["serverUrl"] == null || p["username"] != null)
                        return GenerateToken(r);
                    if (!IsValid(p["token"]))
                        return Error(498, "Invalid token.");
                    long expires;
                    string token = Grant(60, out expires);
                    return Json(new { token, expires });
                case "/sharing/oauth2/token":
                    string secret;
                    if (p["grant_type"] != "client_credentials" || p["client_id"] == null || !apps.TryGetValue(p["client_id"], out secret) || secret != p["client_secret"])
                    {
                        const string message = "Invalid client_id or client_secret";
                        return new Reply { Status = 400, Body = Serializer.Serialize(new { error = new { code = 400, error = "invalid_client", error_description = message, message, details = new string[0] } }) };
                    }
                    long until;
                    string access_token = Grant(120, out until);
                    return Json(new { access_token, expires_in = 7200 });
                default:
                    return Error(404, "Not found.", r.Path);
            }
        }

        /// <summary>For each study area (a point) and ring radius: its source country (the nearest sample feature's,
        /// or useData's), and unless the collection asked for is GlobalIntersect, each analysis variable summed over
        /// the sample features within the ring. Asks for a token the portal or token service granted.</summary>
        Reply Enrich(Request r)
        {
            var p = r.Parameters;
            // Only the token's presence is checked, so any non-empty value passes, whereas
            // ArcGIS's geo-enrichment service rejects a token that was not granted or has expired.
            if (string.IsNullOrEmpty(p["token"]))
                return Error(499, "Token Required.");
            var collections = ((object[])Serializer.DeserializeObject(p["dataCollections"] ?? "[]")).Cast<string>().ToList();
            var variables = ((object[])Serializer.DeserializeObject(p["analysisVariables"] ?? "[]")).Cast<string>().Select(v => v.Substring(v.LastIndexOf('.') + 1)).ToList();
            string unknown = variables.FirstOrDefault(v => !layer[0].ContainsKey(v) || layer[0][v] is string);
            if (unknown != null)
                return Error(400, "Invalid analysis variable.", unknown);
            var options = (IDictionary<string, object>)Serializer.DeserializeObject(p["studyAreasOptions"] ?? "{}");
            object[] radii = options.ContainsKey("bufferRadii") ? (object[])options["bufferRadii"] : new object[] { 1 };
            string units = options.ContainsKey("bufferUnits") ? (string)options["bufferUnits"] : "esriMiles";
            double meters = units == "esriKilometers" ? 1000 : units == "esriMeters" ? 1 : units == "esriFeet" ? 0.3048 : 1609.344;
            string country = p["useData"] != null ? (string)((IDictionary<string, object>)Serializer.DeserializeObject(p["useData"]))["sourceCountry"] : null;
            int inWkid = p["inSR"] != null ? Wkid(p["inSR"]) : 4326;

            var features = new List<object>();
            foreach (IDictionary<string, object> area in (object[])Serializer.DeserializeObject(p["studyAreas"]))
            {
                double[] at = LonLat((IDictionary<string, object>)area["geometry"], inWkid);
                Dictionary<Dictionary<string, object>, double> distance = layer.ToDictionary(f => f, f => Meters(LonLat(f, 4326), at));
                string areaCountry = country ?? (string)layer.OrderBy(f => distance[f]).First()["COUNTRY"];
                foreach (object radius in radii)
                {
                    var within = layer.Where(f => distance[f] <= Convert.ToDouble(radius) * meters).ToList();
                    var attributes = new Dictionary<string, object>
                    {
                        { "ID", features.Count.ToString() },
                        { "sourceCountry", areaCountry },
                    };
                    if (!collections.Contains("GlobalIntersect"))
                        foreach (string variable in variables)
                            attributes[variable] = within.Sum(f => Convert.ToDouble(f[variable]));
                    features.Add(new { attributes });
                }
            }
            return Json(new
            {
                results = new[] { new { paramName = "GeoEnrichmentResult", dataType = "GeoEnrichmentResult", value = new { version = "2.0", FeatureSet = new[] { new { features } } } } },
                messages = new object[0],
            });
        }
    }
}
