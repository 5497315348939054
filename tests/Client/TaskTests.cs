using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Client
{
    /// <summary>
    /// C6, C7, C9, C10, C11: the tasks against a server on this machine that answers as the
    /// geocode, map, geoprocessing, upload and image services do, from the request's parameters.
    /// </summary>
    public class TaskTests : IDisposable
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly Dictionary<string, double[]> Addresses = new Dictionary<string, double[]>
        {
            { "380 New York St", new[] { -117.195, 34.057 } },
            { "1 Main St", new[] { -100.5, 40.25 } },
        };
        static readonly int[] Population = { 500, 1500, 2500, 90000 };

        readonly LocalServer server;
        // The upload service's items and parts, and the geoprocessing job's divisor.
        readonly Dictionary<string, string> items = new Dictionary<string, string>();
        readonly SortedDictionary<int, string> parts = new SortedDictionary<int, string>();

        public TaskTests()
        {
            server = new LocalServer(Answer);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        static string Error(string message, string detail)
        {
            return Json.Serialize(new { error = new { code = 400, message, details = new[] { detail } } });
        }

        static object Point(double[] xy)
        {
            return new { x = xy[0], y = xy[1] };
        }

        /// <summary>The multipart form's fields: name to value, and "filename" to the file's name.</summary>
        static Dictionary<string, string> Form(string body)
        {
            var fields = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(body, "name=\"(\\w+)\"(?:; filename=\"([^\"]*)\")?\r\n(?:Content-Type: [^\r]*\r\n)?\r\n(.*?)\r\n--", RegexOptions.Singleline))
            {
                fields[m.Groups[1].Value] = m.Groups[3].Value;
                if (m.Groups[2].Success)
                    fields["filename"] = m.Groups[2].Value;
            }
            return fields;
        }

        string Answer(LocalServer.Request r)
        {
            var p = r.Parameters;
            string[] path = r.Path.Split('/');
            string op = path[path.Length - 1], parent = path[path.Length - 2];
            switch (op)
            {
                case "findAddressCandidates":
                    var sr = Json.Deserialize<Dictionary<string, object>>(p["outSR"]);
                    return Json.Serialize(new
                    {
                        spatialReference = sr,
                        candidates = Addresses.Where(a => a.Key.StartsWith(p["SingleLine"])).Select(a => new { address = a.Key, score = 100, location = Point(a.Value), attributes = new { Loc_name = "Streets" } }),
                    });
                case "reverseGeocode":
                    double[] at = p["location"].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    var near = Addresses.Where(a => Math.Abs(a.Value[0] - at[0]) + Math.Abs(a.Value[1] - at[1]) <= double.Parse(p["distance"], CultureInfo.InvariantCulture));
                    if (!near.Any())
                        return Error("Unable to find address for the specified location.", "");
                    return Json.Serialize(new { address = new { Address = near.First().Key }, location = Point(near.First().Value) });
                case "geocodeAddresses":
                    var records = (object[])((Dictionary<string, object>)Json.DeserializeObject(p["addresses"]))["records"];
                    return Json.Serialize(new
                    {
                        spatialReference = new { wkid = 4326 },
                        locations = records.Select(o => (Dictionary<string, object>)((Dictionary<string, object>)o)["attributes"]).Select(a => new
                        {
                            address = (string)a["Address"],
                            location = Addresses.ContainsKey((string)a["Address"]) ? Point(Addresses[(string)a["Address"]]) : null,
                            score = Addresses.ContainsKey((string)a["Address"]) ? 98.5 : 0,
                            attributes = new { ResultID = a["OBJECTID"] },
                        }),
                    });
                case "query":
                    if (p["where"] == "hang")
                        return null;
                    Match where = Regex.Match(p["where"], @"^POP > (\d+)$");
                    if (!where.Success)
                        return Error("Unable to complete operation.", "Invalid where clause: " + p["where"]);
                    return Json.Serialize(new { count = Population.Count(n => n > int.Parse(where.Groups[1].Value)) });
                case "execute":
                    double a1 = double.Parse(p["a"], CultureInfo.InvariantCulture), b1 = int.Parse(p["b"]);
                    return Json.Serialize(new
                    {
                        results = new object[]
                        {
                            new { paramName = "quotient", dataType = "GPDouble", value = a1 / b1 },
                            new { paramName = "label", dataType = "GPString", value = p["label"] + " done" },
                        },
                        messages = new[] { new { type = "esriJobMessageTypeInformative", description = "Executing Divide" } },
                    });
                case "submitJob":
                    items["j1"] = p["b"];
                    return Json.Serialize(new { jobId = "j1", jobStatus = "esriJobSubmitted" });
                case "j1":
                    bool failed = items["j1"] == "0";
                    return Json.Serialize(new
                    {
                        jobId = "j1",
                        jobStatus = failed ? "esriJobFailed" : "esriJobSucceeded",
                        messages = failed ? new[] { new { type = "esriJobMessageTypeError", description = "Cannot divide by zero" } } : new object[0],
                    });
                case "upload":
                case "uploadPart":
                case "commit":
                case "register":
                    var form = Form(r.Body);
                    string id = op == "upload" || op == "register" ? "i" + (items.Count + 1) : parent;
                    if (op == "upload" || op == "register")
                        items[id] = op == "upload" ? form["filename"] : p["itemName"];
                    if (op == "uploadPart")
                        parts[int.Parse(form["partId"])] = form["file"];
                    string content = op == "upload" ? form["file"] : string.Concat(parts.Values);
                    return Json.Serialize(new { success = true, item = new { itemID = id, itemName = items[id], description = content, committed = op != "register" } });
                case "delete" when p["rasterIds"] != null:
                    return Json.Serialize(new { deleteResults = p["rasterIds"].Split(',').Select(rasterId => new { rasterId = int.Parse(rasterId), success = true }) });
                case "delete":
                    return Json.Serialize(new { success = items.Remove(parent) });
                case "identify":
                    var location = Json.Deserialize<Dictionary<string, object>>(p["geometry"]);
                    return Json.Serialize(new
                    {
                        objectId = 0,
                        name = "Pixel",
                        value = string.Format(CultureInfo.InvariantCulture, "{0}", Convert.ToDouble(location["x"]) * 10),
                        location,
                        properties = new { pixelSize = p["pixelSize"] },
                    });
                case "add":
                    return Json.Serialize(new { addResults = p["itemIds"].Split(',').Select((itemId, i) => new { rasterId = i + 10, success = p["rasterType"] == "Raster Dataset" }) });
                default:
                    return Error("Unknown operation", op);
            }
        }

        static Task<T> Event<T>(Action<EventHandler<T>> subscribe, TaskBase task)
        {
            var done = new TaskCompletionSource<T>();
            subscribe((s, e) => done.TrySetResult(e));
            task.Failed += (s, e) => done.TrySetException(e.Error);
            return LocalServer.Within(done.Task);
        }

        [Fact]
        public void LocatorGeocodesReverseGeocodesAndBatchGeocodes()
        {
            var locator = new Locator(server.Url + "Locators/GeocodeServer");
            var parameters = new AddressToLocationsParameters { OutSpatialReference = new SpatialReference(4326) };
            parameters.Address.Add("SingleLine", "380 New");
            AddressCandidate candidate = locator.AddressToLocations(parameters).Single();
            Assert.Equal("380 New York St", candidate.Address);
            Assert.Equal(new[] { -117.195, 34.057 }, new[] { candidate.Location.X, candidate.Location.Y });
            Assert.Equal(4326, candidate.Location.SpatialReference.WKID);
            Assert.Equal("Streets", candidate.Attributes["Loc_name"]);

            Address address = locator.LocationToAddress(new MapPoint(-100.4, 40.2), 0.5);
            Assert.Equal("1 Main St", address.Attributes["Address"]);
            Assert.Equal(-100.5, address.Location.X);
            Assert.Throws<ServiceException>(() => locator.LocationToAddress(new MapPoint(0, 0), 0.5));

            var batch = new List<IDictionary<string, string>>
            {
                new Dictionary<string, string> { { "OBJECTID", "1" }, { "Address", "1 Main St" } },
                new Dictionary<string, string> { { "OBJECTID", "2" }, { "Address", "nowhere" } },
            };
            IList<AddressCandidate> found = locator.FindAddresses(batch, new SpatialReference(4326)).AddressCandidates;
            Assert.Equal(40.25, found[0].Location.Y);
            Assert.Equal(98, found[0].Score);
            Assert.Equal("1", found[0].Attributes["ResultID"]);
            Assert.Null(found[1].Location);
        }

        [Fact]
        public async Task QueryCountsTheFeaturesTheWhereClauseSelects()
        {
            var task = new QueryTask(server.Url + "Census/MapServer/0");
            Task<QueryCountEventArgs> counted = Event<QueryCountEventArgs>(h => task.ExecuteCountCompleted += h, task);
            task.ExecuteCountAsync(new Query { Where = "POP > 1000" }, "state");
            QueryCountEventArgs e = await counted;
            Assert.Equal(3, e.Count);
            Assert.Equal("state", e.UserState);
            Assert.Equal(1, task.ExecuteCount(new Query { Where = "POP > 2500" }));
        }

        [Fact]
        public async Task AServiceErrorIsThrownAndReportedAsFailed()
        {
            var task = new QueryTask(server.Url + "Census/MapServer/0");
            var error = Assert.Throws<ServiceException>(() => task.ExecuteCount(new Query { Where = "POP >" }));
            Assert.Equal(400, error.Code);
            Assert.Equal("Unable to complete operation.", error.Message);
            Assert.Equal(new[] { "Invalid where clause: POP >" }, error.Details);

            Task<QueryCountEventArgs> counted = Event<QueryCountEventArgs>(h => task.ExecuteCountCompleted += h, task);
            task.ExecuteCountAsync(new Query { Where = "1=1" });
            await Assert.ThrowsAsync<ServiceException>(() => counted);
        }

        [Fact]
        public void GeoprocessorExecutesWithScalarParameters()
        {
            var gp = new Geoprocessor(server.Url + "Tools/GPServer/Divide");
            GPExecuteResults results = gp.Execute(new List<GPParameter> { new GPDouble("a", 7.5), new GPLong("b", 2), new GPString("label", "half") });
            Assert.Equal(3.75, ((GPDouble)results.OutParameters[0]).Value);
            Assert.Equal("half done", ((GPString)results.OutParameters[1]).Value);
            Assert.Equal("Executing Divide", results.Messages.Single().Description);
        }

        /// <summary>Posts completions to this thread's dispatcher, as WPF's context does (Mono has none).</summary>
        sealed class DispatcherContext : System.Threading.SynchronizationContext
        {
            readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

            public override void Post(System.Threading.SendOrPostCallback callback, object state)
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => callback(state)));
            }
        }

        [Fact]
        public void GeoprocessorPollsASubmittedJobUntilItFails()
        {
            // The job is polled on a DispatcherTimer, so the test pumps a dispatcher on its thread.
            var gp = new Geoprocessor(server.Url + "Tools/GPServer/Divide") { UpdateDelay = 100 };
            var statuses = new List<esriJobStatus>();
            JobInfo completed = null;
            var frame = new DispatcherFrame();
            gp.StatusUpdated += (s, e) => statuses.Add(e.JobInfo.JobStatus);
            gp.JobCompleted += (s, e) => { completed = e.JobInfo; frame.Continue = false; };
            gp.Failed += (s, e) => frame.Continue = false;
            var timeout = new DispatcherTimer(TimeSpan.FromSeconds(10), DispatcherPriority.Normal, (s, e) => frame.Continue = false, Dispatcher.CurrentDispatcher);
            var context = System.Threading.SynchronizationContext.Current;
            System.Threading.SynchronizationContext.SetSynchronizationContext(new DispatcherContext());
            try
            {
                gp.SubmitJobAsync(new List<GPParameter> { new GPDouble("a", 1), new GPLong("b", 0) });
                Dispatcher.PushFrame(frame);
            }
            finally
            {
                timeout.Stop();
                System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            }

            Assert.Equal(esriJobStatus.esriJobFailed, completed.JobStatus);
            Assert.Equal("Cannot divide by zero", completed.Messages.Single().Description);
            // Mono's timer can tick twice when its thread pool is late, and the poll a second tick
            // replaces reports no status; WPF's cannot.
            Assert.Equal(esriJobStatus.esriJobSubmitted, statuses.First());
            Assert.Equal(esriJobStatus.esriJobFailed, statuses.Last());
        }

        [Fact]
        public async Task UploadSendsSmallFilesWholeAndLargeOnesInPartsThenDeletes()
        {
            var task = new UploadTask(server.Url + "Imagery/ImageServer");
            Task<UploadEventArgs> uploaded = Event<UploadEventArgs>(h => task.UploadCompleted += h, task);
            task.UploadAsync(new UploadParameters { FileName = "a.txt", FileStream = new MemoryStream(Encoding.UTF8.GetBytes("small")) });
            UploadItem item = (await uploaded).Result.Item;
            Assert.Equal(new[] { "i1", "a.txt", "small" }, new[] { item.ItemID, item.ItemName, item.Description });

            task.PartSize = 4;
            uploaded = Event<UploadEventArgs>(h => task.UploadCompleted += h, task);
            task.UploadAsync(new UploadParameters { FileName = "b.txt", FileStream = new MemoryStream(Encoding.UTF8.GetBytes("sent in 4 parts")) });
            item = (await uploaded).Result.Item;
            Assert.Equal(new[] { "i2", "b.txt", "sent in 4 parts" }, new[] { item.ItemID, item.ItemName, item.Description });
            Assert.Equal(4, parts.Count);
            Assert.True(item.Committed);

            Assert.True(task.Delete("i1"));
            Assert.False(task.Delete("i1"));
        }

        [Fact]
        public async Task ACancelledRequestIsDiscarded()
        {
            var task = new QueryTask(server.Url + "Census/MapServer/0");
            var results = new List<object>();
            task.ExecuteCountCompleted += (s, e) => results.Add(e.UserState);
            task.Failed += (s, e) => results.Add(e.Error);
            task.ExecuteCountAsync(new Query { Where = "hang" }, "cancelled");
            task.CancelAsync();
            Assert.False(task.IsBusy);

            Task<QueryCountEventArgs> counted = Event<QueryCountEventArgs>(h => task.ExecuteCountCompleted += h, task);
            task.ExecuteCountAsync(new Query { Where = "POP > 0" }, "second");
            Assert.Equal(4, (await counted).Count);
            Assert.Equal(new object[] { "second" }, results);
        }

        [Fact]
        public void ImageServiceIdentifiesThePixelAtAPoint()
        {
            var task = new ImageServiceIdentifyTask(server.Url + "Imagery/ImageServer");
            ImageServiceIdentifyResult result = task.Execute(new ImageServiceIdentifyParameters { Geometry = new MapPoint(2.5, 3, new SpatialReference(4326)), PixelX = 1, PixelY = 0.5 });
            Assert.Equal("25", result.Value);
            Assert.Equal(3, result.Location.Y);
            Assert.Equal("1,0.5", result.Properties["pixelSize"]);
        }

        [Fact]
        public async Task ImageServiceAddsAndDeletesRasters()
        {
            var task = new ImageServiceEditTask(server.Url + "Imagery/ImageServer");
            Task<ImageServiceEditEventArgs> added = Event<ImageServiceEditEventArgs>(h => task.AddRastersCompleted += h, task);
            task.AddRastersAsync(new ImageServiceAddParameters { ItemIds = new[] { "i1", "i2" }, RasterType = "Raster Dataset" }, null);
            Assert.Equal(new[] { 10, 11 }, (await added).Results.Results.Where(x => x.Success).Select(x => x.RasterID));

            Task<ImageServiceEditEventArgs> deleted = Event<ImageServiceEditEventArgs>(h => task.DeleteRastersCompleted += h, task);
            task.DeleteRastersAsync(new[] { 10, 11 }, null);
            Assert.Equal(new[] { 10, 11 }, (await deleted).Results.Results.Select(x => x.RasterID));
        }
    }
}
