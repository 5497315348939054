/*
 * Runs each task class against the StandIn server's geocode, map, geoprocessing, upload and image
 * service endpoints, through both the blocking methods and the event-based Async ones. The Async
 * paths go through Event, which subscribes before the call starts and turns either the completion
 * event or Failed into one awaitable task, bounded to ten seconds. The job test instead pumps a
 * WPF dispatcher on the test thread, because its polling and callbacks run there. The cancellation
 * test uses a bare TCP listener that accepts connections but never replies, so a request stays
 * open until it is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Client
{
    /// <summary>
    /// The tasks against the map services stand-in, which answers as the geocode, map,
    /// geoprocessing, upload and image services do.
    /// </summary>
    public class TaskTests
    {
        /// <summary>
        /// Reading StandIn here runs its static initialisation, which creates its Server and sets
        /// the certificate callback before any test sends a request.
        /// </summary>
        static readonly string Services = StandIn.Services;

        /// <summary>
        /// Whichever of the completion event and Failed comes first settles the task, and TrySet
        /// lets a later one pass without throwing. Callers must subscribe before starting the call
        /// so that a quick reply is not missed.
        /// </summary>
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
            var locator = new Locator(Services + "Locators/GeocodeServer");
            var parameters = new AddressToLocationsParameters { OutSpatialReference = new SpatialReference(4326) };
            parameters.Address.Add("SingleLine", "380 New");
            // Single also asserts that exactly one candidate matched the partial address.
            AddressCandidate candidate = locator.AddressToLocations(parameters).Single();
            Assert.Equal("380 New York St, Redlands, CA", candidate.Address);
            Assert.Equal(new[] { -117.1957, 34.0564 }, new[] { candidate.Location.X, candidate.Location.Y });
            Assert.Equal(4326, candidate.Location.SpatialReference.WKID);
            Assert.Equal("380 New York St, Redlands, CA", candidate.Attributes["Match_addr"]);

            Address address = locator.LocationToAddress(new MapPoint(-117.37, 33.98), 1000);
            Assert.Equal("1 Main St, Riverside, CA", address.Attributes["Address"]);
            Assert.Equal(-117.3755, address.Location.X);
            // Where no address exists, the blocking call throws ServiceException instead of
            // returning null.
            Assert.Throws<ServiceException>(() => locator.LocationToAddress(new MapPoint(0, 0), 1000));

            // The batch's scores are decimals (98.33 here).
            var batch = new List<IDictionary<string, string>>
            {
                new Dictionary<string, string> { { "OBJECTID", "1" }, { "Address", "1 Main St, Riverside" } },
                new Dictionary<string, string> { { "OBJECTID", "2" }, { "Address", "nowhere" } },
            };
            IList<AddressCandidate> found = locator.FindAddresses(batch, new SpatialReference(4326)).AddressCandidates;
            Assert.Equal(33.9806, found[0].Location.Y);
            // The 98.33 score is read as 98, and ResultID echoes the OBJECTID of the first row;
            // the nowhere row still gets a candidate, with a null location.
            Assert.Equal(98, found[0].Score);
            Assert.Equal("1", found[0].Attributes["ResultID"]);
            Assert.Null(found[1].Location);
        }

        [Fact]
        public async Task QueryCountsTheFeaturesTheWhereClauseSelects()
        {
            var task = new QueryTask(Services + "Sample/MapServer/0");
            // This subscribes before ExecuteCountAsync so the event cannot fire first; the user
            // state comes back on the event args.
            Task<QueryCountEventArgs> counted = Event<QueryCountEventArgs>(h => task.ExecuteCountCompleted += h, task);
            task.ExecuteCountAsync(new Query { Where = "TOTPOP > 500000" }, "state");
            QueryCountEventArgs e = await counted;
            Assert.Equal(3, e.Count);
            Assert.Equal("state", e.UserState);
            // The blocking count returns the number directly: only one feature has TOTPOP above
            // 2,200,000, against three above 500,000.
            Assert.Equal(1, task.ExecuteCount(new Query { Where = "TOTPOP > 2200000" }));
        }

        [Fact]
        public async Task AServiceErrorIsThrownAndReportedAsFailed()
        {
            var task = new QueryTask(Services + "Sample/MapServer/0");
            var error = Assert.Throws<ServiceException>(() => task.ExecuteCount(new Query { Where = "TOTPOP >" }));
            // The incomplete where clause gives a service error whose code, message and details
            // all reach the exception.
            Assert.Equal(400, error.Code);
            Assert.Equal("Unable to complete operation.", error.Message);
            Assert.Equal(new[] { "Invalid where clause: TOTPOP >" }, error.Details);

            Task<QueryCountEventArgs> counted = Event<QueryCountEventArgs>(h => task.ExecuteCountCompleted += h, task);
            task.ExecuteCountAsync(new Query { Where = "NAME LIKE 'P%'" });
            // On the async path the same kind of error arrives through Failed, which Event turns
            // into the awaited exception.
            await Assert.ThrowsAsync<ServiceException>(() => counted);
        }

        [Fact]
        public void GeoprocessorExecutesWithScalarParameters()
        {
            var gp = new Geoprocessor(Services + "Tools/GPServer/Divide");
            GPExecuteResults results = gp.Execute(new List<GPParameter> { new GPDouble("a", 7.5), new GPLong("b", 2), new GPString("label", "half") });
            // 7.5 divided by 2 is 3.75, and the label comes back with done appended.
            Assert.Equal(3.75, ((GPDouble)results.OutParameters[0]).Value);
            Assert.Equal("half done", ((GPString)results.OutParameters[1]).Value);
            Assert.Equal("Executing Divide", results.Messages.Single().Description);
        }

        /// <summary>Posts completions to this thread's dispatcher, as WPF's context does (Mono has none).</summary>
        sealed class DispatcherContext : System.Threading.SynchronizationContext
        {
            /// <summary>
            /// The dispatcher is captured when the context is created, so Post queues callbacks
            /// onto the creating thread's dispatcher rather than the thread that calls Post.
            /// </summary>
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
            var gp = new Geoprocessor(Services + "Tools/GPServer/Divide") { UpdateDelay = 100 };
            var statuses = new List<esriJobStatus>();
            JobInfo completed = null;
            // PushFrame below pumps until Continue is set false, which JobCompleted, Failed or the
            // ten-second timer does.
            var frame = new DispatcherFrame();
            gp.StatusUpdated += (s, e) => statuses.Add(e.JobInfo.JobStatus);
            gp.JobCompleted += (s, e) => { completed = e.JobInfo; frame.Continue = false; };
            gp.Failed += (s, e) => frame.Continue = false;
            // A timer bound to this dispatcher stops the pump if neither job event comes, so the
            // test cannot hang.
            var timeout = new DispatcherTimer(TimeSpan.FromSeconds(10), DispatcherPriority.Normal, (s, e) => frame.Continue = false, Dispatcher.CurrentDispatcher);
            var context = System.Threading.SynchronizationContext.Current;
            // With this context set, anything posted through SynchronizationContext.Current lands
            // on the dispatcher that PushFrame pumps; the finally block restores the old one.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new DispatcherContext());
            try
            {
                // A b of 0 makes the job fail with a divide-by-zero message, which is the path
                // this test follows.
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
            var task = new UploadTask(Services + "Imagery/ImageServer");
            Task<UploadEventArgs> uploaded = Event<UploadEventArgs>(h => task.UploadCompleted += h, task);
            task.UploadAsync(new UploadParameters { FileName = "a.txt", FileStream = new MemoryStream(Encoding.UTF8.GetBytes("small")) });
            UploadItem item = (await uploaded).Result.Item;
            Assert.Equal(new[] { "a.txt", "5 bytes in 1 parts" }, new[] { item.ItemName, item.Description });

            // With 4-byte parts, the 15-byte text goes as 4, 4, 4 and 3 bytes, which matches the
            // four parts the reply describes; the 5-byte file above went whole in one part.
            task.PartSize = 4;
            uploaded = Event<UploadEventArgs>(h => task.UploadCompleted += h, task);
            task.UploadAsync(new UploadParameters { FileName = "b.txt", FileStream = new MemoryStream(Encoding.UTF8.GetBytes("sent in 4 parts")) });
            UploadItem parted = (await uploaded).Result.Item;
            Assert.Equal(new[] { "b.txt", "15 bytes in 4 parts" }, new[] { parted.ItemName, parted.Description });
            Assert.True(parted.Committed);

            Assert.True(task.Delete(item.ItemID));
            // The second delete of the same item returns false because the item is already gone.
            Assert.False(task.Delete(item.ItemID));
        }

        [Fact]
        public async Task ACancelledRequestIsDiscarded()
        {
            // A listener that never answers keeps the first request open until it is cancelled.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // The task points at the silent listener, so the first count can never complete on its
            // own.
            var task = new QueryTask("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/Sample/MapServer/0");
            var results = new List<object>();
            // These handlers record every completion and failure, so the final check shows whether
            // the cancelled request raised anything.
            task.ExecuteCountCompleted += (s, e) => results.Add(e.UserState);
            task.Failed += (s, e) => results.Add(e.Error);
            task.ExecuteCountAsync(new Query { Where = "1=1" }, "cancelled");
            task.CancelAsync();
            // IsBusy is false as soon as CancelAsync returns, before the listener stops.
            Assert.False(task.IsBusy);
            silent.Stop();

            // The same task is reused against the real service once the first request is
            // cancelled.
            task.Url = Services + "Sample/MapServer/0";
            Task<QueryCountEventArgs> counted = Event<QueryCountEventArgs>(h => task.ExecuteCountCompleted += h, task);
            task.ExecuteCountAsync(new Query { Where = "1=1" }, "second");
            Assert.Equal(6, (await counted).Count);
            // Only the second request's state was recorded: the cancelled request raised neither
            // its completion nor Failed.
            Assert.Equal(new object[] { "second" }, results);
        }

        [Fact]
        public void ImageServiceIdentifiesThePixelAtAPoint()
        {
            var task = new ImageServiceIdentifyTask(Services + "Imagery/ImageServer");
            // The point at x 2.5, y 3 in WGS84, with a pixel size of 1 by 0.5, identifies a pixel
            // value of 28.
            ImageServiceIdentifyResult result = task.Execute(new ImageServiceIdentifyParameters { Geometry = new MapPoint(2.5, 3, new SpatialReference(4326)), PixelX = 1, PixelY = 0.5 });
            Assert.Equal("28", result.Value);
            Assert.Equal(3, result.Location.Y);
        }

        [Fact]
        public async Task ImageServiceAddsAndDeletesRasters()
        {
            var upload = new UploadTask(Services + "Imagery/ImageServer");
            var itemIds = new List<string>();
            // Two rasters are uploaded first because adding rasters takes uploaded item IDs.
            foreach (string name in new[] { "a.tif", "b.tif" })
            {
                Task<UploadEventArgs> uploaded = Event<UploadEventArgs>(h => upload.UploadCompleted += h, upload);
                upload.UploadAsync(new UploadParameters { FileName = name, FileStream = new MemoryStream(Encoding.UTF8.GetBytes("raster")) });
                itemIds.Add((await uploaded).Result.Item.ItemID);
            }

            var task = new ImageServiceEditTask(Services + "Imagery/ImageServer");
            Task<ImageServiceEditEventArgs> added = Event<ImageServiceEditEventArgs>(h => task.AddRastersCompleted += h, task);
            // A third ID that was never uploaded goes with the two real ones, and only the two
            // real ones succeed.
            task.AddRastersAsync(new ImageServiceAddParameters { ItemIds = itemIds.Concat(new[] { "never-uploaded" }).ToArray(), RasterType = "Raster Dataset" }, null);
            int[] rasterIds = (await added).Results.Results.Where(x => x.Success).Select(x => x.RasterID).ToArray();
            Assert.Equal(2, rasterIds.Length);

            Task<ImageServiceEditEventArgs> deleted = Event<ImageServiceEditEventArgs>(h => task.DeleteRastersCompleted += h, task);
            task.DeleteRastersAsync(rasterIds, null);
            // Deleting the raster IDs that the add returned succeeds for each of them.
            Assert.All((await deleted).Results.Results, x => Assert.True(x.Success));
        }
    }
}
