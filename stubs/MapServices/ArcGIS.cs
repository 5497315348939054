// Stand-in map services: ArcGIS Server's REST operations that the client library's tasks send — the
// token service, a geocode service, a map service layer's description and query (the sample layer), a
// geoprocessing tool (Divide), uploads, and an image service (a synthetic raster whose value at x, y is 10x + y).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MapServices
{
    public sealed partial class Server
    {
        sealed class Item
        {
            public string Name;
            public int Size;
            public bool Committed;
            public readonly SortedDictionary<int, string> Parts = new SortedDictionary<int, string>();
        }

        readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
        readonly Dictionary<int, string> rasters = new Dictionary<int, string>();
        int lastRasterId;
        readonly Dictionary<string, Dictionary<string, string>> jobs = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>A token for a known user and password, for the minutes asked (60 by default).</summary>
        Reply GenerateToken(Request r)
        {
            string password;
            var p = r.Parameters;
            if (p["username"] == null || !users.TryGetValue(p["username"], out password) || password != p["password"])
                return Error(400, "Unable to generate token.", "Invalid username or password.");
            long expires;
            string token = Grant(p["expiration"] != null ? Number(p["expiration"]) : 60, out expires);
            return Json(new { token, expires, ssl = r.Scheme == "https" });
        }

        Reply Geocode(Request r, string operation)
        {
            var p = r.Parameters;
            switch (operation)
            {
                case "":
                    // The service's description: the address fields findAddressCandidates reads.
                    return Json(new
                    {
                        addressFields = new[] { "Address", "City", "Region", "Postal" }.Select(name => new { name, alias = name, type = "esriFieldTypeString", required = false }),
                        singleLineAddressField = new { name = "SingleLine", alias = "Single Line Input", type = "esriFieldTypeString", required = false },
                        spatialReference = new { wkid = 4326 },
                    });
                case "findAddressCandidates":
                    int wkid = Wkid(p["outSR"]);
                    string asked = p["SingleLine"] ?? string.Join(", ", new[] { p["Address"], p["City"], p["Region"], p["Postal"] }.Where(s => !string.IsNullOrEmpty(s)));
                    return Json(new
                    {
                        spatialReference = new { wkid },
                        candidates = Matches(asked).Take(p["maxLocations"] != null ? int.Parse(p["maxLocations"]) : int.MaxValue)
                            .Select(m => new { address = m.Key.Key, location = Point(m.Key.Value, wkid), score = m.Value, attributes = new { Match_addr = m.Key.Key, Score = m.Value } }),
                    });
                case "reverseGeocode":
                    string location = p["location"];
                    int inWkid = Wkid(p["outSR"]);
                    double[] at = location.TrimStart().StartsWith("{")
                        ? LonLat((IDictionary<string, object>)Serializer.DeserializeObject(location), inWkid)
                        : LonLat(new Dictionary<string, object> { { "x", Number(location.Split(',')[0]) }, { "y", Number(location.Split(',')[1]) } }, inWkid);
                    double distance = p["distance"] != null ? Number(p["distance"]) : 100;
                    var near = addresses.OrderBy(a => Meters(a.Value, at)).FirstOrDefault(a => Meters(a.Value, at) <= distance);
                    if (near.Key == null)
                        return Error(400, "Unable to find address for the specified location.");
                    return Json(new { address = new { Address = near.Key, Match_addr = near.Key }, location = Point(near.Value, inWkid) });
                case "geocodeAddresses":
                    int outWkid = Wkid(p["outSR"]);
                    var records = (object[])((IDictionary<string, object>)Serializer.DeserializeObject(p["addresses"]))["records"];
                    return Json(new
                    {
                        spatialReference = new { wkid = outWkid },
                        locations = records.Select(record => (IDictionary<string, object>)((IDictionary<string, object>)record)["attributes"]).Select(a =>
                        {
                            string address = a.ContainsKey("SingleLine") ? (string)a["SingleLine"] : a.ContainsKey("Address") ? (string)a["Address"] : "";
                            var best = Matches(address).FirstOrDefault();
                            return new
                            {
                                address = best.Key.Key ?? address,
                                location = best.Key.Key == null ? null : Point(best.Key.Value, outWkid),
                                score = best.Value,
                                attributes = new { ResultID = a["OBJECTID"], Status = best.Key.Key == null ? "U" : "M" },
                            };
                        }),
                    });
                default:
                    return Error(400, "Unable to complete operation.", "Unknown operation: " + operation);
            }
        }

        /// <summary>The sample layer's features that a where clause selects: comparisons of a field with a number or a
        /// quoted string, joined by AND; 1=1 selects all. Null for a clause this reads no other way.</summary>
        List<Dictionary<string, object>> Select(string where)
        {
            IEnumerable<Dictionary<string, object>> selected = layer;
            // Only comparisons of one field with a number or a quoted string, joined by AND, are
            // read here; a clause with OR, LIKE, IN, IS NULL or parentheses gives null, while
            // ArcGIS Server accepts such standard SQL where clauses.
            foreach (string clause in Regex.Split(where ?? "1=1", @"\s+AND\s+", RegexOptions.IgnoreCase))
            {
                if (clause.Trim() == "1=1")
                    continue;
                Match m = Regex.Match(clause.Trim(), @"^(\w+)\s*(<>|>=|<=|=|>|<)\s*(?:'((?:[^']|'')*)'|(-?[\d.]+))$");
                if (!m.Success || !layer[0].ContainsKey(m.Groups[1].Value))
                    return null;
                string field = m.Groups[1].Value, op = m.Groups[2].Value;
                selected = selected.Where(f =>
                {
                    int order = m.Groups[4].Success
                        ? Convert.ToDouble(f[field]).CompareTo(Number(m.Groups[4].Value))
                        : string.CompareOrdinal(Convert.ToString(f[field], CultureInfo.InvariantCulture), m.Groups[3].Value.Replace("''", "'"));
                    return op == "=" ? order == 0 : op == "<>" ? order != 0 : op == ">" ? order > 0 : op == "<" ? order < 0 : op == ">=" ? order >= 0 : order <= 0;
                }).ToList();
            }
            return selected.ToList();
        }

        /// <summary>The sample layer's description: its name, geometry type and fields (x and y are its points).</summary>
        Reply Layer()
        {
            return Json(new
            {
                id = 0,
                name = "Cities",
                type = "Feature Layer",
                geometryType = "esriGeometryPoint",
                objectIdField = "OBJECTID",
                fields = layer[0].Keys.Where(name => name != "x" && name != "y").Select(name => new
                {
                    name,
                    alias = name,
                    type = name == "OBJECTID" ? "esriFieldTypeOID" : layer[0][name] is string ? "esriFieldTypeString"
                        : layer.All(f => f[name] is int) ? "esriFieldTypeInteger" : "esriFieldTypeDouble",
                }),
            });
        }

        Reply Query(Request r)
        {
            var p = r.Parameters;
            // Features are chosen by the where clause alone, and spatial filter parameters such as
            // geometry and spatialRel are ignored; ArcGIS Server's query also filters by them.
            List<Dictionary<string, object>> features = Select(p["where"]);
            if (features == null)
                return Error(400, "Unable to complete operation.", "Invalid where clause: " + p["where"]);
            if (p["returnCountOnly"] == "true")
                return Json(new { count = features.Count });
            int wkid = Wkid(p["outSR"]);
            string[] fields = (p["outFields"] ?? "OBJECTID").Split(',');
            bool geometry = p["returnGeometry"] != "false";
            return Json(new
            {
                objectIdFieldName = "OBJECTID",
                geometryType = "esriGeometryPoint",
                spatialReference = new { wkid },
                features = features.Select(f => new Dictionary<string, object>
                {
                    { "attributes", f.Where(a => a.Key != "x" && a.Key != "y" && (fields.Contains("*") || fields.Contains(a.Key))).ToDictionary(a => a.Key, a => a.Value) },
                    { "geometry", geometry ? Point(LonLat(f, 4326), wkid) : null },
                }),
            });
        }

        /// <summary>The Divide tool: a / b as quotient, and label with " done" appended; b = 0 fails.</summary>
        static Dictionary<string, object>[] Divide(Dictionary<string, string> input, out string failure)
        {
            double b = Number(input["b"]);
            failure = b == 0 ? "Cannot divide by zero" : null;
            return new[]
            {
                new Dictionary<string, object> { { "paramName", "quotient" }, { "dataType", "GPDouble" }, { "value", Number(input["a"]) / b } },
                new Dictionary<string, object> { { "paramName", "label" }, { "dataType", "GPString" }, { "value", (input.ContainsKey("label") ? input["label"] : "") + " done" } },
            };
        }

        Reply Geoprocess(Request r, string[] rest)
        {
            if (rest[0] != "Divide")
                return Error(400, "Unable to complete operation.", "Task not found: " + rest[0]);
            string failure;
            Dictionary<string, object>[] results;
            switch (rest.Length > 1 ? rest[1] : "")
            {
                case "execute":
                    results = Divide(r.Parameters.AllKeys.ToDictionary(k => k, k => r.Parameters[k]), out failure);
                    if (failure != null)
                        return Error(500, "Error executing tool.", failure);
                    return Json(new { results, messages = new[] { new { type = "esriJobMessageTypeInformative", description = "Executing Divide" } } });
                case "submitJob":
                    string jobId = "j" + Guid.NewGuid().ToString("N");
                    lock (jobs)
                        jobs[jobId] = r.Parameters.AllKeys.ToDictionary(k => k, k => r.Parameters[k]);
                    return Json(new { jobId, jobStatus = "esriJobSubmitted" });
                case "jobs":
                    Dictionary<string, string> input;
                    lock (jobs)
                        if (rest.Length < 3 || !jobs.TryGetValue(rest[2], out input))
                            return Error(400, "Job not found.");
                    // A job's outcome is computed again on each status request, so its status goes
                    // straight from esriJobSubmitted to esriJobSucceeded or esriJobFailed and
                    // never shows esriJobExecuting, as ArcGIS Server's jobs can.
                    results = Divide(input, out failure);
                    if (rest.Length == 5 && rest[3] == "results")
                        return Json((object)results.FirstOrDefault(o => (string)o["paramName"] == rest[4]) ?? new { error = new { code = 400, message = "Parameter not found: " + rest[4] } });
                    return Json(new
                    {
                        jobId = rest[2],
                        jobStatus = failure != null ? "esriJobFailed" : "esriJobSucceeded",
                        results = failure != null ? null : new { quotient = new { paramUrl = "results/quotient" }, label = new { paramUrl = "results/label" } },
                        messages = failure != null ? new[] { new { type = "esriJobMessageTypeError", description = failure } } : new object[0],
                    });
                default:
                    return Error(400, "Unable to complete operation.", "Unknown operation");
            }
        }

        /// <summary>upload (whole), register then uploadPart and commit (in parts), and delete. An item's description
        /// tells its size and parts.</summary>
        Reply Uploads(Request r, string[] rest)
        {
            var p = r.Parameters;
            string operation = rest[rest.Length - 1], id = rest.Length == 3 ? rest[1] : "i" + Guid.NewGuid().ToString("N");
            Item item;
            lock (items)
            {
                if (operation == "upload" || operation == "register")
                    items[id] = operation == "upload"
                        ? new Item { Name = r.FileNames["file"], Size = p["file"].Length, Committed = true }
                        : new Item { Name = p["itemName"] };
                if (!items.TryGetValue(id, out item))
                    return operation == "delete" ? Json(new { success = false }) : Error(400, "Item not found.", id);
                switch (operation)
                {
                    case "uploadPart":
                        item.Parts[int.Parse(p["partId"])] = p["file"];
                        break;
                    case "commit":
                        int[] listed = (p["parts"] ?? string.Join(",", item.Parts.Keys)).Split(',').Select(int.Parse).ToArray();
                        if (listed.Any(part => !item.Parts.ContainsKey(part)))
                            return Error(400, "Unable to commit: a part is missing.");
                        item.Size = listed.Sum(part => item.Parts[part].Length);
                        item.Committed = true;
                        break;
                    case "delete":
                        return Json(new { success = items.Remove(id) });
                }
            }
            return Json(new
            {
                success = true,
                item = new { itemID = id, itemName = item.Name, description = string.Format("{0} bytes in {1} parts", item.Size, Math.Max(1, item.Parts.Count)), committed = item.Committed },
            });
        }

        Reply Image(Request r, string operation)
        {
            var p = r.Parameters;
            switch (operation)
            {
                case "identify":
                    var location = (IDictionary<string, object>)Serializer.DeserializeObject(p["geometry"]);
                    double x = Convert.ToDouble(location["x"]), y = Convert.ToDouble(location["y"]);
                    return Json(new { objectId = 0, name = "Pixel", value = (10 * x + y).ToString(CultureInfo.InvariantCulture), location });
                case "add":
                    lock (items)
                        return Json(new
                        {
                            addResults = p["itemIds"].Split(',').Select(itemId =>
                            {
                                Item item;
                                bool success = p["rasterType"] == "Raster Dataset" && items.TryGetValue(itemId, out item) && item.Committed;
                                int rasterId = success ? ++lastRasterId : 0;
                                if (success)
                                    rasters[rasterId] = itemId;
                                return new { rasterId, success };
                            }).ToList(),
                        });
                case "delete":
                    lock (items)
                        return Json(new { deleteResults = p["rasterIds"].Split(',').Select(int.Parse).Select(rasterId => new { rasterId, success = rasters.Remove(rasterId) }).ToList() });
                default:
                    return Error(400, "Unable to complete operation.", "Unknown operation: " + operation);
            }
        }
    }
}
